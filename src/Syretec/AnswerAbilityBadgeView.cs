using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Syretec.HostUi;
using Syretec.VoteCombat.UI;

namespace Syretec
{
    public sealed class AnswerAbilityBadgeView
    {
        private const float MeasureSize = 20f;
        /// <summary>Size of the item plate's icon relative to a banner's icon.</summary>
        public const float ItemIconScale = 1.2f;

        // Trailing text stops this far short of the plate's right end. The plate carries its
        // rounded corner plus a drop shadow there, so lettering right at the edge would look
        // cramped despite having room. Body-relative (see PlateShadowDrop for the reasoning).
        private const float PlateNameClear = 40f;
        // The shadow art is one continuous rounded rect — no detached tip — yet quoting the
        // header shadow's generic 3/16 left it visibly low once stacked under the main plate.
        // Kept as a ratio of body height for the same reason as the clear.
        private const float PlateShadowDrop = 4f / 39f;

        private sealed class Badge
        {
            public RectTransform Root;
            public Image Background;
            public Image Outline;
            public Image Shadow;
            public RectTransform Icon;
            public Image Art;
            public TMP_Text Title;
            public string Id;
            public int Request;
        }

        private readonly RectTransform panel;
        private readonly TMP_Text donorText;
        private readonly Func<string, Sprite> cachedIcon;
        private readonly Func<string, Task<Sprite>> loadIcon;
        private readonly Sprite banner;
        private readonly Sprite bannerOutline;
        private readonly Sprite itemPlate;
        private readonly Sprite itemPlateShadow;
        private readonly Func<string, Sprite> cachedItemIcon;
        private readonly Func<string, Task<Sprite>> loadItemIcon;
        private readonly List<Badge> badges = new List<Badge>();
        private Badge plate;
        private readonly List<string> shownIds = new List<string>();

        public IReadOnlyList<string> ShownAbilityIds => shownIds;
        /// <summary>Id of the item plate while it is shown; null otherwise.</summary>
        public string ShownItemId => plate != null && plate.Root.gameObject.activeSelf ? plate.Id : null;
        public RectTransform ItemPlateRoot => plate?.Root;
        public Image ItemPlate => plate?.Background;
        public Image ItemPlateShadow => plate?.Shadow;
        public TMP_Text ItemTitle => plate?.Title;
        public Image ItemArt => plate?.Art;
        public string ShownAbilityId => shownIds.Count == 1 ? shownIds[0] : null;
        public TMP_Text Title => badges.Count <= 0 ? null : badges[0].Title;
        public RectTransform IconRoot => badges.Count <= 0 ? null : badges[0].Icon;
        public Image Art => badges.Count <= 0 ? null : badges[0].Art;
        public IEnumerable<RectTransform> IconRoots
        {
            get
            {
                foreach (Badge badge in badges) yield return badge.Icon;
            }
        }
        public IEnumerable<TMP_Text> Titles
        {
            get
            {
                foreach (Badge badge in badges) yield return badge.Title;
            }
        }
        public IEnumerable<RectTransform> BadgeRoots
        {
            get
            {
                foreach (Badge badge in badges) yield return badge.Root;
            }
        }

        public AnswerAbilityBadgeView(RectTransform panel, TMP_Text donorText,
            Func<string, Sprite> cachedIcon = null, Func<string, Task<Sprite>> loadIcon = null,
            Sprite banner = null, Sprite bannerOutline = null,
            Sprite itemPlate = null, Sprite itemPlateShadow = null,
            Func<string, Sprite> cachedItemIcon = null, Func<string, Task<Sprite>> loadItemIcon = null)
        {
            this.panel = panel;
            this.donorText = donorText;
            this.cachedIcon = cachedIcon;
            this.loadIcon = loadIcon;
            this.banner = banner;
            this.bannerOutline = bannerOutline;
            this.itemPlate = itemPlate;
            this.itemPlateShadow = itemPlateShadow;
            this.cachedItemIcon = cachedItemIcon;
            this.loadItemIcon = loadItemIcon;
        }

