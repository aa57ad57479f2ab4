using Syretec.HostUi;
using Syretec.VoteCombat.UI;
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using static Syretec.HostUi.HostUiText;

namespace Syretec
{
    /// <summary>
    /// A package box title drawn in the lettering font, with a stroke and a
    /// shadow underlay copied from it. A title the lettering can't carry
    /// switches to the picked fallback face, with its own weight, size and
    /// spacing.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    [DisallowMultipleComponent]
    public sealed class PackBoxTitle : MonoBehaviour
    {
        const float FallbackWeight = 0.24f;
        const float DenseFallbackWeight = 0.06f;
        const float FallbackScale = 0.9f;
        const float FallbackSpacing = 2f;

        /// <summary>
        /// The loc key whose translation replaces the label's text on enable
        /// and on locale change; empty, the label's own text is used.
        /// </summary>
        [SerializeField] string key;

        /// <summary>
        /// The largest font size the title is drawn at.
        /// </summary>
        [Tooltip("The box art's own size for this title (TMP 3D: ten times its em in art pixels); the most it is drawn at.")]
        [SerializeField, Min(1f)] float size = 2630f;

        /// <summary>
        /// How far auto-sizing may shrink below <see cref="size"/>.
        /// </summary>
        [Tooltip("Shrinks to this share of Size to fit the banner.")]
        [SerializeField, Range(0.3f, 1f)] float minScale = 0.55f;

        [Tooltip("The art's stroke (a share of the lettering's SDF spread).")]
        [SerializeField, Range(0f, 1f)] float strokeWidth = 0.45f;

        [Tooltip("The shadow's silhouette: the stroke's grown by the art's spread (a share of the lettering's SDF spread).")]
        [SerializeField, Range(0f, 1f)] float shadowWidth = 0.52f;

        [Tooltip("The shadow's blur (a share of the lettering's SDF spread).")]
        [SerializeField, Range(0f, 1f)] float shadowSoftness = 0.35f;

        /// <summary>
        /// The title's lettering font.
        /// </summary>
        [Tooltip("The lettering: Darumadrop sampled at 200 pt, whose SDF reaches far enough for the art's stroke and shadow.")]
        [SerializeField] TMP_FontAsset lettering;

        /// <summary>
        /// The face for scripts the lettering lacks.
        /// </summary>
        [Tooltip("The face for scripts the lettering lacks (Noto, TMP's global fallback).")]
        [SerializeField] TMP_FontAsset scriptFallback;

        /// <summary>
        /// The stroke layer behind the title.
        /// </summary>
        [Tooltip("The stroke underlayer: a copy of this label BEHIND it, in the art's stroke colour.")]
        [SerializeField] TMP_Text stroke;

        /// <summary>
        /// The shadow layer behind the stroke.
        /// </summary>
        [Tooltip("The shadow underlayer: a copy behind the stroke, lowered by its transform, in the art's shadow colour.")]
        [SerializeField] TMP_Text shadow;

        TMP_Text face;

        /// <summary>
        /// Lazily cached because CopyLook may read another title's Face before that title has been
        /// enabled.
        /// </summary>
        TMP_Text Face => face != null ? face : (face = GetComponent<TMP_Text>());

        void OnEnable()
        {
            // Subscribed while enabled and removed in OnDisable, so a disabled title never
            // refreshes on a locale change.
            Localization.OnLocaleChanged += Refresh;
            Refresh();
        }

        void OnDisable() => Localization.OnLocaleChanged -= Refresh;

        public string Key => key;

        /// <summary>
        /// Takes another title's key, size and layer colours.
        /// </summary>
        public void CopyLook(PackBoxTitle source)
        {
            if (source == null) return;
            key = source.key;
            size = source.size;
            Face.color = source.Face.color;
            if (stroke != null && source.stroke != null) stroke.color = source.stroke.color;
            if (shadow != null && source.shadow != null) shadow.color = source.shadow.color;
            // An inactive title is left as it is here; its OnEnable will refresh it.
            if (isActiveAndEnabled) Refresh();
        }

        /// <summary>
        /// Resolves the title's text, picks the lettering or the fallback face
        /// for it, sizes it and redraws the underlays.
        /// </summary>
        public void Refresh()
        {
            TMP_Text title = Face;
            // Without the lettering there is no face to fall back from, so the label is left as it
            // stands.
            if (lettering == null) return;
            string text = string.IsNullOrEmpty(key) ? title.text : Localization.T(key);
            TMP_FontAsset picked = Pick(true, text, lettering, null, scriptFallback, IsFallbackLocale(Localization.CurrentLocale));
            bool nonJapanese = picked != null && picked != lettering;
            // Any pick other than a separate face, including null, draws in the lettering.
            if (!nonJapanese) picked = lettering;
            // The fallback face gets its own weight (lighter for CJK text),
            // spacing and scale; the lettering draws at weight 0.
            float fill = !nonJapanese ? 0f : (VoteCombatScriptFont.HasCjk(text) ? DenseFallbackWeight : FallbackWeight);
            // The fallback face gets its fill weight: 0.06 when the text has CJK characters, 0.24
            // otherwise; the lettering gets 0.
            TmpFontMaterials.Apply(title, picked, fill, 0f);
            title.characterSpacing = nonJapanese ? FallbackSpacing : 0f;
            float title_size = size * (nonJapanese ? FallbackScale : 1f);
            // Auto-size ranges from size times minScale up to size; with the defaults and the
            // fallback face that is 2630 × 0.9 = 2367 down to 2367 × 0.55 ≈ 1302.
            title.enableAutoSizing = true;
            title.fontSizeMax = title_size;
            title.fontSizeMin = title_size * minScale;
            title.text = text;
            // Rebuilds the mesh now so the underlays copy the settled text and size.
            title.ForceMeshUpdate(false, false);
            // The underlays narrow with the fallback face.
            float image = nonJapanese ? 0.8f : 1f;
            // Widths add to the fill so the stroke stays outside a heavier face: fallback stroke
            // is 0.24 + 0.45 × 0.8 = 0.6.
            Underlay(stroke, title, fill + strokeWidth * image, 0f);
            // Shadow width and softness both take the 0.8 factor for the fallback face.
            Underlay(shadow, title, fill + shadowWidth * image, shadowSoftness * image);
        }

        // Copies the title's text onto an underlay layer, styled in the
        // layer's own colour with its own width and softness.
        static void Underlay(TMP_Text layer, TMP_Text title, float width, float softness)
        {
            if (layer == null) return;
            TmpUnderlayStroke.ApplyStrokeStyle(layer, title, width, layer.color, softness);
            // Text goes on after styling; the layer takes the title's text as given and the
            // styling comes from the title label.
            layer.text = title.text;
        }
    }
}
