using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Fades a room GameObject in or out.
///
/// On every fade this clones each renderer's shared materials once per source material,
/// drives _Fade on those clones only, and on kill restores the original shared materials and
/// destroys the clones. Materials whose shader supports the room fade keep their shader;
/// all others are switched to the Syretec/DitherFadeLit shader.
/// </summary>
public static class RoomFadeUtility
{
    /// <summary>
    /// Seconds, passed to DOTween as the tween duration.
    /// </summary>
    public const float DefaultDuration = 0.45f;

    /// <summary>Unity's 'Geometry' bucket ends at 2449. A material past it is only faded when
    /// its shader supports the room fade and its queue is at most 2499.</summary>
    private const int MaxOpaqueRenderQueue = 2449;
    /// <summary>
    /// Cached property ids, so the per-frame tween setter avoids string lookups.
    /// </summary>
    private static readonly int FadeId = Shader.PropertyToID("_Fade");
    private static readonly int FadeInvertId = Shader.PropertyToID("_FadeInvert");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int BaseColorMapId = Shader.PropertyToID("_BaseColorMap");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// One entry per root with a fade in flight: the fade currently driving it. Lets a new fade
    /// complete an old one on the same renderers (see CompleteConflictingFades) — two tweens
    /// interpolating the same _Fade lane must never coexist.
    /// </summary>
    private static readonly Dictionary<int, (GameObject root, Tween tween)> activeFades =
        new Dictionary<int, (GameObject root, Tween tween)>();

    private static Shader ditherFadeShader;

    /// <summary>
    /// Fade the root in from fully transparent to its authored appearance. The object is
    /// activated first.
    ///
    /// Pass <paramref name="complementary"/> to set _FadeInvert on the fade materials so the
    /// dither is inverted on the same _Fade sweep.
    /// </summary>
    public static Tween FadeIn(GameObject root, float duration = DefaultDuration,
        Action onComplete = null, bool complementary = false)
    {
        if (root != null)
        {
            CompleteConflictingFades(root);
        }

        if (root != null && !root.activeSelf)
        {
            root.SetActive(true);
        }

        return Fade(root, 0f, 1f, duration, onComplete, complementary);
    }

    /// <summary>
    /// Fade the root out to fully transparent and keep it active.
    /// </summary>
    public static Tween FadeOut(GameObject root, float duration = DefaultDuration, Action onComplete = null)
    {
        return Fade(root, 1f, 0f, duration, onComplete, false);
    }

    /// <summary>
    /// Fade out, then disable the root.
    /// </summary>
    public static IEnumerator FadeOutAndDeactivate(GameObject root)
    {
        if (root == null)
        {
            yield break;
        }

        var fadeOutDone = false;
        FadeOut(root, DefaultDuration, () =>
        {
            if (root != null)
            {
                root.SetActive(false);
            }

            fadeOutDone = true;
        });

        while (!fadeOutDone)
        {
            yield return null;
        }
    }

    /// <summary>Fade in and return once it has settled, for sequences that must start the
    /// conversation only after the room is fully drawn.</summary>
    public static IEnumerator FadeInAndWait(GameObject root)
    {
        if (root == null)
        {
            yield break;
        }

        var tween = FadeIn(root);
        if (tween != null)
        {
            yield return tween.WaitForCompletion();
        }
    }

    private static Shader DitherFadeShader
    {
        get
        {
            if (ditherFadeShader == null)
            {
                // A failed lookup leaves the field null, so Shader.Find is retried on every fade
                // until the shader loads.
                ditherFadeShader = Shader.Find("Syretec/DitherFadeLit");
            }

            return ditherFadeShader;
        }
    }

