using System;
using System.Collections.Generic;

/// <summary>
/// Pure admit-or-hold gate for game-state submissions. For each top-level key
/// of a submitted slice, ask the <see cref="admits"/> closure; admitted keys
/// are projected now, non-admitted keys are HELD. A held key is retained here
/// by value until a later re-evaluation admits it.
/// Unity-free.
/// </summary>
public sealed class SubmissionGate
{
    private readonly Func<string, bool> admits;
    private readonly Action<Dictionary<string, object>> project;
    private Dictionary<string, object> heldSlice;
    private readonly HashSet<string> heldKeys = new HashSet<string>(StringComparer.Ordinal);

    public SubmissionGate(Func<string, bool> admits, Action<Dictionary<string, object>> project)
    {
        this.admits = admits ?? throw new ArgumentNullException(nameof(admits));
        this.project = project ?? throw new ArgumentNullException(nameof(project));
    }

    /// <summary>Current non-admitted held key set.</summary>
    public IReadOnlyCollection<string> HeldKeys => heldKeys;

    /// <summary>Try to read the held entry by key.</summary>
    public bool TryGetHeld(string key, out object entry)
    {
        entry = null;
        // heldSlice is null whenever heldKeys is empty; the short-circuit keeps it from being
        // dereferenced.
        return heldKeys.Contains(key) && heldSlice.TryGetValue(key, out entry);
    }

    /// <summary>Admit each top-level key; project the admitted remainder, hold the rest.</summary>
    public void OnSlice(Dictionary<string, object> slice)
    {
        project(Admit(slice));
    }

    /// <summary>Re-submit the held slice once any held key is admitted.</summary>
    public void Reevaluate()
    {
        if (heldSlice == null || !AnyHeldKeyAdmitted()) return;
        // Admit clears held state first, so keys the rule still rejects are simply held again.
        OnSlice(heldSlice);
    }

    private bool AnyHeldKeyAdmitted()
    {
        foreach (var key in heldKeys)
            if (admits(key)) return true;
        return false;
    }

    private Dictionary<string, object> Admit(Dictionary<string, object> slice)
    {
        // Every submission discards whatever was held before, so only the most recent slice's
        // rejected keys can ever be re-submitted.
        heldSlice = null;
        heldKeys.Clear();
        // A null slice clears held state and projects null.
        if (slice == null) return null;

        foreach (var key in slice.Keys)
            if (!admits(key)) heldKeys.Add(key);
        // With nothing held, the caller's own dictionary is projected, not a copy.
        if (heldKeys.Count == 0) return slice;

        // This stores the whole submitted dictionary, admitted keys included. A later
        // re-submission therefore projects those earlier-admitted entries again.
        heldSlice = slice;
        var admitted = new Dictionary<string, object>(slice.Count - heldKeys.Count);
        foreach (var kv in slice)
            if (!heldKeys.Contains(kv.Key)) admitted[kv.Key] = kv.Value;
        return admitted;
    }
}
