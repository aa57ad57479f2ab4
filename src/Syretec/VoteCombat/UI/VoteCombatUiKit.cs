/*
 * Holds the vote combat board's art, fonts and colours as one editor-made asset and hands them out
 * through read-only accessors, many of which fall back to a plainer sibling when an optional
 * sprite is unassigned. Sprite families stored as arrays are reached in two ways. Named looks them
 * up by exact asset name (tails, gap rings, status medallions), and Pick uses a wrapping variant
 * index (the ink rings). Three portrait materials are built lazily from one ghost shader on first
 * read and cached in fields, and OnDisable destroys the ghost one. Colours are also flattened into
 * hex-string palettes for the card renderer, and HP colours come from banding a fraction through
 * VoteCombatHpRing.BandOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.VoteCombat.Data;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The vote combat board's visual kit: the generated chrome (the illustrated borders, the pictogram arrows,
    /// the divider tiles, the banners), the board's fonts, catalog icons for the card faces,
    /// and the board's palette. Human placement lives in the prefab. <para/>
    ///
    /// Although it derives from <see cref="ScriptableObject"/> (the vote-combat convention for runtime data),
    /// this kit carries actual game assets, the chrome art and the board's fonts, because it is a look, not a catalog.
    /// </summary>
    [CreateAssetMenu(fileName = "VoteCombatUiKit", menuName = "Syretec/VoteCombat/UI Kit")]
    public sealed class VoteCombatUiKit : ScriptableObject
    {
        /// <summary>
        /// The four fonts are read back only through the matching properties below, with no
        /// fallback between them, so an unassigned slot reaches callers as null.
        /// </summary>
        [Header("Fonts (the combat's lettering: Darumadrop One)")]
        [SerializeField]
        private TMPro.TMP_FontAsset bodyFont;

        [SerializeField]
        private TMPro.TMP_FontAsset displayFont;

        [Tooltip("The stage's HP hearts' digits: a thick dark outline under white, in the combat's lettering.")]
        [SerializeField]
        private TMPro.TMP_FontAsset heartDigitsFont;

        [Tooltip("A hand-lettered face with Cyrillic (ARCO) for the cards' short shouted words in Russian: stamps and square units.")]
        [SerializeField]
        private TMPro.TMP_FontAsset cyrillicDisplayFont;

        /// <summary>The inter-variant canvas size, as a share of the seat: the room the art keeps between a ring's
        /// outer ink and its paper, so two rings running close never weld into one outline.</summary>
        public const float RingCanvasShare = 1.2f;

        /// <summary>A face's diameter as a share of its ring's canvas.</summary>
        public const float RingFaceShare = 0.864f;

        /// <summary>How much bigger the on-dark spare arrow (red/yellow/purple) draws than its parchment sibling.</summary>
        public const float OnDarkArrowGrowth = 1.069264f;

        /// <summary>The desaturation a dimmed (paper-grey) portrait print uses.</summary>
        public const float PaperGreyDesaturation = 0.5f;

        /// <summary>The stand-in portrait's desaturation under the wash.</summary>
        public const float StandInWashDesaturation = 0.5f;

        /// <summary>The stand-in print's luminance lift: the sprite's midtones climb 20% of the way to white, so its
        /// grey middle values carry their recognisable form over a dark stage floor.</summary>
        public const float StandInWashLighten = 0.2f;

        /// <summary>
        /// Cache for StandInWashMaterial, filled on its first read from ghostPortraitShader and
        /// reused afterwards.
        /// </summary>
        private Material standInWashMaterial;

        public TMPro.TMP_FontAsset BodyFont => bodyFont;

        public TMPro.TMP_FontAsset DisplayFont => displayFont;

        public TMPro.TMP_FontAsset HeartDigitsFont => heartDigitsFont;

        public TMPro.TMP_FontAsset CyrillicDisplayFont => cyrillicDisplayFont;

        #region HUD art

        /// <summary>
        /// The heart is built from stacked sprites: well, then fill over it, then frame. The dim
        /// set further down swaps in for the same three layers on a bystander's heart.
        /// </summary>
        [Header("HP hearts (UI/VoteCombat/Heart, drawn by scripts/art/votecombat_hearts/make_hearts.py): the well, the red fill over it, the sticker frame")]
        [SerializeField]
        private Sprite heartWell;

        [SerializeField]
        private Sprite heartFill;

        [SerializeField]
        private Sprite heartFrame;

        [Tooltip("The heart sticker's soft ink drop shadow (drawn first, offset down-right) and the two halves a 0-HP heart cracks into.")]
        [SerializeField]
        private Sprite heartShadow;

        [SerializeField]
        private Sprite heartCrackLeft;

        [SerializeField]
        private Sprite heartCrackRight;

        [Header("Stage HUD (Oriel's own pieces and shapes in her hand: UI/VoteCombat/Hud, drawn by scripts/art/votecombat_hud/make_hud_art.py)")]
        [Tooltip("Her wood-capped mini plaque (the heap's count), 9-sliced across its caps.")]
        [SerializeField]
        private Sprite hudPlaque;

        [Tooltip("The little wooden stake the plaque stands on in the heap.")]
        [SerializeField]
        private Sprite hudStake;

        [Tooltip("Her cream ribbon with its gold drop (short shouts: BLOCKED!, Revived!).")]
        [SerializeField]
        private Sprite hudRibbon;

        [Tooltip("Her gold-ringed medallion (a status icon's disc).")]
        [SerializeField]
        private Sprite hudDisc;

        [Tooltip("One of her four-point gold stars (sparkles on the heap, bursts).")]
        [SerializeField]
        private Sprite hudSparkle;

        [Tooltip("Her red card arrow pointing down on a cream sticker edge (the target marker).")]
        [SerializeField]
        private Sprite hudTargetArrow;

        [Tooltip("A paper heater shield (a blocker's shield).")]
        [SerializeField]
        private Sprite hudShield;

        [Tooltip("The actor's floor ring: a hand-inked band in the plaque caps' wood-gold, broken in three places.")]
        [SerializeField]
        private Sprite hudRingActor;

        [Tooltip("A target's floor ring: the same hand-inked band in HP red, with ticks at its quarters.")]
        [SerializeField]
        private Sprite hudRingTarget;

        [Tooltip("A spiky red damage burst: a hit's number pops on it.")]
        [SerializeField]
        private Sprite hudBurst;

        [Tooltip("A gold burst: a gold gain's \"+N\" pops on it, its coin on the left.")]
        [SerializeField]
        private Sprite hudBurstGold;

        [Tooltip("A green scalloped puff: a heal's \"+N\" pops on it.")]
        [SerializeField]
        private Sprite hudBurstHeal;

        [Header("Stage HUD, iteration 3 (make_hearts.py, make_hud_art.py): the hit flash, a bystander's dimmed heart, the shout ribbon, status medallions, paper dice")]
        [Tooltip("The heart sticker's silhouette, near white: a hit flashes the heart for a tenth of a second.")]
        [SerializeField]
        private Sprite heartFlash;

        [Tooltip("A bystander's heart, opaque: its well, fill and frame desaturated and pulled toward parchment.")]
        [SerializeField]
        private Sprite heartWellDim;

        [SerializeField]
        private Sprite heartFillDim;

        [SerializeField]
        private Sprite heartFrameDim;

        [Tooltip("Her ribbon with its drop in cream (BLOCKED!): the drop never melts into a body.")]
        [SerializeField]
        private Sprite hudRibbonShout;

        [Tooltip("A turns-left pip: a cream disc in ink (the digits are the game's).")]
        [SerializeField]
        private Sprite hudPip;

        /// <summary>
        /// Read only through HudStatusDisc, which matches by sprite name, so each entry's asset
        /// name must be HudStatus plus the status name. Array order does not matter, and the first
        /// entry with a matching name wins if two share it.
        /// </summary>
        [Tooltip("Status medallions, one per status icon (HudStatus<StatusAilmentType>): a cream pictogram on a saturated disc.")]
        [SerializeField]
        private Sprite[] hudStatusDiscs;

        [Header("Stage HUD, iteration 4 (make_hud_art.py)")]
        [Tooltip("Her wood-capped plaque dimmed (desaturated toward parchment, opaque): the empty heap's \"0\".")]
        [SerializeField]
        private Sprite hudPlaqueDim;

        [Header("Stage HUD, iteration 5 (make_hearts.py, make_hud_art.py)")]
        [Tooltip("The heart's owner tail unioned with its sticker (HeartTail<Red|Well|Shadow><degrees>): overlays on the heart's canvas grown by its margin.")]
        [SerializeField]
        private Sprite[] heartTails;

        [Tooltip("A low heart's sweat drop (Oriel's ink, a pale sky blue).")]
        [SerializeField]
        private Sprite heartSweat;

        /// <summary>
        /// HudRingTargetGap(270) searches for a sprite named HudRingTargetGap270, so every angle a
        /// caller asks for needs its own sprite with that exact name suffix.
        /// </summary>
        [Tooltip("A target ring with an authored 90 degree gap (HudRingTargetGap<degrees>, 270 = its near side): for a ring the docked turn strip would clip.")]
        [SerializeField]
        private Sprite[] hudRingTargetGaps;

        [Tooltip("The card coin dulled like the dimmed plaque (the empty heap's count).")]
        [SerializeField]
        private Sprite hudCoinDim;

        [Tooltip("BLOCKED!'s tail: a cream wedge inked down both sides, aimed at the blocking shield.")]
        [SerializeField]
        private Sprite hudRibbonTail;

        [Header("Stage HUD, iteration 6 (make_hud_art.py)")]
        [Tooltip("The card coin in Oriel's ink #2B0000 (the stage HUD's coin: the heap's plaque, a gold pop).")]
        [SerializeField]
        private Sprite hudCoin;

        [Tooltip("The inked card coin on a cream paper edge (coins in flight).")]
        [SerializeField]
        private Sprite hudCoinEdge;

        [Tooltip("A fallen body's marker: a pale smoke puff with Oriel's bone skull.")]
        [SerializeField]
        private Sprite hudDeathPuff;

        public Sprite HeartWell => heartWell;

        public Sprite HeartFill => heartFill;

        public Sprite HeartFrame => heartFrame;

        public Sprite HeartShadow => heartShadow;

        public Sprite HeartCrackLeft => heartCrackLeft;

        public Sprite HeartCrackRight => heartCrackRight;

        public Sprite HudPlaque => hudPlaque;

        public Sprite HudStake => hudStake;

        public Sprite HudRibbon => hudRibbon;

        public Sprite HudDisc => hudDisc;

        public Sprite HudSparkle => hudSparkle;

        public Sprite HudTargetArrow => hudTargetArrow;

        public Sprite HudShield => hudShield;

        public Sprite HudRingActor => hudRingActor;

        public Sprite HudRingTarget => hudRingTarget;

        public Sprite HudBurst => hudBurst;

        public Sprite HudBurstGold => hudBurstGold;

        public Sprite HudBurstHeal => hudBurstHeal;

        public Sprite HeartFlash => heartFlash;

        public Sprite HeartWellDim => heartWellDim;

        public Sprite HeartFillDim => heartFillDim;

        public Sprite HeartFrameDim => heartFrameDim;

        /// <summary>
        /// Unity's overloaded != treats an unassigned or destroyed sprite as null, so the plain
        /// ribbon stands in whenever the shout variant is missing.
        /// </summary>
        public Sprite HudRibbonShout => hudRibbonShout != null ? hudRibbonShout : hudRibbon;

        public Sprite HudPip => hudPip;

        /// <summary>The heart's owner tail at this side and cardinal angle, or null without the art.</summary>
        public Sprite HeartTail(string layer, int degrees) => Named(heartTails, "HeartTail" + layer + degrees);

        public Sprite HeartSweat => heartSweat;

        /// <summary>The target ring with its authored near-side gap, or null without the art.</summary>
        public Sprite HudRingTargetGap(int degrees) => Named(hudRingTargetGaps, "HudRingTargetGap" + degrees);

        public Sprite HudCoinDim => hudCoinDim;

        public Sprite HudRibbonTail => hudRibbonTail;

        /// <summary>
        /// Falls back to the card-face iconCoin when the inked coin is unassigned. HudCoinEdge then
        /// falls back to this property, so an edge request can end up as the card-face icon, or as
        /// null if both are missing.
        /// </summary>
        public Sprite HudCoin => hudCoin != null ? hudCoin : iconCoin;

        public Sprite HudCoinEdge => hudCoinEdge != null ? hudCoinEdge : HudCoin;

        public Sprite HudDeathPuff => hudDeathPuff;

        /// <summary>
        /// Without the dimmed plaque, the empty heap shows the ordinary plaque rather than nothing.
        /// </summary>
        public Sprite HudPlaqueDim => hudPlaqueDim != null ? hudPlaqueDim : hudPlaque;

        /// <summary>The status medallion for a StatusAilmentType name (HudStatusStun, HudStatusWeak, ...), or null without the art.</summary>
        public Sprite HudStatusDisc(string statusName) => Named(hudStatusDiscs, "HudStatus" + statusName);

        /// <summary>
        /// A linear search by exact, case-sensitive asset name on every call. It returns null for a
        /// null array, an empty name or no match. Null entries are skipped, so holes left in an
        /// inspector array do not break the lookup.
        /// </summary>
        private static Sprite Named(Sprite[] sprites, string name)
        {
            if (sprites == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (Sprite sprite in sprites)
            {
                // The null check comes first, so an empty array slot never reaches the name read.
                if (sprite != null && sprite.name == name)
                {
                    return sprite;
                }
            }

            return null;
        }

        #endregion

        [Header("Card art (CombatCard.psd slices)")]
        [SerializeField]
        private Sprite cardFramePlayers;

        [SerializeField]
        private Sprite cardFrameEnemies;

        [SerializeField]
        private Sprite cardName;

        [SerializeField]
        private Sprite votesArea;

        [SerializeField]
        private Sprite characterPortrait;

        [SerializeField]
        private Sprite arrowRed;

        [SerializeField]
        private Sprite arrowYellow;

        [SerializeField]
        private Sprite arrowPurple;

        /// <summary>
        /// OnDark and Bold both recognise this sprite by reference, so it must stay the same asset
        /// the pictogram rows pass back in.
        /// </summary>
        [Tooltip("The black arrow re-inked in the cards' dark brown with a softer sheen " +
                 "(make_oriel_pieces.py): what the pictogram rows draw.")]
        [SerializeField]
        private Sprite arrowInk;

        [Tooltip("The DamageSquare widget every card number sits in (card rule A), 9-sliced.")]
        [SerializeField]
        private Sprite damageSquare;

        [SerializeField]
        private Sprite bannerLight;

        [SerializeField]
        private Sprite bannerDark;

        [SerializeField]
        private Sprite softShadow;

        [Header("Card finish (scripts/art/votecombat_cards/make_card_fx.py: derived from the frame art's silhouette)")]
        [Tooltip("The card's silhouette blurred: the contact shadow that seats every card on the stage (9-sliced like the frame, plus its padding).")]
        [SerializeField]
        private Sprite cardShadow;

        [Tooltip("The silhouette grown by a white band with a dark ink keyline: the executing highlight that follows the torn paper (tinted gold).")]
        [SerializeField]
        private Sprite cardRim;

        [Tooltip("The arrows with a thin cream keyline outside their ink (make_card_fx.py): what a charcoal enemy card draws (their ink edge vanishes on the slate).")]
        [SerializeField]
        private Sprite arrowRedOnDark;

        [SerializeField]
        private Sprite arrowYellowOnDark;

        [SerializeField]
        private Sprite arrowPurpleOnDark;

        [SerializeField]
        private Sprite arrowInkOnDark;

        [Tooltip("A small soft blob: the contact shadow under plaques and the corner medallion.")]
        [SerializeField]
        private Sprite plaqueShadow;

        [Tooltip("The loot chest and its coin stack as one die-cut sticker (cream band, dark keyline).")]
        [SerializeField]
        private Sprite lootPile;

        [Header("Oriel's own pieces (scripts/art/votecombat_cards/make_oriel_pieces.py)")]
        [Tooltip("Oriel's wobbly stat box (her lobby name cards), re-inked tintable: white fill, dark ink line. 9-sliced. The stamps (tinted with their colour) and the squares' note chips (cream).")]
        [SerializeField]
        private Sprite albaBox;

        [Tooltip("Oriel's gold four-point sparkles (the open book's page corners), cut with a thin ink keyline: they glint on an activated or executing card.")]
        [SerializeField]
        private Sprite sparkleA;

        [SerializeField]
        private Sprite sparkleB;

        /// <summary>
        /// Bold maps each thin arrow to its bold twin, and OnDark accepts either the thin or the
        /// bold form. Swapping to bold before or after the on-dark swap therefore lands on the same
        /// on-dark sprite for red, yellow, purple and ink.
        /// </summary>
        [Tooltip("AAA pass 5: the arrows with Oriel's hand line thickened to ≈ 3 design px " +
                 "(make_oriel_pieces.py bold_arrows): what the cards draw (the inspector: the " +
                 "gold arrow's thin line vanished on the parchment).")]
        [SerializeField]
        private Sprite arrowRedBold;

        [SerializeField]
        private Sprite arrowYellowBold;

        [SerializeField]
        private Sprite arrowPurpleBold;

        [SerializeField]
        private Sprite arrowInkBold;

        /// <summary>
        /// StampPlank picks red for Blocked, violet for Fizzled and umber for every other overlay
        /// state.
        /// </summary>
        [Tooltip("AAA pass 5: the stamps' planks — Oriel's red plank (UI ELEMENTS ORIELBG 2 > " +
                 "BarFinal > Red) turned flat, nails at both ends, an ink keyline, re-coloured " +
                 "per stamp. 9-sliced across the grain.")]
        [SerializeField]
        private Sprite stampPlankRed;

        [SerializeField]
        private Sprite stampPlankUmber;

        [SerializeField]
        private Sprite stampPlankViolet;

        [Tooltip("AAA pass 5: a rail's turn order hangs on one of Oriel's book ribbons " +
                 "(UI ELEMENTS ORIELBG > Main Page 1 > Fabric 2).")]
        [SerializeField]
        private Sprite orderRibbon;

        [Tooltip("AAA pass 5: Oriel's skull (UIWorkup.psd) as a die-cut sticker: the lethal " +
                 "marker and the fallen ally's mark.")]
        [SerializeField]
        private Sprite skullSticker;

        [Tooltip("AAA pass 6: Oriel's small wood-capped plaque (UI ELEMENTS ORIELBG 2 > BarFinal " +
                 "> Box 1 copy): the votes tray's \"+N\" offer tag, never a circle.")]
        [SerializeField]
        private Sprite offerTag;

        [Tooltip("The vote area's square banner (UI ELEMENTS ORIELBG 2 > BarFinal > Box 1 " +
                 "copy: white paper between two wooden end caps, no stars), the phone's " +
                 "vote-banner pixel for pixel. 9-sliced: 49, 14, 49, 14 of its 245 x 98.")]
        [SerializeField]
        private Sprite voteBanner;

        /// <summary>
        /// Socket, fill, face and band decide HasInkRings and the variant count; hollow and stitch
        /// are optional. Per the size constants, a 100 px seat draws its ring on a 120 px canvas
        /// (1.2 share), and the face spans 120 × 0.864 ≈ 103.7 px of it.
        /// </summary>
        [Header("AAA pass 7: Oriel's hand-inked rings (scripts/art/votecombat_cards/make_ink_rings.py, on her balloon circles)")]
        [Tooltip("An empty seat's ink ring, one per variant (her two circles, each mirrored). Drawn at RingCanvasShare of the seat.")]
        [SerializeField]
        private Sprite[] ringSocket;

        [Tooltip("The seat's paper inside the ring (white; tinted the socket's cream).")]
        [SerializeField]
        private Sprite[] ringFill;

        [Tooltip("The seat read as a hole: a marker crescent of shade under its top rim and a lit lip along its bottom (baked colours).")]
        [SerializeField]
        private Sprite[] ringHollow;

        [Tooltip("A cast vote's frame: her balloon construction, an inner and an outer ink line (the band between them is ringBand).")]
        [SerializeField]
        private Sprite[] ringFace;

        [Tooltip("The cast vote's band between the ink lines (white; tinted the voter's seat colour).")]
        [SerializeField]
        private Sprite[] ringBand;

        [Tooltip("A reserved seat: her circle as 8 hand-drawn stitches.")]
        [SerializeField]
        private Sprite[] ringStitch;

        [Tooltip("A fizzled card's mark on its order ribbon: two of her tapered strokes crossed, lavender with an ink rim.")]
        [SerializeField]
        private Sprite inkCross;

        [Tooltip("AAA pass 7: the wide ambient shadow under a card (make_card_fx.py, PAD_WIDE art px of room); CardShadow is now the tight contact one.")]
        [SerializeField]
        private Sprite cardShadowWide;

        [Tooltip("AAA pass 7: the lethal skull printed on paper (a stat square): the die-cut with the enemy stickers' red band.")]
        [SerializeField]
        private Sprite skullOnPaper;

        /// <summary>
        /// Bold has no thin green arrow to map from, so ArrowGreen hands this out directly. OnDark
        /// maps only this bold form to the on-dark twin.
        /// </summary>
        [Tooltip("AAA pass 7: the heal arrow in the heal's green (#3E8E4A), and its cream-keyed twin for the charcoal card.")]
        [SerializeField]
        private Sprite arrowGreenBold;

        [SerializeField]
        private Sprite arrowGreenOnDark;

        [Tooltip("AAA pass 7: the heart's empty well in a pale dusty rose (the rail's heart on the charcoal: a drained heart still reads as a heart).")]
        [SerializeField]
        private Sprite heartWellPale;

        #region Dice art

        [Header("Dice (the in-game red die, its named face up: " +
                "UI/VoteCombat/Dice, baked by VoteCombatDiceIconBakeTests)")]
        [SerializeField]
        private Sprite diceD4;

        [SerializeField]
        private Sprite diceD6;

        [SerializeField]
        private Sprite diceD8;

        [SerializeField]
        private Sprite diceD10;

        [SerializeField]
        private Sprite diceD12;

        [SerializeField]
        private Sprite diceD20;

        /// <summary>The red die with its named face up, or the generic dice icon without the art.</summary>
        public Sprite DiceIcon(DiceType type)
        {
            // Every DiceType not listed, D20 itself included, selects the D20 sprite.
            Sprite die = type switch
            {
                DiceType.D4 => diceD4,
                DiceType.D6 => diceD6,
                DiceType.D8 => diceD8,
                DiceType.D10 => diceD10,
                DiceType.D12 => diceD12,
                _ => diceD20
            };
            // A missing die sprite falls back to the generic iconDice card-face icon, which may
            // itself be unassigned, so the result can still be null.
            return die != null ? die : iconDice;
        }

        #endregion

        [Header("Ghost portraits")]
        [Tooltip("UI shader that desaturates ghost voters' portraits (plan §3.14 GhostFilled, 40 %).")]
        [SerializeField]
        private Shader ghostPortraitShader;

        /// <summary>
        /// NonSerialized keeps the shader-built materials out of the saved asset, so each session
        /// starts with empty caches and builds them again on first read.
        /// </summary>
        [NonSerialized]
        private Material ghostPortraitMaterial;

        [NonSerialized]
        private Material paperGreyMaterial;

        #region Card stickers and finish

        [Header("Card stickers (rule G) and square inks")]
        [SerializeField]
        private Color stickerEnemy = new Color32(226, 59, 46, 255); // #E23B2E

        [Tooltip("The party's die-cut band: Oriel's warm sticker cream, not a screen white.")]
        [SerializeField]
        private Color stickerParty = new Color32(255, 246, 229, 255); // #FFF6E5

        [SerializeField]
        private Color stickerFallen = new Color32(166, 163, 157, 255); // #A6A39D, skulled friendly bodies

        [Tooltip("The gold amount riding a yellow arrow (dark-outlined, reads on parchment and slate).")]
        [SerializeField]
        private Color goldLabel = new Color32(242, 158, 42, 255); // #F29E2A

        /// <summary>
        /// Stored in art px and scaled in CardFinishPad: with the defaults, 96 × 0.2832 ≈ 27.19
        /// design px.
        /// </summary>
        [Tooltip("Design px per art px of the card-finish sprites' padding (make_card_fx.py PAD).")]
        [SerializeField]
        private float cardFinishPad = 96f;

        /// <summary>
        /// Shared by CardFinishPad, CardShadowWidePad and SliceMultiplier. With 0.2832 a 2048
        /// art-px frame draws about 580 design px, SliceMultiplier is 1 / 0.2832 ≈ 3.53, and the
        /// wide shadow pad is 200 × 0.2832 ≈ 56.6. A zero scale makes both pads zero and
        /// SliceMultiplier 1.
        /// </summary>
        [Tooltip("Design pixels per art pixel for the 9-slice borders (a 2048-wide frame drawn ~580 wide).")]
        [SerializeField]
        private float cardArtScale = 0.2832f;

        /// <summary>
        /// The light set inks parchment cards and the dark set charcoal ones. InkPalette turns both
        /// into hex strings. Only the light damage, heal and status inks are exposed as Colors
        /// directly, and GoldInk returns goldLabel rather than goldLight.
        /// </summary>
        [Header("Ink (parchment party cards / slate enemy cards)")]
        [SerializeField]
        private Color inkLight = new Color32(45, 31, 18, 255);

        [SerializeField]
        private Color inkLightMuted = new Color32(122, 106, 85, 255);

        [SerializeField]
        private Color inkDark = new Color32(244, 236, 220, 255);

        [SerializeField]
        private Color inkDarkMuted = new Color32(179, 169, 150, 255);

        [SerializeField]
        private Color damageLight = new Color32(217, 52, 43, 255);

        [SerializeField]
        private Color damageDark = new Color32(255, 90, 76, 255);

        [SerializeField]
        private Color healLight = new Color32(47, 138, 74, 255);

        [SerializeField]
        private Color healDark = new Color32(92, 203, 122, 255);

        [SerializeField]
        private Color goldLight = new Color32(183, 121, 31, 255);

        [SerializeField]
        private Color goldDark = new Color32(245, 197, 66, 255);

        [SerializeField]
        private Color statusLight = new Color32(123, 79, 176, 255);

        [SerializeField]
        private Color statusDark = new Color32(195, 155, 242, 255);

        /// <summary>
        /// StatColor sends any unlisted stat to statStrength. CardInkPalette keeps health, speed
        /// and wisdom from here but replaces strength and charisma with the static card inks.
        /// </summary>
        [Header("Stat colours (crossplatform/data/stats/CharacterStatMeta.json)")]
        [SerializeField]
        private Color statHealth = new Color32(184, 53, 53, 255);

        [SerializeField]
        private Color statStrength = new Color32(122, 125, 130, 255);

        [SerializeField]
        private Color statSpeed = new Color32(62, 160, 90, 255);

        [SerializeField]
        private Color statWisdom = new Color32(142, 68, 173, 255);

        [SerializeField]
        private Color statCharisma = new Color32(212, 120, 26, 255);

        #endregion

        #region Board and board palette

        /// <summary>
        /// RingColor gives party rings this colour, enemy rings enemyTeam, and any other kind that
        /// is not a slot or ghost gets circleInk.
        /// </summary>
        [Header("Board")]
        [SerializeField]
        private Color partyTeam = new Color(1f, 0.9f, 0.678f, 1f); // #FF E5 AD

        [SerializeField]
        private Color enemyTeam = new Color(0.717f, 0.172f, 0.172f, 1f); // #B72C2C

        [SerializeField]
        private Color executingGold = new Color32(242, 184, 48, 255); // #F2B830, executing halo and yellow arrows

        [SerializeField]
        private Color stampRed = new Color32(192, 57, 43, 255); // #C0392B

        [Tooltip("SKIPPED / FIZZLED: an ink slate that reads on the stamp's paper (never washed out by the card's dim).")]
        [SerializeField]
        private Color stampGrey = new Color32(74, 70, 64, 255); // #4A4640

        [Tooltip("FIZZLED: violet ink (the actor or every target died first).")]
        [SerializeField]
        private Color stampViolet = new Color32(106, 75, 160, 255); // #6A4BA0

        /// <summary>
        /// StampInk chooses between each on-dark ink and its parchment sibling from the darkCard
        /// flag. Every overlay other than Blocked and Fizzled takes the grey pair.
        /// </summary>
        [Tooltip("The stamps' inks on the dark enemy card (BLOCKED, SKIPPED, FIZZLED): lighter, so the ink reads on the charcoal paper.")]
        [SerializeField]
        private Color stampRedOnDark = new Color32(255, 106, 90, 255); // #FF6A5A

        [SerializeField]
        private Color stampGreyOnDark = new Color32(221, 211, 194, 255); // #DDD3C2

        [SerializeField]
        private Color stampVioletOnDark = new Color32(192, 164, 244, 255); // #C0A4F4

        [SerializeField]
        private Color circleFill = new Color32(216, 208, 192, 255); // #D8D0C0, the invite circles' paper

        [SerializeField]
        private Color circleInk = new Color32(107, 90, 69, 255); // #6B5A45

        /// <summary>
        /// Also the ghost ring's colour when SlotFor finds no configured slot for the ghost's
        /// colour key.
        /// </summary>
        [SerializeField]
        private Color ghostTint = new Color(0.78f, 0.8f, 0.86f, 0.92f);

        [SerializeField]
        private Color badgeFill = new Color32(243, 230, 201, 255);

        [SerializeField]
        private Color badgeInk = new Color32(45, 31, 18, 255);

        [SerializeField]
        private Color strokeInk = new Color32(5, 45, 42, 255);

        /// <summary>
        /// Serialized copies of the static DefaultHp colours below, starting with the same values.
        /// HpRingColor reads these and DefaultHpRingColor reads the statics, so editing the asset
        /// changes only the former.
        /// </summary>
        [Header("HP rings on card medallions and the stage's HP bars (VoteCombatHpRing)")]
        [SerializeField]
        private Color hpHealthy = new Color32(113, 180, 70, 255); // #71B446

        [SerializeField]
        private Color hpWounded = new Color32(224, 165, 66, 255); // #E0A542

        [SerializeField]
        private Color hpCritical = new Color32(200, 65, 58, 255); // #C8413A

        [Tooltip("The dark ink track the arc lies in (full circle): the sticker outline that keeps the arc crisp on parchment and slate. Opaque: over parchment a translucent ink blends (in linear space) to a light brown-grey that no longer parts a red arc from a red ring.")]
        [SerializeField]
        private Color hpTrack = new Color32(43, 27, 23, 255);

        [Tooltip("A fallen enemy's or companion's empty track.")]
        [SerializeField]
        private Color hpDeadTrack = new Color32(140, 134, 123, 255);

        /// <summary>
        /// Scanned in list order by SlotFor, so the first entry whose GhostColor matches wins and a
        /// later duplicate is never reached. RingColor uses the match's SlotRing for slots and
        /// GhostRing for ghosts. Without a match a slot falls back to partyTeam and a ghost to
        /// ghostTint.
        /// </summary>
        [Header("Player ring colours, keyed by published ghost colour")]
        [SerializeField]
        private List<VoteCombatSlotColor> slotColors = new();

        #endregion

        /// <summary>
        /// FaceIcon hands these out with no fallbacks except the skull, so an unassigned icon
        /// reaches the card face as null.
        /// </summary>
        [Header("Card-face icons (VoteCardFaceIcon; existing project art: stat, status, item icons)")]
        [SerializeField]
        private Sprite iconSword;

        [SerializeField]
        private Sprite iconDice;

        [SerializeField]
        private Sprite iconStrength;

        [SerializeField]
        private Sprite iconWisdom;

        [SerializeField]
        private Sprite iconSpeed;

        [SerializeField]
        private Sprite iconCharm;

        [SerializeField]
        private Sprite iconHeart;

        [SerializeField]
        private Sprite iconCoin;

        [SerializeField]
        private Sprite iconChest;

        [SerializeField]
        private Sprite iconSkull;

        [SerializeField]
        private Sprite iconStun;

        [SerializeField]
        private Sprite iconPoison;

        [SerializeField]
        private Sprite iconWeak;

        [SerializeField]
        private Sprite iconStrong;

        [SerializeField]
        private Sprite iconShield;

        [SerializeField]
        private Sprite iconRun;

        [SerializeField]
        private Sprite iconSparkle;

        [Tooltip("The coin stack drawn over the chest where a card lands on the loot pile (reference: the gold-filled chest).")]
        [SerializeField]
        private Sprite lootCoins;

        public Sprite CardFramePlayers => cardFramePlayers;

        public Sprite CardFrameEnemies => cardFrameEnemies;

        public Sprite CardName => cardName;

        public Sprite VotesArea => votesArea;

        public Sprite CharacterPortrait => characterPortrait;

        public Sprite ArrowRed => arrowRed;

        public Sprite ArrowYellow => arrowYellow;

        public Sprite ArrowPurple => arrowPurple;

        public Sprite ArrowInk => arrowInk;

        public Sprite DamageSquare => damageSquare;

        public Sprite BannerLight => bannerLight;

        public Sprite BannerDark => bannerDark;

        public Sprite SoftShadow => softShadow;

        public Sprite CardShadow => cardShadow;

        public Sprite CardRim => cardRim;

        public Sprite OfferTag => offerTag;

        public Sprite VoteBanner => voteBanner;

        /// <summary>
        /// True only when socket, fill, face and band each hold at least one entry. A null entry
        /// still counts toward the length, so a slot left empty passes this test, and Pick can
        /// later return null for it.
        /// </summary>
        public bool HasInkRings =>
            Count(ringSocket) > 0 && Count(ringFill) > 0 && Count(ringFace) > 0 && Count(ringBand) > 0;

        /// <summary>The rings' variant count: the smallest of the socket, fill, face and band families; the cards cycle their Seq.</summary>
        public int InkRingVariants => HasInkRings
            ? Mathf.Min(Count(ringSocket), Mathf.Min(Count(ringFill), Mathf.Min(Count(ringFace), Count(ringBand))))
            : 0;

        /// <summary>
        /// Each family wraps the variant by its own length. With 4 sockets, 4 fills, 2 faces and 3
        /// bands, InkRingVariants is 2, yet RingSocket(3) still returns socket 3; a shorter
        /// optional family such as stitches can pair a different drawing with the same index.
        /// </summary>
        public Sprite RingSocket(int variant) => Pick(ringSocket, variant);

        public Sprite RingFill(int variant) => Pick(ringFill, variant);

        public Sprite RingHollow(int variant) => Pick(ringHollow, variant);

        public Sprite RingFace(int variant) => Pick(ringFace, variant);

        public Sprite RingBand(int variant) => Pick(ringBand, variant);

        public Sprite RingStitch(int variant) => Pick(ringStitch, variant);

        public Sprite InkCross => inkCross;

        public Sprite HeartWellPale => heartWellPale;

        public Sprite CardShadowWide => cardShadowWide;

        /// <summary>The wide shadow sprite's padding in design px (its canvas is the quad card's plus PAD_WIDE art px).</summary>
        public float CardShadowWidePad => 200f * cardArtScale;

        /// <summary>
        /// A two-step chain: the paper skull, then SkullSticker, which itself falls back to
        /// iconSkull.
        /// </summary>
        public Sprite SkullOnPaper => skullOnPaper != null ? skullOnPaper : SkullSticker;

        /// <summary>
        /// A null array counts as zero, which HasInkRings reads as a missing family.
        /// </summary>
        private static int Count(Sprite[] sprites) => sprites?.Length ?? 0;

        private static Sprite Pick(Sprite[] sprites, int variant)
        {
            if (sprites == null || sprites.Length == 0)
            {
                return null;
            }

            // C# % keeps the dividend's sign, so the second add-and-modulo folds negatives into
            // range. For length 3, variant -1 gives (-1 % 3) = -1, then +3 = 2, then 2 % 3 = 2;
            // variant 7 gives 1. Any int variant is accepted.
            int index = ((variant % sprites.Length) + sprites.Length) % sprites.Length;
            return sprites[index];
        }

        /// <summary>The card-keyline companion of a charcoal-card arrow (its thin edge outside the ink), or null for a non-arrow or without the art.</summary>
        public Sprite OnDark(Sprite arrow)
        {
            // This check must stay first: without it, a null argument would equal any unassigned
            // arrow field below and return that arrow's on-dark sprite.
            if (arrow == null)
            {
                return null;
            }

            // Matching is by object identity against the kit's own fields. A sprite from
            // elsewhere, even with the same art, returns null, as does an on-dark arrow passed in
            // a second time.
            if (arrow == arrowRed || arrow == arrowRedBold)
            {
                return arrowRedOnDark;
            }

            if (arrow == arrowYellow || arrow == arrowYellowBold)
            {
                return arrowYellowOnDark;
            }

            if (arrow == arrowPurple || arrow == arrowPurpleBold)
            {
                return arrowPurpleOnDark;
            }

            if (arrow == arrowGreenBold)
            {
                return arrowGreenOnDark;
            }

            if (arrow == arrowInk || arrow == arrowInkBold)
            {
                return arrowInkOnDark;
            }

            return null;
        }

        public Sprite PlaqueShadow => plaqueShadow;

        public Sprite LootPile => lootPile;

        public Sprite AlbaBox => albaBox;

        public Sprite SparkleA => sparkleA;

        public Sprite SparkleB => sparkleB;

        /// <summary>The heavier hand line for a card arrow (art pass 5), or the slice itself
        /// when the bold sprite is not loaded.</summary>
        public Sprite Bold(Sprite slice)
        {
            // Needed before the comparisons, since a null slice would otherwise equal an
            // unassigned thin arrow and return its bold twin.
            if (slice == null)
            {
                return null;
            }

            // An unmatched slice returns unchanged: green, an already bold arrow, an on-dark arrow
            // or any non-arrow. A matched arrow whose bold field is unassigned also stays thin,
            // through the fallback below.
            Sprite upgrade =
                slice == arrowRed ? arrowRedBold :
                slice == arrowYellow ? arrowYellowBold :
                slice == arrowPurple ? arrowPurpleBold :
                slice == arrowInk ? arrowInkBold : null;
            return upgrade != null ? upgrade : slice;
        }

        /// <summary>The bold heal arrow in the heal's own green, or the bold purple arrow without the art.</summary>
        public Sprite ArrowGreen => arrowGreenBold != null ? arrowGreenBold : Bold(arrowPurple);

        public Sprite OrderRibbon => orderRibbon;

        public Sprite SkullSticker => skullSticker != null ? skullSticker : iconSkull;

        /// <summary>
        /// Tells callers whether SkullSticker is the real sticker or the iconSkull fallback, which
        /// the property alone cannot reveal.
        /// </summary>
        public bool HasSkullSticker => skullSticker != null;

        /// <summary>The square's stamp plank for an overlay state (red BLOCKED, violet FIZZLED, umber otherwise).</summary>
        public Sprite StampPlank(VoteCardOverlayState overlay) => overlay switch
        {
            VoteCardOverlayState.Blocked => stampPlankRed,
            VoteCardOverlayState.Fizzled => stampPlankViolet,
            _ => stampPlankUmber
        };

        /// <summary>The card-finish sprites' padding in design px (make_card_fx.py PAD).</summary>
        public float CardFinishPad => cardFinishPad * cardArtScale;

        /// <summary>Design pixels per art pixel, shared with the card 9-slice sprites' padding.</summary>
        public float CardArtScale => cardArtScale;

        public Sprite LootCoins => lootCoins;

        /// <summary>A card sticker's die-cut band colour: enemy red, fallen grey, party cream.</summary>
        public Color StickerOutline(VoteCardStickerOutline outline) => outline switch
        {
            VoteCardStickerOutline.Enemy => stickerEnemy,
            VoteCardStickerOutline.Fallen => stickerFallen,
            _ => stickerParty
        };

        public Color DamageInk => damageLight;

        public Color HealInk => healLight;

        public Color StatusInk => statusLight;

        /// <summary>
        /// The gold label colour, not the light theme's gold ink that InkPalette emits.
        /// </summary>
        public Color GoldInk => goldLabel;

        /// <summary>The sprite uv-to-square multiplier that lands a card slice's grain and design together.</summary>
        public float SliceMultiplier => cardArtScale > 0f ? 1f / cardArtScale : 1f;

        /// <summary>
        /// Skull prefers the sticker exactly as SkullSticker does. Any enum value not listed,
        /// Sparkle included, falls to iconSparkle.
        /// </summary>
        public Sprite FaceIcon(Data.VoteCardFaceIcon icon) =>
            icon switch
            {
                Data.VoteCardFaceIcon.Sword => iconSword,
                Data.VoteCardFaceIcon.Dice => iconDice,
                Data.VoteCardFaceIcon.Strength => iconStrength,
                Data.VoteCardFaceIcon.Wisdom => iconWisdom,
                Data.VoteCardFaceIcon.Speed => iconSpeed,
                Data.VoteCardFaceIcon.Charm => iconCharm,
                Data.VoteCardFaceIcon.Heart => iconHeart,
                Data.VoteCardFaceIcon.Coin => iconCoin,
                Data.VoteCardFaceIcon.Chest => iconChest,
                Data.VoteCardFaceIcon.Skull => skullSticker != null ? skullSticker : iconSkull,
                Data.VoteCardFaceIcon.Stun => iconStun,
                Data.VoteCardFaceIcon.Poison => iconPoison,
                Data.VoteCardFaceIcon.Weak => iconWeak,
                Data.VoteCardFaceIcon.Strong => iconStrong,
                Data.VoteCardFaceIcon.Shield => iconShield,
                Data.VoteCardFaceIcon.Run => iconRun,
                _ => iconSparkle
            };

        public Shader GhostPortraitShader => ghostPortraitShader;

        public Material GhostPortraitMaterial
        {
            get
            {
                // Built only when the shader is assigned. Without it the getter returns null and
                // tries again on the next read. HideAndDontSave keeps the instance out of the
                // hierarchy and out of saved data, so it lives until something destroys it, as
                // OnDisable does.
                if (ghostPortraitMaterial == null && ghostPortraitShader != null)
                {
                    // An instance of the shader, released again in OnDisable.
                    ghostPortraitMaterial = new Material(ghostPortraitShader)
                    {
                        name = "VoteCombatGhostPortrait (runtime)",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    // The desaturation is set once, at creation. Changing the shader or the value
                    // later does not reach an already cached material.
                    ghostPortraitMaterial.SetFloat(DesaturationId, 0.4f);
                }

                return ghostPortraitMaterial;
            }
        }

        /// <summary>The dimmed state's portrait print: the ghost shader at <see cref="PaperGreyDesaturation"/>,
        /// so the portrait keeps its own colours under a grey wash rather than a flat ink tint.</summary>
        public Material PaperGreyMaterial
        {
            get
            {
                // Same lazy pattern as the ghost material, but a separate instance, so its
                // desaturation never changes the ghost portraits and the reverse.
                if (paperGreyMaterial == null && ghostPortraitShader != null)
                {
                    paperGreyMaterial = new Material(ghostPortraitShader)
                    {
                        name = "VoteCombatPaperGrey (runtime)",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    paperGreyMaterial.SetFloat(DesaturationId, PaperGreyDesaturation);
                }

                return paperGreyMaterial;
            }
        }

        /// <summary>The stand-in print's wash: the ghost shader desaturating at
        /// <see cref="StandInWashDesaturation"/>, lightened by <see cref="StandInWashLighten"/> and keeping its ink lines.
        /// Null without the shader.</summary>
        public Material StandInWashMaterial
        {
            get
            {
                // A third separate instance of the same shader, so the lighten and ink-keep
                // settings stay off the ghost and paper-grey prints.
                if (standInWashMaterial == null && ghostPortraitShader != null)
                {
                    standInWashMaterial = new Material(ghostPortraitShader)
                    {
                        name = "VoteCombatStandInWash (runtime)",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    // Three floats, all set through the cached property IDs: desaturation 0.5,
                    // lighten 0.2 and ink keep 1. The ghost and paper-grey materials set only
                    // desaturation and leave the other two at the shader's own values.
                    standInWashMaterial.SetFloat(DesaturationId, StandInWashDesaturation);
                    standInWashMaterial.SetFloat(LightenId, StandInWashLighten);
                    standInWashMaterial.SetFloat(InkKeepId, 1f);
                }

                return standInWashMaterial;
            }
        }

        public Color InkLight => inkLight;

        public Color InkDark => inkDark;

        public Color EnemyTeam => enemyTeam;

        public Color ExecutingGold => executingGold;

        public Color StampViolet => stampViolet;

        /// <summary>A stamp plank's ink: the parchment stamps in their own inks, the charcoal card's in their light companions.</summary>
        public Color StampInk(VoteCardOverlayState overlay, bool darkCard) => overlay switch
        {
            VoteCardOverlayState.Blocked => darkCard ? stampRedOnDark : stampRed,
            VoteCardOverlayState.Fizzled => darkCard ? stampVioletOnDark : stampViolet,
            _ => darkCard ? stampGreyOnDark : stampGrey
        };

        public Color CircleFill => circleFill;

        public Color CircleInk => circleInk;

        public Color GhostTint => ghostTint;

        public Color BadgeFill => badgeFill;

        public Color BadgeInk => badgeInk;

        public Color StrokeInk => strokeInk;

        /// <summary>
        /// Exposes the serialized list itself through a read-only interface, so edits to the
        /// asset's list show through it.
        /// </summary>
        public IReadOnlyList<VoteCombatSlotColor> SlotColors => slotColors;

        public VoteCombatBoardArt BoardArt => boardArt;

        [Header("The board's chrome (plaques, ribbon, medallions, sparkle, silhouettes, shadows)")]
        [SerializeField]
        private VoteCombatBoardArt boardArt;

        /// <summary>
        /// Any stat not listed maps to the strength colour rather than throwing.
        /// </summary>
        public Color StatColor(CharacterStat stat) =>
            stat switch
            {
                CharacterStat.Health => statHealth,
                CharacterStat.Strength => statStrength,
                CharacterStat.Speed => statSpeed,
                CharacterStat.Wisdom => statWisdom,
                CharacterStat.Charisma => statCharisma,
                _ => statStrength
            };

        #region HP and rings

        /// <summary>An HP bar's colour at a fraction: healthy green, wounded amber, critical red (VoteCombatHpRing's bands).</summary>
        public Color HpRingColor(float fraction) => HpBandColor(fraction, hpCritical, hpWounded, hpHealthy);

        /// <summary>
        /// Static twins of the serialized HP colours with the same values. They let
        /// DefaultHpRingColor answer without a kit instance.
        /// </summary>
        public static readonly Color DefaultHpHealthy = new Color32(113, 180, 70, 255); // #71B446

        public static readonly Color DefaultHpWounded = new Color32(224, 165, 66, 255); // #E0A542

        public static readonly Color DefaultHpCritical = new Color32(200, 65, 58, 255); // #C8413A

        /// <summary>The band colour from the code defaults rather than the kit's serialized values.</summary>
        public static Color DefaultHpRingColor(float fraction) =>
            HpBandColor(fraction, DefaultHpCritical, DefaultHpWounded, DefaultHpHealthy);

        /// <summary>
        /// The thresholds live in VoteCombatHpRing.BandOf, so these colours always change at the
        /// same fractions as that class's bands. Any band that is neither Critical nor Wounded gets
        /// the healthy colour.
        /// </summary>
        private static Color HpBandColor(float fraction, Color critical, Color wounded, Color healthy) =>
            VoteCombatHpRing.BandOf(fraction) switch
            {
                VoteCombatHpBand.Critical => critical,
                VoteCombatHpBand.Wounded => wounded,
                _ => healthy
            };

        /// <summary>The ring's dark track.</summary>
        public Color HpRingTrack => hpTrack;

        /// <summary>The ring's paper band (the note chip's cream).</summary>
        public Color HpRingBand => VoteCardPictogramView.NoteChipPaper;

        /// <summary>A fallen body's empty track colour.</summary>
        public Color HpRingDeadTrack => hpDeadTrack;

        /// <summary>A ring's band colour: enemies red, party cream, slots and ghosts their player colour (ghosts fall back to the ghost tint).</summary>
        public Color RingColor(VoteCircleRingKind kind, string colorKey) => kind switch
        {
            VoteCircleRingKind.Enemy => enemyTeam,
            VoteCircleRingKind.Party => partyTeam,
            VoteCircleRingKind.Slot or VoteCircleRingKind.Ghost =>
                SlotFor(colorKey) is { } slot
                    ? kind == VoteCircleRingKind.Ghost ? slot.GhostRing : slot.SlotRing
                    : kind == VoteCircleRingKind.Ghost ? ghostTint : partyTeam,
            _ => circleInk
        };

        /// <summary>The player slot colour for a ghost colour ("Red" -> ghostColor red), or null.</summary>
        public VoteCombatSlotColor SlotFor(string ghostColor)
        {
            // The key is canonicalised first, so the list is compared against the resolver's form.
            // A null canonical result ends the lookup before any entry is scanned.
            string canonical = global::Syretec.VoteCombat.Host.GhostColorResolver.Canonical(ghostColor);
            if (canonical == null)
            {
                return null;
            }

            foreach (VoteCombatSlotColor configured in slotColors)
            {
                // Ordinal case-insensitive, so a configured "red" matches a canonical "Red". Null
                // list entries are skipped.
                if (configured != null &&
                    string.Equals(configured.GhostColor, canonical, StringComparison.OrdinalIgnoreCase))
                {
                    return configured;
                }
            }

            return null;
        }

        #endregion

        /// <summary>The card-face palette form of the two themes (hex strings for the card renderer).</summary>
        public VoteCombatInkPalette InkPalette() =>
            new(
                new VoteCardInk(Hex(inkLight), Hex(inkLightMuted), Hex(damageLight), Hex(healLight), Hex(goldLight), Hex(statusLight)),
                new VoteCardInk(Hex(inkDark), Hex(inkDarkMuted), Hex(damageDark), Hex(healDark), Hex(goldDark), Hex(statusDark)),
                Hex(statHealth),
                Hex(statStrength),
                Hex(statSpeed),
                Hex(statWisdom),
                Hex(statCharisma));

        /// <summary>Square prints read on both card papers.</summary>
        public static readonly Color StrengthCardInk = new Color32(62, 95, 138, 255); // #3E5F8A, blue-grey steel

        public static readonly Color CharismaCardInk = new Color32(123, 63, 176, 255); // #7B3FB0, purple-rose

        /// <summary>
        /// Starts from InkPalette and changes three things. The light theme's damage entry takes
        /// its main ink, so damage prints on parchment cards use the plain ink. Strength and
        /// charisma take the static card inks. The dark theme and the other stats pass through
        /// unchanged.
        /// </summary>
        public VoteCombatInkPalette CardInkPalette()
        {
            // The palette is rebuilt on every call; nothing here is cached.
            VoteCombatInkPalette board = InkPalette();
            VoteCardInk light = board.Light;
            VoteCardInk on = new VoteCardInk(
                light.InkHex,
                light.MutedHex,
                light.InkHex,
                light.HealHex,
                light.GoldHex,
                light.StatusHex);
            return new VoteCombatInkPalette(
                on,
                board.Dark,
                board.HealthHex,
                Hex(StrengthCardInk),
                board.SpeedHex,
                board.WisdomHex,
                Hex(CharismaCardInk));
        }

        /// <summary>
        /// ToHtmlStringRGB drops alpha and gives six uppercase hex digits, so Color32(62, 95, 138,
        /// 255) becomes "#3E5F8A".
        /// </summary>
        public static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

        /// <summary>
        /// Resolved once and shared by all three lazy materials. The names must match the shader's
        /// property names for the floats to reach it.
        /// </summary>
        private static readonly int DesaturationId = Shader.PropertyToID("_Desaturation");
        private static readonly int LightenId = Shader.PropertyToID("_Lighten");
        private static readonly int InkKeepId = Shader.PropertyToID("_InkKeep");

        /// <summary>
        /// Destroy is the deferred form for play mode. In the editor outside play, DestroyImmediate
        /// is used instead, since Destroy is not allowed there.
        /// </summary>
        private void OnDisable()
        {
            // Nothing to release when the ghost material was never read, or the shader was missing
            // when it was.
            if (ghostPortraitMaterial == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(ghostPortraitMaterial);
            }
            else
            {
                DestroyImmediate(ghostPortraitMaterial);
            }

            // Clearing the field lets the getter build a fresh material on its next read after
            // re-enabling.
            ghostPortraitMaterial = null;
        }
    }
}