    private static Tween Fade(GameObject root, float from, float to, float duration,
        Action onComplete, bool complementary)
    {
        if (root == null)
        {
            // Every early exit still invokes onComplete, because FadeOutAndDeactivate waits for it
            // and would otherwise loop forever.
            onComplete?.Invoke();
            return null;
        }

        // One timeline per _Fade lane. SwapToFadeMaterials snapshots the renderers' CURRENT
        // sharedMaterials, so a still-running fade on this root, an ancestor or a descendant is
        // completed first; otherwise its clones would be snapshotted as the "original".
        CompleteConflictingFades(root);

        var shader = DitherFadeShader;
        if (shader == null)
        {
            Debug.LogWarning("[RoomFadeUtility] Syretec/DitherFadeLit shader not found — skipping fade.");
            onComplete?.Invoke();
            return null;
        }

        // One clone per source material, shared across every renderer under the root.
        var fadeMaterialsBySource = new Dictionary<Material, Material>();
        var swappedRenderers = SwapToFadeMaterials(root, shader, from, fadeMaterialsBySource);
        // Nothing was eligible to fade, for example when every material sits past the queue
        // limits. The root therefore keeps its look, and a fade-out does not hide it.
        if (swappedRenderers.Count == 0)
        {
            onComplete?.Invoke();
            return null;
        }

        foreach (var material in fadeMaterialsBySource.Values)
        {
            // Set once before the tween starts. The clones are new for this fade, so no earlier
            // invert value carries over.
            material.SetFloat(FadeInvertId, complementary ? 1f : 0f);
        }

        // Captured now so the kill callback can still remove its entry after the root is
        // destroyed.
        var rootId = root.GetInstanceID();

        var fade = from;
        // The local fade variable is the tween's value. The setter writes it to every clone,
        // including clones shared by several renderers.
        var tween = DOTween.To(() => fade, value =>
        {
            fade = value;
            foreach (var material in fadeMaterialsBySource.Values)
            {
                if (material != null)
                {
                    material.SetFloat(FadeId, value);
                }
            }
        }, to, duration)
            .OnComplete(() => onComplete?.Invoke())
            .OnKill(() =>
            {
                // The kill callback also runs after OnComplete on normal completion, so originals
                // are always restored when a fade ends. After a fade-out, that means the root
                // shows fully again unless it was deactivated in onComplete.
                activeFades.Remove(rootId);
                // Restore the shared originals and destroy the clones.
                RestoreOriginalMaterials(swappedRenderers);
                foreach (var material in fadeMaterialsBySource.Values)
                {
                    if (material != null)
                    {
                        UnityEngine.Object.Destroy(material);
                    }
                }
            });

        // Keyed by instance id: a newer fade on the same root replaces the entry after the old one
        // has been completed.
        activeFades[rootId] = (root, tween);
        return tween;
    }

    /// <summary>
    /// Completes every running fade whose root is this root, one of its descendants or one of
    /// its ancestors. Completing rather than killing lets the old fade's onComplete still fire,
    /// and its kill callback restores the original materials before the new fade swaps them.
    /// </summary>
    private static void CompleteConflictingFades(GameObject root)
    {
        // Conflicting tweens are collected first because completing a tween fires OnKill, which
        // removes it from activeFades. Doing that during the foreach would break the enumeration.
        List<Tween> conflicting = null;
        foreach (var entry in activeFades.Values)
        {
            var otherRoot = entry.root;
            var tween = entry.tween;
            // A destroyed root's tween is skipped, not completed; its entry stays until that tween
            // is killed.
            if (otherRoot == null)
            {
                continue;
            }

            if (otherRoot == root
                || otherRoot.transform.IsChildOf(root.transform)
                || root.transform.IsChildOf(otherRoot.transform))
            {
                (conflicting ??= new List<Tween>()).Add(tween);
            }
        }

        if (conflicting == null)
        {
            return;
        }

        foreach (var tween in conflicting)
        {
            if (tween != null && tween.IsActive())
            {
                // Passing true fires the old tween's callbacks, including its onComplete.
                tween.Complete(true);
            }
        }
    }