        public void Show(IReadOnlyList<AnswerAbility> abilities, bool showVotes = true, AnswerCardItem? item = null)
        {
            // The item plate and the banners share one stack. Lay them all out
            // against the same body height so they come out equal and centred.
            bool itemShown = item.HasValue && !string.IsNullOrEmpty(item.Value.Id);
            // At most eight entries share the stack, and a shown item takes one of those slots, so
            // abilities are capped at seven when an item is present. Abilities past the cap are
            // not shown and not listed in ShownAbilityIds.
            int shown = Mathf.Min(abilities != null ? abilities.Count : 0, 8 - (itemShown ? 1 : 0));
            int total = shown + (itemShown ? 1 : 0);
            // A null panel has nothing to lay out against, so it is treated like an empty list:
            // everything is hidden rather than half-built.
            if (total == 0 || panel == null)
            {
                Hide();
                return;
            }

            shownIds.Clear();
            while (badges.Count < shown)
                badges.Add(NewBadge());
            if (itemShown && plate == null)
                plate = NewPlate();

            // Indices 0..shown-1 hold banner widths and index shown holds the plate's width,
            // matching the slot order passed to Place.
            float[] titleWidths = new float[total];
            float lineHeight = 0f;
            float clear;
            // Loops over every pooled badge, not only the shown ones, so badges left over from a
            // longer earlier list are reset and hidden.
            for (int i = 0; i < badges.Count; i++)
            {
                Badge badge = badges[i];
                bool visible = i < shown;
                Reset(badge, visible ? abilities[i].Id : null);
                if (!visible) continue;
                shownIds.Add(abilities[i].Id);
                badge.Background.color = AnswerAbilityColors.For(abilities[i]);
                titleWidths[i] = Measure(badge, abilities[i].DisplayName, ref lineHeight);
            }
            if (plate != null)
            {
                Reset(plate, itemShown ? item.Value.Id : null);
                if (itemShown)
                    titleWidths[shown] = Measure(plate, item.Value.DisplayName, ref lineHeight);
            }

            // Measured per asset, not a shared constant: the item plate and the
            // banner in front of it differ in how much transparent frame they
            // carry, and one fraction cleared the banner while leaving the wider
            // plate's lettering up against its drop shadow.
            float clearRatio;
            // With no banners in front, the plate alone sets the clear, as PlateNameClear over the
            // plate art's pixel height; with a 39-pixel-high body that is 40/39. Otherwise the
            // banner's right border over its height is used, and 0.45 only when no usable banner
            // sprite exists.
            if (shown == 0 && itemPlate != null)
                clearRatio = PlateNameClear / itemPlate.rect.height;
            else
                clearRatio = banner != null && banner.rect.height > 0f
                    ? banner.border.z / banner.rect.height
                    : 0.45f;
            clear = clearRatio;
            AnswerAbilityCardLayout.Arrangement layout =
                AnswerAbilityCardLayout.Arrange(titleWidths, panel.rect.size, showVotes, lineHeight, clear);
            // One scale derived from the banner art is applied to every banner so they all reach
            // the laid-out height together.
            float artScale = VoteCombatUiFactory.ArtScaleForHeight(banner, layout.Height);
            for (int i = 0; i < shown; i++)
            {
                Badge badge = badges[i];
                Place(badge, layout, i);
                if (banner != null)
                {
                    // The body is scaled *here*, graphic to graphic, rather than on a parent. A
                    // parent would carry the icon and label along with it, and an icon treated
                    // that way no longer tracks the message card's icon the way it should.
                    VoteCombatUiFactory.SetArtScale(badge.Background, artScale);
                    VoteCombatUiFactory.SetArtScale(badge.Outline, artScale);
                }
                ApplyArt(badge, abilities[i].Id, cachedIcon, loadIcon);
            }

            if (itemShown)
            {
                Place(plate, layout, shown);
                // The item icon is drawn larger than a banner's icon.
                float fill = layout.IconSize * (ItemIconScale - 1f);
                plate.Icon.sizeDelta = Vector2.one * (layout.IconSize + fill);
                plate.Icon.anchoredPosition -= new Vector2(fill * 0.5f, 0f);
                // Runs after Place so the plate's root already has its laid-out rect before the
                // art is scaled to the height.
                FitPlate(layout.Height);
                ApplyArt(plate, item.Value.Id, cachedItemIcon, loadItemIcon);
            }
        }

        public void Hide()
        {
            shownIds.Clear();
            foreach (Badge badge in badges)
                Reset(badge, null);
            if (plate != null)
                Reset(plate, null);
        }

        private static void Reset(Badge badge, string id)
        {
            // Incrementing here is what invalidates any icon load still in flight for this badge,
            // including when it is hidden or reassigned to a different ability.
            badge.Request++;
            badge.Id = id;
            badge.Root.gameObject.SetActive(id != null);
            if (id == null) badge.Title.text = string.Empty;
            SetArt(badge, null);
        }

