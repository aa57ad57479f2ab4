using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pause book's column inks in: each visible row is revealed by a clip
/// that opens across it, row by row down the column.
/// </summary>
public sealed class PauseInkIn : MonoBehaviour {
    /// <summary>The column's ink-in's start (150 ms).</summary>
    public const float Start = 0.15f;
    /// <summary>One row's reveal (160 ms).</summary>
    public const float Each = 0.16f;
    /// <summary>Between the rows' starts, down the column (30 ms).</summary>
    public const float Stagger = 0.03f;
    /// <summary>
    /// The clip's soft edge, and how far the clip reaches past the row so the
    /// soft edge never shows at rest.
    /// </summary>
    private const int Softness = 24;
    /// <summary>
    /// Reach and Softness match, so the mask's soft edge falls outside the row when the row is
    /// fully open.
    /// </summary>
    private const float Reach = 24f;

    [Tooltip("The column whose rows ink in (the left page's items).")]
    [SerializeField] private RectTransform column;

    private Sequence sequence;
    private readonly List<RectMask2D> masks = new List<RectMask2D>();

    /// <summary>The playing ink-in, or null when at rest.</summary>
    public Sequence Playing => sequence != null && sequence.IsActive() ? sequence : null;

    /// <summary>Plays from the start. Without motion nothing plays and the rows just show.</summary>
    public void Play() {
        Complete();
        // Complete runs first, so earlier masks are already disabled before this early return.
        if (!HostUiMotion.Enabled || column == null) return;
        sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
        int row = 0;
        foreach (RectTransform child in column) {
            // Hidden rows are skipped and take no stagger slot, so the visible rows stay evenly
            // spaced.
            if (!child.gameObject.activeSelf) continue;
            RectMask2D mask = child.GetComponent<RectMask2D>();
            if (mask == null) mask = child.gameObject.AddComponent<RectMask2D>();
            mask.softness = new Vector2Int(Softness, 0);
            mask.enabled = true;
            masks.Add(mask);
            float width = child.rect.width;
            // Hides the row before the first frame, so it does not flash fully shown during the
            // delay.
            Hide(mask, width);
            // The row's clip opens from nothing to the whole row.
            sequence.Insert(Start + row * Stagger, DOVirtual.Float(width, -Reach, Each,
                (float right) => { Hide(mask, right); }).SetEase(Ease.OutCubic));
            row++;
        }
        sequence.OnComplete(Rest);
    }

    public void Complete() {
        if (sequence != null && sequence.IsActive()) sequence.Complete();
        sequence = null;
        // Disables the masks so that rows at rest are not clipped.
        Rest();
    }

    private static void Hide(RectMask2D mask, float right) {
        if (mask != null) mask.padding = new Vector4(-Reach, -Reach, right, -Reach);
    }

    private void Rest() {
        foreach (RectMask2D mask in masks) if (mask != null) mask.enabled = false;
        masks.Clear();
    }

    private void OnDisable() => Complete();
}