    /// <summary>
    /// Replace each opaque or fade-capable alpha-tested renderer material with a shared fade
    /// clone. Fade-capable shaders keep their authored look; others use the dither shader.
    /// Returns the swapped renderers and their ORIGINAL sharedMaterials arrays (kept so the
    /// restore is exact).
    /// </summary>
    private static List<(Renderer renderer, Material[] originals)> SwapToFadeMaterials(
        GameObject root, Shader shader, float initialFade,
        Dictionary<Material, Material> fadeMaterialsBySource)
    {
        var swapped = new List<(Renderer renderer, Material[] originals)>();

        // sharedMaterials, never material, so no per-renderer instances are created.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
        {
            // Only mesh and skinned renderers are swapped; particle, line and sprite renderers
            // keep their materials.
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
            {
                continue;
            }

            var materials = renderer.sharedMaterials;
            Material[] fadingMaterials = null;
            for (var i = 0; i < materials.Length; i++)
            {
                var sharedMaterial = materials[i];
                if (sharedMaterial == null)
                {
                    continue;
                }

                // For example, queue 2450 with a RoomFadeCompatible shader fades, while queue 2450
                // with any other shader, or queue 3000 with any shader, is left untouched.
                var canFadeAlphaTest = sharedMaterial.renderQueue <= 2499
                    && SupportsRoomFade(sharedMaterial);
                if (sharedMaterial.renderQueue > MaxOpaqueRenderQueue && !canFadeAlphaTest)
                {
                    continue;
                }

                if (!fadeMaterialsBySource.TryGetValue(sharedMaterial, out var fadeMaterial))
                {
                    fadeMaterial = CreateFadeMaterial(sharedMaterial, shader, initialFade);
                    fadeMaterialsBySource[sharedMaterial] = fadeMaterial;
                }

                if (fadingMaterials == null)
                {
                    // Cloned lazily, so renderers with nothing to swap are never written to.
                    fadingMaterials = (Material[])materials.Clone();
                }

                fadingMaterials[i] = fadeMaterial;
            }

            if (fadingMaterials != null)
            {
                renderer.sharedMaterials = fadingMaterials;
                // The unmodified array is stored here, so the restore puts back exactly the
                // original slots.
                swapped.Add((renderer, materials));
            }
        }

        return swapped;
    }

    private static Material CreateFadeMaterial(Material source, Shader shader, float initialFade)
    {
        // Copying the source keeps its properties. When the shader is switched, textures and
        // colours are then remapped onto _BaseMap and _BaseColor, so the dither shader still shows
        // the albedo.
        var fadeMaterial = new Material(source)
        {
            shader = SupportsRoomFade(source) ? source.shader : shader
        };
        if (GetAssignedTexture(source, BaseMapId) == null)
        {
            var albedo = GetAssignedTexture(source, MainTexId);
            if (albedo == null)
            {
                albedo = GetAssignedTexture(source, BaseColorMapId);
            }
            if (albedo != null)
            {
                fadeMaterial.SetTexture(BaseMapId, albedo);
            }
        }
        if (!source.HasProperty(BaseColorId) && source.HasProperty(ColorId))
        {
            fadeMaterial.SetColor(BaseColorId, source.GetColor(ColorId));
        }
        fadeMaterial.SetFloat(FadeId, initialFade);
        return fadeMaterial;
    }

    private static bool SupportsRoomFade(Material material)
    {
        // Needs both a _Fade property and the shader tag RoomFadeCompatible="true"
        // (case-insensitive). Either one alone falls back to the dither shader.
        return material.HasProperty(FadeId) &&
               string.Equals(material.GetTag("RoomFadeCompatible", false), "true",
                   StringComparison.OrdinalIgnoreCase);
    }

    private static Texture GetAssignedTexture(Material material, int propertyId)
    {
        return material.HasProperty(propertyId) ? material.GetTexture(propertyId) : null;
    }

    /// <summary>
    /// Put back the shared original materials on the renderers this fade swapped. Destroying
    /// the clones afterwards would otherwise strand the renderers pointing at dead assets.
    /// A renderer that has vanished mid-fade is skipped; nothing is left to corrupt.
    /// </summary>
    private static void RestoreOriginalMaterials(List<(Renderer renderer, Material[] originals)> swapped)
    {
        foreach (var (renderer, originals) in swapped)
        {
            if (renderer != null)
            {
                renderer.sharedMaterials = originals;
            }
        }
    }
}
