/*
 * Makes every graphic under a world UI root ignore depth so it draws over scene geometry. Plain
 * graphics get a cached copy of their material with z-test Always. TextMeshPro text has its own
 * font material set instead. Its fallback sub-meshes are swapped to override copies before every
 * render, through a hook registered once per text. The material caches and the scratch sub-mesh
 * list are static and shared by all callers.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Sets <c>unity_GUIZTestMode</c> to Always (8) on the materials under a world UI root so
    /// panels and portraits draw on top of scene geometry.
    /// </summary>
    public static class WorldUIAlwaysOnTop
    {
        private static readonly int GuiZTestModeId = Shader.PropertyToID("unity_GUIZTestMode");
        /// <summary>
        /// Maps each source material to its single override copy, so every graphic using the same
        /// material shares one copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> materialOverrides = new();
        /// <summary>
        /// Holds the override copies themselves, so passing one back in returns it unchanged
        /// instead of copying it again.
        /// </summary>
        private static readonly HashSet<Material> overrideInstances = new();
        /// <summary>
        /// Records which texts already carry the pre-render hook; weak keys let destroyed texts
        /// drop out of it.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, object> coveredTexts = new();
        /// <summary>
        /// Scratch list reused by every PutSubMeshesOnTop call and cleared after each pass.
        /// </summary>
        private static readonly List<TMP_SubMeshUI> subMeshes = new();

        public static void Apply(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic is TMP_Text tmpText)
                {
                    // Text without a font asset is skipped entirely, and it is also not routed
                    // through the generic material override below.
                    if (tmpText.font != null)
                    {
                        tmpText.fontMaterial.SetFloat(GuiZTestModeId, (float)CompareFunction.Always);
                        CoverFallbackGlyphs(tmpText);
                    }

                    continue;
                }

                // Sub-meshes are handled per text by CoverFallbackGlyphs.
                if (graphic is TMP_SubMeshUI)
                {
                    continue;
                }

                // On a second Apply, the material is already an override, so GetOrCreateOverride
                // hands it back unchanged.
                graphic.material = GetOrCreateOverride(graphic.material);
            }
        }

        private static void CoverFallbackGlyphs(TMP_Text text)
        {
            if (!coveredTexts.TryGetValue(text, out _))
            {
                coveredTexts.Add(text, null);
                // Fallback sub-meshes can appear when the text changes, so their materials are
                // redone before each render. The hook is added only once per text.
                text.OnPreRenderText += _ => PutSubMeshesOnTop(text);
            }

            PutSubMeshesOnTop(text);
        }

        private static void PutSubMeshesOnTop(TMP_Text text)
        {
            if (text == null)
            {
                return;
            }

            // Give every sub-mesh under the text an override material.
            text.GetComponentsInChildren(true, subMeshes);
            foreach (var subMesh in subMeshes)
            {
                var overrideMaterial = GetOrCreateOverride(subMesh.sharedMaterial);
                if (overrideMaterial != null && subMesh.sharedMaterial != overrideMaterial)
                {
                    subMesh.sharedMaterial = overrideMaterial;
                }
            }

            subMeshes.Clear();
        }

        private static Material GetOrCreateOverride(Material source)
        {
            if (source == null)
            {
                return null;
            }

            if (overrideInstances.Contains(source))
            {
                return source;
            }

            // Reuse one instance per source so repeated pre-renders do not allocate new material copies.
            if (materialOverrides.TryGetValue(source, out var existing) && existing != null)
            {
                return existing;
            }

            var instance = new Material(source) { name = source.name + " (AlwaysOnTop)" };
            instance.SetFloat(GuiZTestModeId, (float)CompareFunction.Always);
            materialOverrides[source] = instance;
            overrideInstances.Add(instance);
            return instance;
        }
    }
}