        /// <summary>
        /// Text is measured at a fixed 20-point size and divided back out, so the returned width
        /// and the running line height are per unit of font size and can be scaled by whatever size
        /// the layout picks.
        /// </summary>
        private static float Measure(Badge badge, string name, ref float lineHeight)
        {
            badge.Title.text = name;
            badge.Title.fontSize = MeasureSize;
            Vector2 size = badge.Title.GetPreferredValues(badge.Title.text, float.PositiveInfinity, float.PositiveInfinity);
            // Keeps the tallest line across all entries so every badge is laid out for the same
            // line height.
            lineHeight = Mathf.Max(lineHeight, size.y / MeasureSize);
            return size.x / MeasureSize;
        }

        private static void Place(Badge badge, AnswerAbilityCardLayout.Arrangement layout, int index)
        {
            VoteCombatUiFactory.Stretch(badge.Root, layout.Badges[index]);
            badge.Icon.anchorMin = badge.Icon.anchorMax = new Vector2(0f, 0.5f);
            // The icon sits 5 units in from the left edge, centred vertically; the title's left
            // offset adds the same 5 plus the icon size so text always starts after the icon.
            badge.Icon.anchoredPosition = new Vector2(5f + layout.IconSize * 0.5f, 0f);
            badge.Icon.sizeDelta = Vector2.one * layout.IconSize;
            VoteCombatUiFactory.Stretch(badge.Title.rectTransform);
            badge.Title.rectTransform.offsetMin = new Vector2(5f + layout.IconSize + layout.Padding[index], 2f);
            // The right side stops short by the tip inset plus padding so text does not run into
            // the banner's tip.
            badge.Title.rectTransform.offsetMax = new Vector2(-layout.TipInset - layout.Padding[index], -2f);
            badge.Title.fontSize = layout.FontSize;
        }

        private static void ApplyArt(Badge badge, string id, Func<string, Sprite> cached, Func<string, Task<Sprite>> load)
        {
            // The cached sprite is tried first and shown at once; a background load starts only on
            // a cache miss, and a failed or missing loader leaves the icon hidden.
            Sprite sprite = cached != null ? cached(id) : null;
            SetArt(badge, sprite);
            if (sprite == null && load != null)
                _ = LoadArtAsync(badge, id, badge.Request, load);
        }

        private static async Task LoadArtAsync(Badge badge, string id, int request, Func<string, Task<Sprite>> load)
        {
            Sprite sprite;
            try
            {
                sprite = await load(id);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{nameof(AnswerAbilityBadgeView)}] Icon load failed for '{id}': {ex.Message}");
                return;
            }
            // The awaited load may finish after Show or Hide has run again. Reset bumps Request on
            // every reuse, so a stale result is dropped unless both the request number and the id
            // still match; checking the id alone would let an older load for the same id land
            // after a newer one began.
            if (badge.Art == null || badge.Request != request || badge.Id != id)
                return;
            SetArt(badge, sprite);
        }

        private static void SetArt(Badge badge, Sprite sprite)
        {
            if (badge.Art == null) return;
            badge.Art.sprite = sprite;
            // The art image is hidden rather than drawn with no sprite while none is assigned.
            badge.Art.enabled = sprite != null;
        }

        private Badge NewBadge()
        {
            Image image = VoteCombatUiFactory.Image("[Ability Banner]", panel, banner, 1f, false);
            // The outline is a separate inked layer over the coloured body rather
            // than part of it. Inking the silhouette itself would spend the border
            // width on the faction colour as well, which is how a dark border
            // bled onto the art.
            Image outline = VoteCombatUiFactory.Image("Ability Banner Ink", image.transform, bannerOutline, 1f, false);
            outline.enabled = bannerOutline != null;
            VoteCombatUiFactory.Stretch(outline.rectTransform);
            TMP_Text title = AnswerCardView.Label("[Ability Title]", image.transform, donorText);
            title.enableAutoSizing = false;
            title.overflowMode = TextOverflowModes.Overflow;
            title.color = Color.white;
            // Mask graphic and the artwork it clips are separate images, so that the disc's own
            // backing can stay put while the icon is revealed.
            Image icon = VoteCombatUiFactory.Image("[Ability Icon]", image.transform, RuntimeDiscSprite.Get(), 0f, false);
            icon.color = AnswerCardArt.Ink;
            Image mask = VoteCombatUiFactory.Image("Mask", icon.transform, RuntimeDiscSprite.Get(), 0f, false);
            VoteCombatUiFactory.Stretch(mask.rectTransform);
            mask.rectTransform.offsetMin = new Vector2(1.5f, 1.5f);
            mask.rectTransform.offsetMax = new Vector2(-1.5f, -1.5f);
            // The mask is inset 1.5 units inside the disc so a ring of the inked disc shows around
            // the clipped artwork.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            Image art = VoteCombatUiFactory.Image("Art", mask.transform, null, 0f, false);
            VoteCombatUiFactory.Stretch(art.rectTransform);
            return new Badge
            {
                Root = image.rectTransform,
                Background = image,
                Outline = outline,
                Icon = icon.rectTransform,
                Art = art,
                Title = title
            };
        }

