/*
 * Keeps TextMesh Pro's global fallback list pointed at the CJK font asset for the current locale:
 * the Japanese asset for Ja, the other CJK asset otherwise. A single live instance applies the
 * locale in Awake and again on each Localization.OnLocaleChanged, which a static hook subscribes
 * before the first scene loads. Applying rewrites TMP_Settings.fallbackFontAssets so only one of
 * the two CJK assets is listed, and orders it against the emoji asset. Only when the list changed
 * does it move existing labels off the replaced asset and raise CjkFallbackChanged.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Installs the locale's CJK fallback into the TMP fallback chain.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [AddComponentMenu("Syretec/i18n/FontManager")]
    public class FontManager : MonoBehaviour
    {
        [Header("Fallback Font Assets")]
        [Tooltip("Dynamic SDF font asset generated from NotoSansCJKsc-Regular.ttf: the CJK fallback TMP Settings lists, every locale's but Japanese's.")]
        [SerializeField] private TMP_FontAsset cjkFontAsset;

        [Tooltip("Dynamic SDF font asset generated from NotoSansCJKjp-Regular.ttf (the same Noto Sans CJK release, Japanese glyph forms): the CJK fallback in Japanese.")]
        [SerializeField] private TMP_FontAsset japaneseFontAsset;

        [Tooltip("Dynamic SDF font asset generated from NotoEmoji-Regular.ttf")]
        [SerializeField] private TMP_FontAsset emojiFontAsset;

        /// <summary>
        /// Set by the first Awake or by Adopt, and cleared only by that same object's OnDestroy.
        /// While it is null the static accessors return null and the locale hook does nothing.
        /// </summary>
        public static FontManager Instance { get; private set; }

        /// <summary>
        /// Raised after the CJK fallback in the chain has been replaced.
        /// </summary>
        public static event Action CjkFallbackChanged;

        public static TMP_FontAsset CjkFallback => CjkFallbackFor(Localization.CurrentLocale);

        public static TMP_FontAsset CjkFallbackFor(LanguageCode locale)
        {
            if (Instance == null)
                return null;
            return Instance.BuildFor(locale);
        }

        private TMP_FontAsset BuildFor(LanguageCode locale) => Pick(locale, cjkFontAsset, japaneseFontAsset);

        public static TMP_FontAsset Pick(LanguageCode locale, TMP_FontAsset chinese, TMP_FontAsset japanese)
        {
            // Ja gets japanese only when it is assigned. Ja without it, and every other locale,
            // get chinese, which may itself be null.
            return locale == LanguageCode.Ja && japanese != null ? japanese : chinese;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void SubscribeBeforeTheLabels()
        {
            // Removing before adding keeps a single subscription however many times this runs.
            Localization.OnLocaleChanged -= FontManager.OnLocaleChanged;
            Localization.OnLocaleChanged += FontManager.OnLocaleChanged;
        }

        private static void OnLocaleChanged()
        {
            if (Instance != null)
                Instance.ApplyLocale();
        }

        private void Awake()
        {
            // A later manager destroys its own GameObject, so the first one keeps control of the
            // chain.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            ApplyLocale();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears Instance, so destroying a duplicate leaves it
            // intact.
            if (Instance != this) return;
            Instance = null;
        }

        internal static void Adopt(FontManager manager) => Instance = manager;

        internal void ApplyLocale()
        {
            if (TMP_Settings.instance == null) return;

            LanguageCode locale = Localization.CurrentLocale;
            TMP_FontAsset build = BuildFor(locale);
            // With neither CJK asset assigned there is nothing to install.
            if (build == null) return;

            bool cjkSettingListed = List(build);

            List<TMP_FontAsset> chain = TMP_Settings.fallbackFontAssets;
            // Chinese, Korean and Japanese put the CJK asset ahead of emoji; every other locale
            // puts it after.
            bool ahead = locale == LanguageCode.ZhCn || locale == LanguageCode.Ko || locale == LanguageCode.Ja;
            int at = chain.IndexOf(build);
            int emojiAt = chain.IndexOf(emojiFontAsset);
            // Example: chain [emoji, cjk] under Ko gives at 1 and emojiAt 0. at < emojiAt is
            // false, which differs from ahead (true), so the two swap to [cjk, emoji].
            if (at >= 0 && emojiAt >= 0 && ahead != at < emojiAt)
                (chain[at], chain[emojiAt]) = (chain[emojiAt], chain[at]);

            // Labels and listeners are touched only when List reports a change, so reapplying the
            // same locale only reorders and logs.
            if (cjkSettingListed)
            {
                // The asset being replaced is build's sibling.
                Repoint(build == japaneseFontAsset ? cjkFontAsset : japaneseFontAsset, build);

                CjkFallbackChanged?.Invoke();
            }

            UnityEngine.Debug.Log($"[FontManager] {Language.ToCode(locale)}: CJK fallback {build.name}, {(ahead ? "before" : "after")} emoji");
        }

        /// <summary>
        /// Installs build in place of the last CJK fallback in the chain, every other occurrence
        /// of either build removed first. Returns whether the chain changed.
        /// </summary>
        private bool List(TMP_FontAsset build)
        {
            List<TMP_FontAsset> settings = TMP_Settings.fallbackFontAssets;
            if (settings == null || build == null) return false;

            TMP_FontAsset sibling = build == japaneseFontAsset ? cjkFontAsset : japaneseFontAsset;
            // Scanning from the end removes matches without shifting unvisited indices. place ends
            // at the lowest matching index, where build is reinserted; build is appended if
            // nothing matched. Example: [A, cjk, emoji, jp] with build cjk removes jp, then cjk,
            // and yields [A, cjk, emoji] with a return of true.
            int place = -1;
            int lapsed = 0;
            bool held = false;
            for (int i = settings.Count - 1; i >= 0; i--)
            {
                TMP_FontAsset entry = settings[i];
                if (entry == build || (sibling != null && entry == sibling))
                {
                    lapsed++;
                    place = i;
                    held = entry == build;
                    settings.RemoveAt(i);
                }
            }
            settings.Insert(place < 0 ? settings.Count : place, build);

            // The chain is unchanged only when the single match was build itself.
            return lapsed != 1 || !held;
        }

        private static void Repoint(TMP_FontAsset from, TMP_FontAsset to)
        {
            if (to == null) return;

            if (from != null) ForgetGlyphs(from);

            ShaderUtilities.GetShaderPropertyIDs();

            // Inactive labels are included so hidden UI also leaves the old asset.
            TMP_Text[] labels = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < labels.Length; i++)
            {
                TMP_Text label = labels[i];

                if (from != null && label.font == from)
                {
                    Material drawn = label.fontSharedMaterial;
                    // Face dilate is carried over, or 0 when the material is missing or lacks the
                    // property.
                    float carried = drawn != null && drawn.HasProperty(ShaderUtilities.ID_FaceDilate) ? drawn.GetFloat(ShaderUtilities.ID_FaceDilate) : 0f;
                    bool stroked = drawn != null && drawn.IsKeywordEnabled(ShaderUtilities.Keyword_Outline);

                    // Outlined labels get a VoteCombatFontMaterials material for the new asset,
                    // built with the old dilate, outline width and colour. It is assigned, and
                    // padding recomputed, only when it is non-null and differs from the current
                    // one.
                    if (stroked)
                    {
                        Material outlined = VoteCombatFontMaterials.Outlined(to, carried, drawn.GetFloat(ShaderUtilities.ID_OutlineWidth), drawn.GetColor(ShaderUtilities.ID_OutlineColor));
                        label.font = to;
                        if (outlined != null && label.fontSharedMaterial != outlined)
                        {
                            label.fontSharedMaterial = outlined;
                            label.UpdateMeshPadding();
                        }
                    }
                    else
                        TmpFontMaterials.Apply(label, to, carried, 0f);
                }
                else
                {
                    // Labels not on the new asset whose text HasCjk accepts are flagged for
                    // regeneration, so their fallback glyphs are looked up again.
                    if (label.font != to && VoteCombatScriptFont.HasCjk(label.text))
                        label.havePropertiesChanged = true;
                }
            }
        }

        /// <summary>
        /// Removes from every other font asset's character lookup the entries that resolve to build.
        /// </summary>
        private static void ForgetGlyphs(TMP_FontAsset build)
        {
            // Keys are collected first and removed afterwards, because changing a Dictionary while
            // enumerating it invalidates the enumerator.
            List<uint> keep = new List<uint>();
            TMP_FontAsset[] atlases = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < atlases.Length; i++)
            {
                if (atlases[i] == build) continue;

                // Entries whose textAsset is build are characters resolved from that asset;
                // removing them stops this table from answering those codes with it.
                Dictionary<uint, TMP_Character> lookup = atlases[i].characterLookupTable;
                if (lookup == null) continue;

                keep.Clear();
                foreach (KeyValuePair<uint, TMP_Character> entry in lookup)
                    if (entry.Value != null && entry.Value.textAsset == build)
                        keep.Add(entry.Key);

                for (int k = 0; k < keep.Count; k++)
                    lookup.Remove(keep[k]);
            }
        }
    }
}
