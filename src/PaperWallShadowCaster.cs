using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Registers a paper wall's shadow-casting renderers (all child mesh renderers whose authored
/// mode, or their shadow proxy's source mode, is neither Off nor ShadowsOnly) in a scene-wide
/// list. While a <see cref="PaperWallShadows"/> pass is drawing, these renderers are switched
/// Off and their enabled shadow proxies disabled (play mode only); afterwards the authored
/// modes and proxies are restored.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class PaperWallShadowCaster : MonoBehaviour
{
    static readonly List<PaperWallShadowCaster> all = new List<PaperWallShadowCaster>();

    readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
    readonly List<ShadowCastingMode> authored = new List<ShadowCastingMode>();
    readonly List<PapercraftShadowProxy> proxiesPutAway = new List<PapercraftShadowProxy>();
    bool collected;

    public IReadOnlyList<MeshRenderer> Renderers => renderers;

    void OnEnable()
    {
        Collect();
        if (!all.Contains(this))
            all.Add(this);
        // Match a pass that is already drawing, so a wall spawned mid-pass is treated like the rest.
        ApplyKeyShadows(!PaperWallShadows.Drawing);
    }

    void OnDisable()
    {
        // The Remove result guards against restoring state for a component that was never
        // registered.
        if (!all.Remove(this))
            return; // not registered; nothing to restore
        ApplyKeyShadows(true); // restore the authored state
    }

    /// <summary>Apply to every registered component in one batch: the pass state when
    /// drawing, the authored state when finished.</summary>
    internal static void CastKeyShadows(bool asAuthored)
    {
        foreach (var caster in all)
            caster.ApplyKeyShadows(asAuthored);
    }

    /// <summary>Adds the enabled, active collected renderers of every registered component.</summary>
    internal static void CollectRenderers(List<MeshRenderer> into)
    {
        foreach (var caster in all)
            foreach (var renderer in caster.renderers)
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                    into.Add(renderer);
    }

    void Collect()
    {
        // Renderers are collected only once per component, so children added later are never
        // tracked.
        if (collected)
            return;
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            // A renderer with a shadow proxy is judged by the proxy's source casting mode.
            var role = renderer.TryGetComponent<PapercraftShadowProxy>(out var proxy)
                ? proxy.SourceCastingMode
                : renderer.shadowCastingMode;
            switch (role)
            {
                case ShadowCastingMode.Off:
                case ShadowCastingMode.ShadowsOnly:
                    continue;
            }

            renderers.Add(renderer);
            // renderers and authored are parallel lists that must stay index-aligned. The restore
            // step relies on this.
            authored.Add(role);
        }
        collected = true;
    }

    void ApplyKeyShadows(bool asAuthored)
    {
        if (asAuthored)
        {
            // For a proxied renderer, the restored mode is the proxy's source mode, not the mode
            // the renderer had before.
            for (int i = 0; i < renderers.Count; i++)
                if (renderers[i] != null)
                    renderers[i].shadowCastingMode = authored[i];
            // Re-enable the proxies disabled on entry.
            foreach (var proxy in proxiesPutAway)
                if (proxy != null)
                    proxy.enabled = true;
            proxiesPutAway.Clear();
            return;
        }

        // Renderers that were destroyed are skipped. Their slots stay in the lists to keep them
        // aligned with authored.
        foreach (var renderer in renderers)
        {
            if (renderer == null)
                continue;
            // Proxies are only disabled in play mode.
            if (Application.isPlaying
                && renderer.TryGetComponent<PapercraftShadowProxy>(out var proxy)
                && proxy.enabled)
            {
                proxy.enabled = false;
                // Only proxies that this component turned off are recorded, so the restore step
                // never enables a proxy that was already off.
                proxiesPutAway.Add(proxy);
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