        /// <summary>The item plate is the same PNG everywhere, so the only free
        /// dimension is its height. Size it so its painted body comes to the same
        /// height the banners did, and its drop shadow follows proportionally.</summary>
        private void FitPlate(float height)
        {
            if (itemPlate == null) return;
            float scale = VoteCombatUiFactory.ArtScaleForHeight(itemPlate, height);
            VoteCombatUiFactory.SetArtScale(plate.Background, scale);
            // Without a shadow sprite NewPlate creates no shadow image, so only the body is
            // fitted.
            if (plate.Shadow == null) return;
            // Matching the body's multiplier keeps the repeated shadow slices the same pixel scale
            // as the plate.
            plate.Shadow.pixelsPerUnitMultiplier = plate.Background.pixelsPerUnitMultiplier;
            // Half of the shadow art's extra height over the plate art, converted into laid-out
            // units at this height, so the shadow extends the same proportion beyond the body on
            // every side.
            float worldBleed = Mathf.Max(0f, itemPlateShadow.rect.height / itemPlateShadow.pixelsPerUnit
                - itemPlate.rect.height / itemPlate.pixelsPerUnit) * 0.5f * itemPlate.pixelsPerUnit * height / itemPlate.rect.height;
            // The shadow is shifted down by a fixed fraction of body height, so it stays
            // proportionate at any plate size.
            float drop = PlateShadowDrop * height;
            plate.Shadow.rectTransform.offsetMin = new Vector2(-worldBleed, -worldBleed - drop);
            plate.Shadow.rectTransform.offsetMax = new Vector2(worldBleed, worldBleed - drop);
        }

        // Reproduce the item tag's own shadow.
        private static readonly Color PlateShadowColor = new Color(0.165f, 0.102f, 0.063f, 0.45f);

        private Badge NewPlate()
        {
            RectTransform root = VoteCombatUiFactory.Rect("[Item Plate]", panel);
            Image shadow = null;
            if (itemPlateShadow != null)
            {
                shadow = VoteCombatUiFactory.Image("Shadow", root, itemPlateShadow, 1f, false);
                VoteCombatUiFactory.Stretch(shadow.rectTransform);
                shadow.color = PlateShadowColor;
                // The shadow repeats its slices for the same reason as the plate body below.
                shadow.gameObject.AddComponent<HostSliceRepeat>().Configure(null, new[] { itemPlateShadow }, false);
            }
            Image image = VoteCombatUiFactory.Image("Plate", root, itemPlate, 1f, false);
            VoteCombatUiFactory.Stretch(image.rectTransform);
            // Repeat rather than resize: the art is one continuous rounded rect with no tip split
            // out.
            if (itemPlate != null)
                image.gameObject.AddComponent<HostSliceRepeat>().Configure(null, new[] { itemPlate }, false);
            // Dark ink: the plate is a light parchment wash.
            TMP_Text title = AnswerCardView.Label("[Item Title]", root, donorText);
            title.enableAutoSizing = false;
            title.overflowMode = TextOverflowModes.Overflow;
            title.color = AnswerCardArt.PlateInk;
            RectTransform iconRoot = VoteCombatUiFactory.Rect("[Item Icon]", root);
            Image icon = VoteCombatUiFactory.Image("Art", iconRoot, null, 0f, true);
            VoteCombatUiFactory.Stretch(icon.rectTransform);
            return new Badge { Root = root, Background = image, Shadow = shadow, Icon = iconRoot, Art = icon, Title = title };
        }
    }
}
