using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    // The room code card: the join site above the invite code on a wood plate, with an
    // optional soft shadow behind it.
    public sealed class VoteCombatBoardRoomCode : MonoBehaviour
    {
        public static readonly Color CreamInk = new Color32(0xFF, 0xF6, 0xE4, 0xFF);
        public static readonly Color CreamSite = new Color32(0xE2, 0xD6, 0xC0, 0xFF);
        public const string Site = "dungeon.box";

        public const float SiteSize = 26f;
        public const float CodeSize = 42f;
        // Vertical placement of the two lines as fractions of the plate's height.
        public const float SiteLine = 0.21f;
        public const float CodeLine = -0.15f;
        // Side pad of the plate around the text.
        public const float EndPad = 36f;
        // Both lines are lifted slightly above the plate's centre.
        public const float TextLift = 2f;
        // The plate's slice is computed for at most this height.
        public const float CapHeight = 60f;
        public const float MoveSeconds = 0.35f;

        private RectTransform rect;
        // The plate's shadow: the art's matching shadow sprite when it has one, otherwise
        // the generic soft shadow stretched behind the plate.
        private Image shadow;
        private Sprite shadowSprite;
        private VoteCombatBoardArt art;
        private Image plate;
        private TextMeshProUGUI site;
        private TextMeshProUGUI code;
        private Sprite plateSprite;
        private CanvasGroup group;
        private Tween move;

        public RectTransform RectTransform
        {
            get { return rect; }
        }

        // The sprite chosen for the plate when the card was created.
        public Sprite PlateSprite
        {
            get { return plateSprite; }
        }

        public string Code
        {
            // Empty when the card is hidden, even though the text component still holds the last
            // code.
            get { return rect != null && rect.gameObject.activeSelf ? code.text : string.Empty; }
        }

        public bool IsShown
        {
            get { return rect != null && rect.gameObject.activeSelf; }
        }

        public Vector2 Size
        {
            get { return rect != null ? rect.sizeDelta : Vector2.zero; }
        }

        public static VoteCombatBoardRoomCode Create(Transform parent, VoteCombatBoardArt art, VoteCombatUiKit kit)
        {
            // Uses the kit's body font, light banner sprite as the plain plate and light ink as
            // the plain lettering colour.
            return Create(parent, art, kit.BodyFont, kit.BannerLight, kit.InkLight);
        }

        public static VoteCombatBoardRoomCode Create(Transform parent, VoteCombatBoardArt art,
            TMP_FontAsset lettering, Sprite plainPlate = null, Color? plainInk = null)
        {
            var rect = VoteCombatUiFactory.Rect("RoomCode", parent);
            var code = rect.gameObject.AddComponent<VoteCombatBoardRoomCode>();
            code.rect = rect;
            // The dark wood plate takes cream lettering; otherwise the pale wood plate,
            // and with neither the plain plate passed in.
            bool dark = art != null && art.PlaqueWoodDark != null;
            // The dark plate wins over the pale one when the art has both; with no art the plain
            // plate is used, and it may be null.
            code.plateSprite = dark ? art.PlaqueWoodDark
                : art != null && art.PlaqueWood != null ? art.PlaqueWood
                : plainPlate;
            code.art = art;
            // Asks the art for the shadow sprite that matches the chosen plate; a null result
            // falls back to the generic soft shadow below.
            code.shadowSprite = art != null ? art.ShadowFor(code.plateSprite) : null;
            if (code.shadowSprite != null)
                code.shadow = VoteCombatBoardShadow.Create("Shadow", rect, code.shadowSprite, art,
                    VoteCombatBoardShadow.PieceAlpha);
            else if (art != null && art.SoftShadow != null)
            {
                code.shadow = VoteCombatUiFactory.Image("Shadow", rect, art.SoftShadow);
                code.shadow.color = art.Shadow;
                var shadowRect = code.shadow.rectTransform;
                VoteCombatUiFactory.Stretch(shadowRect);
                // The soft shadow reaches 20 past every edge and sits 5 lower, so it runs from 25
                // below the plate to 15 above it.
                float grow = 20f;
                shadowRect.offsetMin = new Vector2(-grow, -grow - 5f);
                shadowRect.offsetMax = new Vector2(grow, grow - 5f);
            }
            // Created after the shadow so it draws on top of it as a later sibling.
            code.plate = VoteCombatUiFactory.Image("Plate", rect, code.plateSprite);
            VoteCombatUiFactory.Stretch(code.plate.rectTransform);
            Color ink = dark ? CreamInk : (art != null ? art.Ink : plainInk ?? CreamInk);
            // Off the dark plate, the site line is the ink pulled 30% towards a brown, which
            // softens it against the code line.
            Color siteInk = dark ? CreamSite : Color.Lerp(ink, new Color(0.45f, 0.24f, 0.2f, 1f), 0.3f);
            code.site = VoteCombatUiFactory.Text("Site", rect, lettering, SiteSize, siteInk,
                TextAlignmentOptions.Center, false);
            code.site.textWrappingMode = TextWrappingModes.NoWrap;
            code.site.extraPadding = true;
            code.code = VoteCombatUiFactory.Text("Code", rect, lettering, CodeSize, ink,
                TextAlignmentOptions.Center, false);
            code.code.textWrappingMode = TextWrappingModes.NoWrap;
            code.code.extraPadding = true;
            // Extra letter spacing on the code; PreferredWidth measures through the same
            // component, so it picks up this spacing.
            code.code.characterSpacing = 4f;
            // The card never takes input or blocks clicks; the group exists only to fade it.
            code.group = rect.gameObject.AddComponent<CanvasGroup>();
            code.group.interactable = false;
            code.group.blocksRaycasts = false;
            // Starts hidden; Show activates it.
            rect.gameObject.SetActive(false);
            return code;
        }

        // The width the card would take for this code at this height, without touching it.
        public float PreferredWidth(string roomCode, float height)
        {
            // Trims and upper-cases the code exactly as Show does, so the measured width matches
            // what Show lays out.
            string text = (roomCode ?? string.Empty).Trim().ToUpperInvariant();
            // A width limit of 10000 lets the line measure as one unbroken run.
            float site = this.site.GetPreferredValues(Site, 10000f, height).x;
            float codeWidth = code.GetPreferredValues(text, 10000f, height).x;
            return Mathf.Max(site, codeWidth) + 2f * EndPad;
        }

        public float SiteFontSize { get { return site != null ? site.fontSize : 0f; } }
        public float CodeFontSize { get { return code != null ? code.fontSize : 0f; } }

        // Shows (or updates) the card at the given point. When it is already shown and
        // moves, it fades out, jumps to the new place and fades back in. The frame is at
        // least minWidth wide.
        public void Show(string roomCode, Vector2 center, float height, float scale, bool animate,
            float minWidth = 0f)
        {
            if (string.IsNullOrEmpty(roomCode))
            {
                Hide();
                return;
            }
            bool wasShown = IsShown;
            rect.gameObject.SetActive(true);
            // Only null or empty codes hide the card; a code of only spaces still shows it, with a
            // blank code line.
            string text = roomCode.Trim().ToUpperInvariant();
            VoteCombatUiFactory.SetText(site, Site);
            VoteCombatUiFactory.SetText(code, text);
            // The widest line plus the side pads, never narrower than minWidth.
            float siteWidth = site.GetPreferredValues(Site, 10000f, height).x;
            float codeWidth = code.GetPreferredValues(text, 10000f, height).x;
            // Example: site 120 wide and code 200 wide with the 36 pads gives 272; with minWidth
            // 300 the card is 300 wide.
            float width = Mathf.Max(minWidth, Mathf.Max(siteWidth, codeWidth) + 2f * EndPad);
            rect.sizeDelta = new Vector2(width, height);
            // The plate's slice multiplier, computed for a height capped at CapHeight.
            float slice = VoteCardView.SliceFor(plateSprite, Mathf.Min(height, CapHeight));
            VoteCombatUiFactory.SetSliceMultiplier(plate, slice);
            // Only the art's matching shadow is laid out here; the generic soft shadow is
            // stretched to the card and follows its size on its own.
            if (shadowSprite != null)
                VoteCombatBoardShadow.Lay(shadow, Vector2.zero, new Vector2(width, height), slice,
                    art.PieceShadowPad, VoteCombatBoardShadow.Offset, art.ShadowRatioFor(plateSprite));
            VoteCombatUiFactory.Place(site.rectTransform,
                new Vector2(0f, height * SiteLine + TextLift), new Vector2(width - EndPad, 33.8f));
            VoteCombatUiFactory.Place(code.rectTransform,
                new Vector2(0f, height * CodeLine + TextLift), new Vector2(width - EndPad, 50.4f));
            // Stops any earlier fade first so an old callback cannot move the card to a stale spot
            // after this call.
            if (move != null)
                move.Kill(false);
            move = null;
            Vector3 targetScale = Vector3.one * scale;
            // Counts as moving when the card shifts more than 1 unit or its scale changes by more
            // than 0.001.
            bool moving = (rect.anchoredPosition - center).sqrMagnitude > 1f
                || Mathf.Abs(rect.localScale.x - scale) > 0.001f;
            // The first show, a call without animation or an unchanged place snaps straight into
            // position at full opacity.
            if (!animate || !wasShown || !moving)
            {
                rect.anchoredPosition = center;
                rect.localScale = targetScale;
                group.alpha = 1f;
                return;
            }
            // Fades out over 0.14 s, jumps while invisible, then fades back in over 0.21 s.
            move = DOTween.Sequence()
                .Append(group.DOFade(0f, 0.14f))
                .AppendCallback(() =>
                {
                    rect.anchoredPosition = center;
                    rect.localScale = targetScale;
                })
                .Append(group.DOFade(1f, MoveSeconds * 0.6f))
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        public void Hide()
        {
            if (move != null)
                move.Kill(false);
            move = null;
            if (group != null)
                group.alpha = 1f;
            if (rect != null)
                rect.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (move != null)
                move.Kill();
        }
    }
}
