/*
 * Builds and runs a health heart on a world-space canvas parented to a character, drawn as stacked
 * images: shadow, well, vertical fill, frame, optional tail, HP and /Max digits, sweat drop,
 * status discs, a white flash and two crack halves. Attach builds it once per character, registers
 * it with VoteCombatHeartLayout and routes the visual's hurt and heal floats to ShowDamage and
 * ShowHeal. Each LateUpdate reads the overhead panel's HealthBarUI, then sets visibility, fill,
 * digits, death state, statuses, sweat and jolt, and finally places and scales the heart through
 * Follow. Each animation is a float channel that DOTween runs from 0 to 1 and that holds -1 while
 * idle; the pose methods read these channels every frame. The layout feeds in offsets and scales
 * through ApplyLayout and the settable scale properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using Syretec.Dungeon;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// A party member's health heart: the well filled to their <see cref="HealthBarUI"/> fraction, outlined by
    /// its frame, crossed by the digits <c>HP</c> and <c>/Max</c>. One object, parented to the character to
    /// follow them, facing the camera.
    /// </summary>
    public sealed class VoteCombatHeart : MonoBehaviour
    {
        /// <summary>
        /// Set as the id of every tween that StartBeat creates.
        /// </summary>
        public const string TweenId = "VoteCombatHeart";
#region Layout
        /// <summary>
        /// The heart's world size at scale 1; the root's scale of 0.0068440004 (Width /
        /// CanvasWidth) maps the 100-unit canvas onto Width.
        /// </summary>
        public const float Width = 0.6844f;
        public const float Height = 0.5461f;

        /// <summary>How much of the source art the drawn heart is.</summary>
        public const float DrawnWidthShare = 0.8887f;
        /// <summary>
        /// Width times DrawnWidthShare gives 0.6082263 and Height times DrawnHeightShare gives
        /// 0.46642402; Follow, DrawnTop and DrawnWorldHeight use these products as literals.
        /// </summary>
        public const float DrawnHeightShare = 0.8541f;

        /// <summary>Where the heart sits on its character, as a fraction of the body's height (feet 0, head 1).</summary>
        public const float CenterHeight = 0.88f;

        /// <summary>The same for a wide character.</summary>
        public const float WideCenterHeight = 0.9f;

        /// <summary>The gap kept between the drawn heart and its character's shoulder line.</summary>
        public const float ShoulderGap = 0.05f;

        /// <summary>The lowest the drawn heart may hang above its character's feet.</summary>
        public const float FootClear = 0.04f;

        /// <summary>How far the heart sits out to its character's side.</summary>
        const float NormalReach = 0.773f;

        /// <summary>The same reach for a wide character.</summary>
        const float WideReach = 1.323f;

        /// <summary>
        /// Added to OuterReach in Attach to form the stored outerReach.
        /// </summary>
        public const float DrawnReachSlack = 0.06f;

        /// <summary>The heart well's floor and top, as fractions of the heart's height.</summary>
        public const float WellBottom = 0.18025751f;
        /// <summary>
        /// FillByArea's first and last entries match these two values to four places, so an area of
        /// 0 shows the bare well and an area of 1 fills it to the top.
        /// </summary>
        public const float WellTop = 0.8412017f;

        /// <summary>The smallest share of the well shown while any health is left.</summary>
        public const float MinVisibleArea = 0.14f;

        /// <summary>At or below this fraction of health the heart beats.</summary>
        public const float PulseShare = 0.3f;
        /// <summary>
        /// The peak scale of the low-health beat.
        /// </summary>
        const float PulseScale = 1.08f;

        /// <summary>Beats per second.</summary>
        const float PulseHz = 1.2f;

        /// <summary>The heart is grown until its drawn width is at least this share of the screen's height,
        /// capped at <see cref="MaxFloorScale"/>.</summary>
        public const float FloorScreenShare = 0.11f;
        /// <summary>
        /// Follow computes the drawn width passed to FloorScaleFor as Width times DrawnWidthShare.
        /// </summary>
        public const float MaxFloorScale = 1.7f;
        /// <summary>
        /// CanvasHeight / CanvasWidth equals Height / Width (0.7979), so the canvas keeps the art's
        /// aspect ratio.
        /// </summary>
        const float CanvasWidth = 100f;
        const float CanvasHeight = 79.79252f;
#endregion
#region Looks
        /// <summary>
        /// Digit positions and sizes below are in canvas units, centred on the heart.
        /// </summary>
        const float HpWidth = 46f;
        public const float HpTextSize = 43f;
        static readonly Vector2 HpCenter = new Vector2(-15.5f, 10.5f);
        static readonly Vector2 HpCenterOneDigit = new Vector2(-12, 10.5f);
        const float MaxWidth = 38f;
        public const float MaxTextSize = 25f;
        /// <summary>
        /// Rich-text prefix that shrinks and lifts the slash and adds space after it; it only works
        /// because Attach turns rich text on for the max label.
        /// </summary>
        const string MaxSlash = "<size=74%><voffset=0.1em>/</voffset></size><space=0.16em>";
        static readonly Vector2 MaxCenter = new Vector2(15.6f, -5.6f);
        const float DigitSpacing = -7f;
        const float HpStroke = 0.52f;
        const float MaxStroke = 0.8f;
        /// <summary>
        /// The soft offset goes under the digits (scaled by 0.6 for /Max); the hard offset goes
        /// under the heart shadow and the tail shadow.
        /// </summary>
        static readonly Vector2 ShadowOffset = new Vector2(1.6f, -2.4f);
        static readonly Vector2 HardShadowOffset = new Vector2(1.9f, -3.2f);

        /// <summary>
        /// Tail layers reach this far past the canvas on every side, so the tail canvas is
        /// CanvasHeight + 2 * TailMargin = 134.58704 units tall.
        /// </summary>
        const float TailMargin = 27.39726f;
        /// <summary>
        /// Angles in degrees, counter-clockwise from the heart's right (the Atan2 convention); none
        /// lies between 30 and 150, so no tail points upward.
        /// </summary>
        static readonly int[] TailAngles = { 150, 180, 210, 270, 330, 0, 30 };
        /// <summary>
        /// int.MinValue means no tail sprite is loaded; PoseTail compares against it so sprites are
        /// only swapped when the angle changes.
        /// </summary>
        int tailAngle = int.MinValue;

        static readonly Vector2 SweatSpot = new Vector2(43f, 28f);
        static readonly Vector2 SweatSize = new Vector2(24f, 30.5f);
        /// <summary>
        /// The digit face colour used while the heart is dimmed as a bystander.
        /// </summary>
        static readonly Color DimCream = new Color(0.86f, 0.83936f, 0.79292f, 1f);

        /// <summary>The fill amount for equal steps of the shown area, from the empty well to the full one.</summary>
        static readonly float[] FillByArea =
        {
            0.1803f, 0.3277f, 0.3785f, 0.4164f, 0.4483f, 0.4765f, 0.5023f, 0.5264f, 0.5492f, 0.5712f, 0.5926f,
            0.6135f, 0.6341f, 0.6546f, 0.6751f, 0.6962f, 0.7178f, 0.7404f, 0.765f, 0.7933f, 0.8412f,
        };

        /// <summary>The share of the well shown for a health fraction: nothing at zero, at least
        /// <see cref="MinVisibleArea"/> otherwise.</summary>
        public static float AreaFor(float fraction) => fraction <= 0f ? 0f : Mathf.Max(MinVisibleArea, Mathf.Clamp01(fraction));

        /// <summary>
        /// Maps the area through FillByArea's 20 equal steps with linear interpolation; fraction
        /// 0.5 gives a = 10 and 0.5926, fraction 1 gives a = 20, i clamped to 19, and 0.8412, and
        /// fraction 0.05 is raised to area 0.14, giving a = 2.8 and about 0.4188.
        /// </summary>
        public static float FillAmountFor(float fraction)
        {
            float a = AreaFor(fraction) * (FillByArea.Length - 1);
            // Clamping i to Length - 2 keeps i + 1 in range when the area is exactly 1.
            int i = Mathf.Clamp(Mathf.FloorToInt(a), 0, FillByArea.Length - 2);
            return Mathf.Lerp(FillByArea[i], FillByArea[i + 1], a - i);
        }

        /// <summary>
        /// Negative hp shows as 0, formatted invariantly so no locale grouping or sign style slips
        /// in.
        /// </summary>
        public static string HpFor(int hp) => Math.Max(0, hp).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The maximum is shown as at least 1.
        /// </summary>
        public static string MaxFor(int maxHp) => "/" + Math.Max(1, maxHp).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The plain form of what the two labels show, without the rich-text slash.
        /// </summary>
        public static string DigitsFor(int hp, int maxHp) => HpFor(hp) + MaxFor(maxHp);

        /// <summary>
        /// Returns the factor that grows the drawn width to floorShare of the viewport height at
        /// this depth, clamped to 1..MaxFloorScale; for example width 0.608 at depth 5 with a 60°
        /// field of view fills 0.105 of the height, so the scale is about 1.04, while at depth 10
        /// the raw 2.09 is clamped to 1.7.
        /// </summary>
        public static float FloorScaleFor(float drawnWorldWidth, float depth, float verticalFovDegrees, float floorShare = FloorScreenShare)
        {
            // A depth at or behind the near plane, or a zero width, would divide by zero or flip
            // the sign, so the heart keeps scale 1.
            if (depth <= 0.01f || drawnWorldWidth <= 0f) return 1f;
            float worldPerViewport = drawnWorldWidth / (2f * depth * Mathf.Tan(
                0.5f * verticalFovDegrees * Mathf.Deg2Rad));
            return Mathf.Clamp(floorShare / Mathf.Max(0.0001f, worldPerViewport), 1f, MaxFloorScale);
        }
#endregion
#region Attach
        /// <summary>One heart per character, or null when there is no character.</summary>
        public static VoteCombatHeart Attach(GridCharacterVisual visual, CombatSide side, bool wide,
            VoteCombatUiKit kit, Func<Camera> camera)
        {
            // Returns the registered heart if there is one, so repeated calls never stack two
            // hearts on one character.
            if (visual == null) return null;
            VoteCombatHeart existing = Of(visual);
            if (existing != null) return existing;
            // With no provider the heart follows Camera.main, looked up each time the provider is
            // called.
            Func<Camera> cameraProvider = camera ?? (() => Camera.main);
            RectTransform root = VoteCombatHudFx.Canvas(RootName, visual.transform, 10, cameraProvider, false);
            GameObject child = root.gameObject;
            root.sizeDelta = new Vector2(CanvasWidth, CanvasHeight);
            // One canvas unit becomes 0.006844 world units, so the 100-unit canvas spans Width.
            root.localScale = Vector3.one * 0.0068440004f;
            VoteCombatHeart heart = child.AddComponent<VoteCombatHeart>();
            heart.visual = visual;
            heart.panel = visual.OverheadPanel;
            heart.cameraProvider = cameraProvider;
            heart.group = child.GetComponent<CanvasGroup>();
            // Kept invisible until the first LateUpdate has read the health bar.
            heart.group.alpha = 0f;
            heart.side = VoteCombatArenaLayout.SideSign(side);
            heart.wide = wide;
            // The heart's centre sits this far out to the character's side, on the side given by
            // the sign that SideSign returns.
            heart.outerReach = OuterReach(wide) + DrawnReachSlack;
            heart.centerHeight = wide ? WideCenterHeight : CenterHeight;
            heart.contentRect = VoteCombatUiFactory.Rect("Content", root);
            VoteCombatUiFactory.Stretch(heart.contentRect);
            heart.content = heart.contentRect.gameObject.AddComponent<CanvasGroup>();
            heart.content.interactable = false;
            heart.content.blocksRaycasts = false;
            heart.tailShadow = TailLayer("TailShadow", heart.contentRect);
            heart.tailShadow.rectTransform.anchoredPosition = HardShadowOffset;
            // The shadow layer stays behind every other layer because it is created early; child
            // order sets the draw order.
            Layer("Shadow", heart.contentRect, kit != null ? kit.HeartShadow : null).rectTransform.anchoredPosition = HardShadowOffset;
            heart.well = Layer("Well", heart.contentRect, kit != null ? kit.HeartWell : null);
            heart.fill = Layer("Fill", heart.contentRect, kit != null ? kit.HeartFill : null);
            heart.fill.type = Image.Type.Filled;
            heart.fill.fillMethod = Image.FillMethod.Vertical;
            heart.fill.fillOrigin = 0;
            // Starts full until LateUpdate reads the real health.
            heart.fill.fillAmount = FillAmountFor(1f);
            heart.frame = Layer("Frame", heart.contentRect, kit != null ? kit.HeartFrame : null);
            heart.tailWell = TailLayer("TailWell", heart.contentRect);
            heart.tailRed = TailLayer("TailRed", heart.contentRect);
            heart.tailRed.type = Image.Type.Filled;
            heart.tailRed.fillMethod = Image.FillMethod.Vertical;
            heart.tailRed.fillOrigin = 0;
            // Tails stay hidden until PoseTail decides to show them.
            foreach (Image tail in new[] { heart.tailShadow, heart.tailWell, heart.tailRed })
                tail.gameObject.SetActive(false);
            TMP_FontAsset font = VoteCombatHudStyle.NumeralFont(kit);
            heart.hpLabel = DigitsLabel("Hp", heart.contentRect, font, HpTextSize, HpCenter, HpWidth, HpStroke, ShadowOffset);
            heart.maxLabel = DigitsLabel("Max", heart.contentRect, font, MaxTextSize, MaxCenter, MaxWidth, MaxStroke,
                ShadowOffset * 0.6f);
            // Needed for the MaxSlash markup.
            heart.maxLabel.SetRichText(true);
            heart.kit = kit;
            heart.sweat = VoteCombatUiFactory.Image("Sweat", heart.contentRect,
                kit != null ? kit.HeartSweat : null, 0f, true);
            VoteCombatUiFactory.Place(heart.sweat.rectTransform, SweatSpot, SweatSize);
            heart.sweat.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -18f);
            // Shown only while the heart beats, by PoseSweat.
            heart.sweat.gameObject.SetActive(false);
            heart.statusRow = VoteCombatUiFactory.Rect("Statuses", heart.contentRect);
            heart.statusRow.anchoredPosition = Vector2.zero;
            heart.flash = Layer("Flash", heart.contentRect, kit != null ? kit.HeartFlash : null);
            heart.flash.color = new Color(1f, 1f, 1f, 0f);
            // Enabled only during a jolt, by PoseJolt.
            heart.flash.enabled = false;
            // Parented to the root rather than the content, so the crack halves stay visible when
            // UpdateDeath sets the content alpha to 0.
            heart.crackLeft = Layer("CrackLeft", root, kit != null ? kit.HeartCrackLeft : null);
            heart.crackRight = Layer("CrackRight", root, kit != null ? kit.HeartCrackRight : null);
            heart.crackLeft.gameObject.SetActive(false);
            heart.crackRight.gameObject.SetActive(false);
            GridCameraFacer facer = child.AddComponent<GridCameraFacer>();
            facer.Initialize(heart.cameraProvider);
            WorldUIAlwaysOnTop.Apply(child);
            VoteCombatHudStyle.OnHudLayer(child);
            // The visual's hurt and heal floats go to this heart; OnDestroy clears them only if
            // they still point here.
            visual.HurtFloatOverride = heart.ShowDamage;
            visual.HealFloatOverride = heart.ShowHeal;
            heart.tint = VoteCombatBodyTintGuard.On(visual);
            // Registration lets Of find this heart and lets the layout place it.
            VoteCombatHeartLayout.Register(heart);
            // Places the heart straight away, so it starts at its character rather than at the
            // canvas origin.
            heart.Follow();
            return heart;
        }
#endregion
#region Numbers and rings
        /// <summary>A hit: the shake, the white flash over the heart art, and the damage number.
        /// Fatal when the loss is at least what was shown.</summary>
        public void ShowDamage(int amount)
        {
            // Zero or negative damage shows nothing and does not jolt.
            if (amount <= 0) return;
            Jolt(1f);
            // shownHp is the value shown up to the last LateUpdate, so a hit of 12 against a shown
            // 12 is fatal; before the first LateUpdate shownHp is int.MinValue and Fatal stays
            // false.
            Fatal = shownHp > 0 && amount >= shownHp;
            VoteCombatHudPop.Spawn(StageFloatStyle.Damage, "-" + amount.ToString(CultureInfo.InvariantCulture), PopAnchor(), 1f, cameraProvider,
                null, null, this, null);
        }

        /// <summary>A heal: a softer jolt and the healed amount.</summary>
        public void ShowHeal(int amount)
        {
            // Zero or negative heals are ignored.
            if (amount <= 0) return;
            tint?.Hold();
            // Half the strength of a hit, so the shake and flash are smaller.
            Jolt(0.5f);
            VoteCombatHudPop.Spawn(StageFloatStyle.Heal, "+" + amount.ToString(CultureInfo.InvariantCulture), PopAnchor(), 1f, cameraProvider,
                null, null, this, null);
        }

        /// <summary>Where the numbers rise from: just above the drawn heart's top.</summary>
        public Vector3 PopAnchor() => DrawnTop + new Vector3(0f, 0.02f, -0.05f);
#endregion
#region Animation and input
        /// <summary>
        /// Clears everything that links this heart to its layout, its tweens and its character.
        /// </summary>
        void OnDestroy()
        {
            VoteCombatHeartLayout.Unregister(this);
            // complete: false stops the tweens where they are, without jumping their channels to
            // 1.
            DOTween.Kill(this, complete: false);
            if (visual == null) return;
            // delegates compare equal by target and method, so only this heart's own handlers are cleared
            if (visual.HurtFloatOverride == new Action<int>(ShowDamage))
                visual.HurtFloatOverride = null;
            if (visual.HealFloatOverride == new Action<int>(ShowHeal))
                visual.HealFloatOverride = null;
        }

        /// <summary>Refills the well from empty, pops the heart and throws sparkles around the character.</summary>
        public void PlayRevive()
        {
            // Setting reviveT to 0 before the tween makes LateUpdate refill the well from near
            // empty.
            tint?.Hold();
            reviveT = 0f;
            reviveTween = StartBeat(reviveTween, ReviveFillSeconds, value => reviveT = value, () => reviveT);
            StartPop();
            Vector3 feet = visual.transform.position;
            float bodyHeight = wide ? 1.25f : 1.3f;
            // 0° points to the right for a positive side and 180° to the left otherwise, so the
            // two sparkle directions sit at ±55° around the outward direction.
            float outward = side > 0f ? 0f : 180f;
            VoteCombatHudFx.SparkleArc(feet + Vector3.up * (bodyHeight * 0.52f),
                new Vector2(wide ? 1.2f : 0.82f, bodyHeight * 0.78f), cameraProvider,
                new[] { outward + 55f, outward - 55f }, new[] { 1f, 0.85f }, 5, 0.8f);
        }

        /// <summary>The shake and flash of a change, at the given strength (0-1).</summary>
        public void Jolt(float strength)
        {
            // Restarts the jolt from 0 even if one is running; the new strength replaces the old.
            joltStrength = Mathf.Clamp01(strength);
            joltT = 0f;
            joltTween = StartBeat(joltTween, JoltSeconds, value => joltT = value, () => joltT);
        }
#endregion
#region World pose
        /// <summary>
        /// The pop channel runs 0 to 1 over PopSeconds; Pop reads it to scale the heart.
        /// </summary>
        void StartPop()
        {
            popT = 0f;
            popTween = StartBeat(popTween, PopSeconds, value => popT = value, () => popT);
        }

        /// <summary>Kill whatever this channel was running and tween it from its current value to 1.</summary>
        Tween StartBeat(Tween previous, float seconds, Action<float> set, Func<float> get)
        {
            // Killing the previous tween first stops two tweens from writing to the same channel.
            previous?.Kill();
            // The tween reads and writes the channel through get and set, so it runs from whatever
            // value the caller just stored (every caller stores 0) up to 1; SetLink ties it to
            // this GameObject's lifetime.
            return DOTween.To(() => get(), value => set(value), 1f, seconds).SetEase(Ease.Linear).SetId(TweenId).SetTarget(this)
                .SetLink(gameObject);
        }

        /// <summary>A digits label on the stroked-label recipe, without extra padding.</summary>
        static VoteCombatHudStyle.Label DigitsLabel(string name, RectTransform parent, TMP_FontAsset font, float size,
            Vector2 center, float width, float stroke, Vector2 shadowOffset)
        {
            // The label box is 20 units wider than the fit width and 1.4 times the text size tall.
            var label = VoteCombatHudStyle.StrokedLabel(name, parent, font, size, VoteCombatHudStyle.Cream, stroke, shadowOffset);
            label.SetExtraPadding(false);
            label.SetSpacing(DigitSpacing);
            label.SetFitWidth(width);
            VoteCombatUiFactory.Place(label.Root, center, new Vector2(width + 20f, size * 1.4f));
            return label;
        }

        /// <summary>
        /// A layer fills its parent exactly and preserves the sprite's aspect; with no sprite it is
        /// disabled, so a kit missing an image leaves that layer out of the drawing.
        /// </summary>
        static Image Layer(string name, RectTransform parent, Sprite sprite)
        {
            var layer = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)layer.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var image = layer.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = sprite != null;
            return image;
        }

        /// <summary>A tail layer: stretched past the heart by <see cref="TailMargin"/> on every side, without
        /// preserving aspect.</summary>
        static Image TailLayer(string name, RectTransform parent)
        {
            // Aspect is not preserved, so the stretched tail lines up with the heart on every
            // side.
            var image = Layer(name, parent, null);
            image.preserveAspect = false;
            image.rectTransform.offsetMin = new Vector2(-TailMargin, -TailMargin);
            image.rectTransform.offsetMax = new Vector2(TailMargin, TailMargin);
            return image;
        }

        /// <summary>
        /// Runs after character movement, so it reads the latest health and follows the current
        /// position.
        /// </summary>
        void LateUpdate()
        {
            if (visual == null)
            {
                // A heart whose character is gone removes itself, and OnDestroy then unregisters
                // it.
                Destroy(gameObject);
                return;
            }
            HealthBarUI health = panel != null ? panel.HealthBar : null;
            // No health bar means alpha 0, which keeps the heart hidden.
            float alpha = health != null ? health.ShownAlpha * panel.StackAlpha : 0f;
            dimmed = false;
            // A bystander whose bar has faded still shows at full stack alpha, but dimmed, while
            // it is well inside the frame.
            if (Bystander && panel != null && alpha < panel.StackAlpha && InsideFrame())
            {
                alpha = panel.StackAlpha;
                dimmed = true;
            }
            ApplyDim(dimmed);
            // A dimmed heart that overlaps any docked cover is hidden completely.
            HiddenUnderDock = dimmed && TouchesDockedCover();
            if (HiddenUnderDock) alpha = 0f;
            group.alpha = alpha;
            bool showing = alpha > 0f;
            // popT < 0 only before the first pop ever runs, so only the first appearance pops;
            // later reappearances find popT at 1.
            if (showing && !wasShowing && popT < 0f) StartPop();
            wasShowing = showing;
            // Skips the frame while the bar has no valid numbers, keeping the last fill and
            // digits.
            if (health != null && health.ShownMaxHp > 0 && health.ShownHpExact >= 0f)
            {
                int maxHp = Math.Max(1, health.ShownMaxHp);
                float exact = Mathf.Clamp(health.ShownHpExact, 0f, maxHp);
                Fraction = exact / maxHp;
                // Digits and death use the rounded hp, while Fraction keeps the exact, animated
                // value.
                int rounded = Mathf.RoundToInt(exact);
                // Called before shownHp is updated below, so UpdateDeath sees the hp shown on the
                // previous frame.
                UpdateDeath(rounded, showing);
                float fillFraction = Fraction;
                if (reviveT >= 0f && reviveT < 1f)
                {
                    float eased = reviveT;
                    // An ease-out from 0.001 to the current fraction; at reviveT 0.5 it is 75% of
                    // the way there, and 0.001 already counts as alive, so the well starts at
                    // MinVisibleArea.
                    fillFraction = Mathf.Lerp(0.001f, Fraction, 1f - (1f - eased) * (1f - eased));
                }
                fill.fillAmount = FillAmountFor(fillFraction);
                // the same fill level over the taller tail layer
                if (tailRed != null) tailRed.fillAmount = (fill.fillAmount * CanvasHeight + TailMargin) / 134.58704f;
                // Text is rebuilt only when the rounded hp or the maximum changes; the
                // int.MinValue starting values force the first update.
                if (rounded != shownHp || maxHp != shownMax)
                {
                    shownHp = rounded;
                    shownMax = maxHp;
                    hpLabel.SetText(HpFor(rounded));
                    maxLabel.SetText(MaxSlash + Math.Max(1, maxHp).ToString(CultureInfo.InvariantCulture));
                    digits = DigitsFor(rounded, maxHp);
                    // A single digit takes its own centre because the hp label is centred in its
                    // box.
                    hpLabel.Root.anchoredPosition = rounded < 10 ? HpCenterOneDigit : HpCenter;
                }
            }
            UpdateStatuses();
            PoseSweat();
            PoseJolt();
            // Placement comes last, so it uses this frame's dim, death and pulse state.
            Follow();
        }

        void ApplyDim(bool dim)
        {
            // Only a change of dim state swaps the art; without a kit nothing changes.
            if (dim == shownDim || kit == null) return;
            shownDim = dim;
            SwapSprite(well, dim ? kit.HeartWellDim : kit.HeartWell, kit.HeartWell);
            SwapSprite(fill, dim ? kit.HeartFillDim : kit.HeartFill, kit.HeartFill);
            SwapSprite(frame, dim ? kit.HeartFrameDim : kit.HeartFrame, kit.HeartFrame);
            foreach (VoteCombatHudStyle.Label label in new[] { hpLabel, maxLabel })
            {
                // The stroke goes back to Ink in both states; only the face colour changes.
                label.Stroke.color = VoteCombatHudStyle.Ink;
                label.SetFaceColor(dim ? DimCream : VoteCombatHudStyle.Cream);
            }
            Color tailColor = dim ? new Color(0.86f, 0.86f, 0.86f, 1f) : Color.white;
            foreach (Image tail in new[] { tailWell, tailRed })
                if (tail != null) tail.color = tailColor;
        }

        /// <summary>
        /// A missing dim sprite falls back to the normal one.
        /// </summary>
        static void SwapSprite(Image image, Sprite sprite, Sprite fallback)
        {
            if (image == null) return;
            image.sprite = sprite != null ? sprite : fallback;
        }

        /// <summary>
        /// Compares the heart's drawn rect in viewport space with each cover rect; no covers or no
        /// camera means no overlap.
        /// </summary>
        bool TouchesDockedCover()
        {
            IReadOnlyList<Rect> covers = DockedCovers?.Invoke();
            Camera camera = cameraProvider?.Invoke();
            if (covers == null || covers.Count == 0 || camera == null) return false;
            if (!VoteCombatBarCover.TryDrawnViewportRect(Root, camera, out Rect drawn)) return false;
            foreach (Rect cover in covers)
                if (cover.Overlaps(drawn)) return true;
            return false;
        }

        /// <summary>
        /// Without a camera the heart counts as inside.
        /// </summary>
        bool InsideFrame()
        {
            Camera camera = cameraProvider?.Invoke();
            if (camera == null) return true;
            Vector3 viewport = camera.WorldToViewportPoint(transform.position);
            // Half the drawn height, turned into a viewport share at the heart's position.
            float halfHeight = 0.5f * DrawnWorldSize.y / VoteCombatHudStyle.WorldPerViewport(camera, transform.position);
            // Requires the heart to be in front of the camera, with its drawn top and bottom
            // between 0.1 and 0.95 of the viewport height and its centre between 0.02 and 0.98 of
            // the width.
            return viewport.z > 0f && viewport.y - halfHeight > 0.1f && viewport.y + halfHeight < 0.95f
                && viewport.x > 0.02f && viewport.x < 0.98f;
        }

        /// <summary>
        /// The character's status icons, shown on the heart instead of the overhead row: up to
        /// <see cref="MaxStatusDiscs"/> slots, the last one counting any that did not fit.
        /// </summary>
        void UpdateStatuses()
        {
            // The icons are read from the panel's row, and that row is made invisible.
            RectTransform row = panel != null ? panel.StatusIconRow : null;
            statusScratch.Clear();
            if (row != null)
            {
                if (statusRowGroup == null && !row.TryGetComponent(out statusRowGroup)) statusRowGroup = row.gameObject.AddComponent<CanvasGroup>();
                statusRowGroup.alpha = 0f; // the strip's icons move to the heart
                row.GetComponentsInChildren(false, statusScratch);
            }
            int count = 0;
            // Only icons with a sprite count, both here and in the loop below.
            foreach (CombatantStatusAilmentUI icon in statusScratch)
                if (icon != null && icon.IconSprite != null) count++;
            StatusCount = count;
            int shown = Mathf.Min(count, MaxStatusDiscs);
            while (statusSlots.Count < shown) statusSlots.Add(BuildStatusSlot(statusSlots.Count));
            int slot = 0;
            foreach (CombatantStatusAilmentUI icon in statusScratch)
            {
                if (icon == null || icon.IconSprite == null) continue;
                if (slot >= shown) break;
                StatusSlot target = statusSlots[slot];
                target.Root.gameObject.SetActive(true);
                if (target.ShownFor != icon.IconSprite) DressStatus(target, icon.IconSprite);
                // The last slot shows the overflow instead of a duration; with 5 statuses and 3
                // slots it reads "+3", itself plus the two not shown.
                string countLabel = slot == shown - 1 && count > shown ? "+" + (count - shown + 1) : icon.DurationLabel;
                bool hasCount = !string.IsNullOrEmpty(countLabel);
                // The pip only shows when there is text and the kit has pip art.
                target.Pip.gameObject.SetActive(hasCount && target.Pip.sprite != null);
                target.Count.Root.gameObject.SetActive(hasCount);
                target.Count.SetText(countLabel);
                slot++;
            }
            for (int i = shown; i < statusSlots.Count; i++) statusSlots[i].Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs only when the slot's sprite changes, as tracked by ShownFor.
        /// </summary>
        void DressStatus(StatusSlot slot, Sprite icon)
        {
            slot.ShownFor = icon;
            // Looks for dedicated disc art by the icon sprite's name.
            Sprite statusDisc = kit != null ? kit.HudStatusDisc(icon.name) : null;
            if (statusDisc != null)
            {
                // the status has its own disc art, which carries the icon
                slot.Disc.sprite = statusDisc;
                slot.Disc.rectTransform.anchoredPosition = Vector2.zero;
                slot.Disc.rectTransform.sizeDelta = slot.Root.sizeDelta;
                slot.Icon.enabled = false;
            }
            else
            {
                slot.Disc.sprite = kit != null ? kit.HudDisc : null;
                // The generic disc is drawn 12% larger than the slot and shifted 6% right, behind
                // the separate icon.
                slot.Disc.rectTransform.anchoredPosition = new Vector2(slot.Root.sizeDelta.x * 0.06f, 0f);
                slot.Disc.rectTransform.sizeDelta = slot.Root.sizeDelta * 1.12f;
                slot.Icon.sprite = icon;
                slot.Icon.enabled = true;
            }
            // A slot with no disc art draws nothing behind the icon.
            slot.Disc.enabled = slot.Disc.sprite != null;
        }

        /// <summary>
        /// Slot sizes and spots are clamped to their last entry, so any index past the table reuses
        /// the final size and spot.
        /// </summary>
        StatusSlot BuildStatusSlot(int index)
        {
            float size = StatusSizes[Mathf.Min(index, StatusSizes.Length - 1)];
            var slot = new StatusSlot { Root = VoteCombatUiFactory.Rect("Status", statusRow) };
            slot.Root.sizeDelta = new Vector2(size, size);
            slot.Root.anchoredPosition = StatusSpots[Mathf.Min(index, StatusSpots.Length - 1)];
            // Moving each new slot to the front of the child list draws it behind the earlier
            // ones, so the first, largest disc stays on top.
            slot.Root.SetAsFirstSibling();
            slot.Disc = VoteCombatUiFactory.Image("Disc", slot.Root, null, 0f, true);
            VoteCombatUiFactory.Place(slot.Disc.rectTransform, Vector2.zero, new Vector2(size, size));
            slot.Icon = VoteCombatUiFactory.Image("Icon", slot.Root, null, 0f, true);
            VoteCombatUiFactory.Place(slot.Icon.rectTransform, Vector2.zero, new Vector2(size, size) * 0.72f);
            float pipSize = size * 0.44f;
            Vector2 pipSpot = new Vector2(size * 0.36f, -size * 0.34f);
            slot.Pip = VoteCombatUiFactory.Image("Pip", slot.Root, kit != null ? kit.HudPip : null, 0f, true);
            VoteCombatUiFactory.Place(slot.Pip.rectTransform, pipSpot, new Vector2(pipSize, pipSize));
            // The count is ink text sized and fitted to the pip, with its stroke and shadow
            // switched off below.
            slot.Count = VoteCombatHudStyle.StrokedLabel("Count", slot.Root, VoteCombatHudStyle.NumeralFont(kit), pipSize * 0.62f,
                VoteCombatHudStyle.Ink, 0f, new Vector2(0.5f, -0.7f));
            slot.Count.SetExtraPadding(false);
            slot.Count.Stroke.gameObject.SetActive(false);
            slot.Count.Shadow.gameObject.SetActive(false);
            slot.Count.SetSpacing(-4f);
            slot.Count.SetFitWidth(pipSize * 0.8f);
            VoteCombatUiFactory.Place(slot.Count.Root, pipSpot + new Vector2(0f, 0.4f), new Vector2(pipSize, pipSize));
            WorldUIAlwaysOnTop.Apply(slot.Root.gameObject);
            VoteCombatHudStyle.OnHudLayer(slot.Root.gameObject);
            return slot;
        }

        /// <summary>
        /// ShownFor records the sprite the slot was dressed for, so DressStatus is skipped when
        /// nothing changed.
        /// </summary>
        sealed class StatusSlot
        {
            public RectTransform Root;
            public Image Disc; // the disc behind the icon
            public Image Icon;
            public Image Pip;
            public VoteCombatHudStyle.Label Count;
            public Sprite ShownFor;
        }

        readonly List<StatusSlot> statusSlots = new List<StatusSlot>();
        readonly List<CombatantStatusAilmentUI> statusScratch = new List<CombatantStatusAilmentUI>();
        static readonly Vector2[] StatusSpots =
        {
            new Vector2(-37f, -33f),
            new Vector2(-4f, -46f),
            new Vector2(26f, -40f),
        };
        /// <summary>
        /// The first slot is the large one and the rest are smaller; these share an index with
        /// StatusSpots.
        /// </summary>
        static readonly float[] StatusSizes = { 55f, 40f, 40f };
        // How far the /Max label moves per unit of extra scale, so it grows up and to the right.
        static readonly Vector2 MaxOverhang = new Vector2(14f, -10f);

        /// <summary>How long the death crack runs.</summary>
        const float CrackSeconds = 0.6f;
        const float CrackSplitShare = 0.2f;
        /// <summary>
        /// The degrees each half tilts outward at the full split; the fall adds 4 more.
        /// </summary>
        const float CrackTiltDegrees = 16f;
        /// <summary>How long a hit's jolt runs.</summary>
        const float JoltSeconds = 0.3f;
        /// <summary>How long the white flash of a hit lasts.</summary>
        const float FlashSeconds = 0.1f;
        /// <summary>
        /// The shake's peak offset in canvas units.
        /// </summary>
        const float ShakeUnits = 3.6f;

        /// <summary>The scale of a bystander's dimmed heart.</summary>
        public const float BystanderScale = 0.9f;
        const float PopSeconds = 0.35f;
        /// <summary>How long a revive takes to refill the well.</summary>
        const float ReviveFillSeconds = 0.6f;

        const string RootName = nameof(VoteCombatHeart);
        GridCharacterVisual visual;
        VoteCombatBodyTintGuard tint;
        GridCharacterOverheadPanel panel;
        Func<Camera> cameraProvider;
        CanvasGroup group, content;
        RectTransform contentRect;
        Image fill, well, frame, flash, crackLeft, crackRight;
        Image tailShadow, tailWell, tailRed;
        Image sweat;
        VoteCombatHudStyle.Label hpLabel, maxLabel;
        /// <summary>
        /// Every tween of this heart shares one id and the heart as target, so <see cref="OnDestroy"/> kills them all.
        /// </summary>
        Tween crackTween, popTween, reviveTween, joltTween;
        /// <summary>
        /// Kept equal to DigitsFor for the shown values.
        /// </summary>
        string digits = string.Empty;
        /// <summary>
        /// The sign that SideSign returns, multiplied into every sideways offset.
        /// </summary>
        float side;
        float outerReach;
        float centerHeight;
        bool wide;
        bool wasShowing, dead;
        /// <summary>
        /// int.MinValue guarantees the first valid reading counts as a change.
        /// </summary>
        int shownHp = int.MinValue, shownMax = int.MinValue;
        /// <summary>
        /// Starts false, matching the normal sprites set in Attach.
        /// </summary>
        bool shownDim;
        /// <summary>
        /// -1 means the channel is idle; values from 0 to below 1 mean it is running.
        /// </summary>
        float crackT = -1f, popT = -1f, reviveT = -1f;
        float joltT = -1f, joltStrength = 1f;
        VoteCombatUiKit kit;
        RectTransform statusRow;
        CanvasGroup statusRowGroup;

        /// <summary>
        /// How many status discs the heart shows at once.
        /// </summary>
        public const int MaxStatusDiscs = 3;

        /// <summary>
        /// Set fresh each LateUpdate; it shrinks the heart in Follow.
        /// </summary>
        bool dimmed;

        /// <summary>The smallest on-screen cap height, in pixels, the /Max digits are grown to.</summary>
        public const float MaxCapFloorPixels = 15f;

        /// <summary>
        /// All statuses with a sprite, including those folded into the overflow slot.
        /// </summary>
        public int StatusCount { get; private set; }

        public RectTransform Root => transform as RectTransform;

        /// <summary>
        /// The health fraction (0-1) as of the last LateUpdate.
        /// </summary>
        public float Fraction { get; private set; }

        /// <summary>The digits shown: hp followed by the slash and the maximum.</summary>
        public string Digits => digits;
        public float Alpha => group != null ? group.alpha : 0f;

        public bool Bystander { get; set; }
        /// <summary>
        /// Viewport rects a dimmed heart hides under.
        /// </summary>
        public Func<IReadOnlyList<Rect>> DockedCovers { get; set; }
        /// <summary>
        /// Updated each LateUpdate.
        /// </summary>
        public bool HiddenUnderDock { get; private set; }

        /// <summary>The heart's centre height above its character's feet, as last placed.</summary>
        public float AnchorHeight { get; private set; }

        /// <summary>
        /// True while a jolt tween is between 0 and 1.
        /// </summary>
        public bool IsJolting => joltT >= 0f && joltT < 1f;

        /// <summary>True once the character has been struck for at least their shown hp; cleared on revive.</summary>
        public bool Fatal { get; private set; }

        public bool IsCracking => crackT >= 0f && crackT < 1f;

        public GridCharacterVisual Owner => visual;
        public Camera FacingCamera => cameraProvider?.Invoke();
        public float Side => side;
        public bool Wide => wide;

        /// <summary>Extra offset along the camera's right and up axes, set by the layout.</summary>
        public Vector2 LayoutOffset { get; private set; }

        /// <summary>The drawn heart's world size this frame.</summary>
        public Vector2 DrawnWorldSize { get; private set; }
        /// <summary>
        /// The placed centre before LayoutOffset is added.
        /// </summary>
        public Vector3 HomeCentre { get; private set; }

        /// <summary>
        /// Reads the actual tail state as last set by PoseTail.
        /// </summary>
        public bool TailShowing => tailWell != null && tailWell.gameObject.activeSelf;
        /// <summary>
        /// Set from outside; PoseTail also needs the heart visible, not dead, and a kit sprite for
        /// the angle.
        /// </summary>
        public bool TailWanted { get; set; }

        /// <summary>
        /// Computed in Follow; the other factors are set by the layout or clamped when used.
        /// </summary>
        public float FloorScale { get; private set; } = 1f;
        public float Emphasis { get; set; } = 1f;
        public float DensityScale { get; set; } = 1f;
        public float DepthScale { get; private set; } = 1f;
        public float BodyScale { get; set; } = 1f;
        public float MaxLabelScale { get; private set; } = 1f;

        /// <summary>The drawn art's top edge in world space.</summary>
        public Vector3 DrawnTop => transform.position + transform.up * (0.23321201f * (transform.localScale.x * CanvasWidth / Width));
        /// <summary>
        /// Since localScale.x is 0.006844 times the total scale, the factor multiplying up is half
        /// the drawn height times that total.
        /// </summary>
        public Vector3 Up => transform.up;
        public Vector3 Right => transform.right;
        /// <summary>
        /// Equals 0.46642402 times the current total scale, pulse and pop included.
        /// </summary>
        public float DrawnWorldHeight => 0.46642402f * transform.localScale.x * CanvasWidth / Width;

        /// <summary>
        /// A linear search over the registered hearts.
        /// </summary>
        public static VoteCombatHeart Of(GridCharacterVisual visual)
        {
            if (visual == null) return null;
            foreach (VoteCombatHeart heart in VoteCombatHeartLayout.Hearts)
                if (heart != null && heart.visual == visual) return heart;
            return null;
        }

        public static float OuterReach(bool wide) => wide ? WideReach : NormalReach;

        /// <summary>
        /// depthScale is clamped to 0.8..1, and the heart is placed again at once if its character
        /// still exists.
        /// </summary>
        public void ApplyLayout(Vector2 offset, float depthScale)
        {
            LayoutOffset = offset;
            DepthScale = Mathf.Clamp(depthScale, 0.8f, 1f);
            if (visual != null) Follow();
        }

        /// <summary>
        /// Shows the tail pointing from the heart toward its character when wanted, picking the nearest
        /// available tail angle.
        /// </summary>
        void PoseTail()
        {
            // Without a kit there are no tail sprites, so the tail is left as it is.
            if (tailWell == null || kit == null) return;
            bool show = TailWanted && group.alpha > 0f && !dead;
            int angle = int.MinValue;
            if (show)
            {
                Camera camera = cameraProvider?.Invoke();
                // The tail aims at a point at three quarters of the shoulder line above the feet.
                Vector3 cloud = visual.transform.position + Vector3.up * (0.75f * VoteCombatHeartLayout.ShoulderLine(visual, wide));
                Vector2 toCloud;
                if (camera != null)
                {
                    Vector3 from = camera.WorldToViewportPoint(transform.position);
                    Vector3 to = camera.WorldToViewportPoint(cloud);
                    // The x difference is multiplied by the aspect so that both axes measure the
                    // same on-screen distance.
                    toCloud = new Vector2((to.x - from.x) * camera.aspect, to.y - from.y);
                }
                else
                {
                    Vector3 local = transform.InverseTransformPoint(cloud);
                    toCloud = new Vector2(local.x, local.y);
                }
                angle = NearestTailAngle(Mathf.Atan2(toCloud.y, toCloud.x) * Mathf.Rad2Deg);
                // An angle the kit has no well sprite for hides the tail.
                show = angle != int.MinValue && kit.HeartTail("Well", angle) != null;
            }
            foreach (Image tail in new[] { tailShadow, tailWell, tailRed })
                if (tail.gameObject.activeSelf != show) tail.gameObject.SetActive(show);
            // Resets the sentinel so that the next show reloads the sprites.
            if (!show) { tailAngle = int.MinValue; return; }
            if (angle == tailAngle) return;
            tailAngle = angle;
            tailShadow.sprite = kit.HeartTail("Shadow", angle);
            tailWell.sprite = kit.HeartTail("Well", angle);
            tailRed.sprite = kit.HeartTail("Red", angle);
            tailShadow.enabled = tailShadow.sprite != null;
            tailWell.enabled = tailWell.sprite != null;
            tailRed.enabled = tailRed.sprite != null;
        }

        /// <summary>The nearest tail angle; anything pointing roughly downward resolves to the down tail.</summary>
        public static int NearestTailAngle(float degrees)
        {
            // Repeat folds any input into 0..360; 225..315 always resolves to 270.
            float a = Mathf.Repeat(degrees, 360f);
            if (a >= 225f && a < 315f) return 270;
            int best = TailAngles[0];
            float bestGap = float.MaxValue;
            // Strict < keeps the earlier angle on a tie: 165° is 15 from both 150 and 180 and
            // resolves to 150, while 200° is nearest 210.
            foreach (int gate in TailAngles)
            {
                float gap = Mathf.Abs(Mathf.DeltaAngle(a, gate));
                if (gap < bestGap) { bestGap = gap; best = gate; }
            }
            return best;
        }

        /// <summary>
        /// The low-health beat: while alive and at or under <see cref="PulseShare"/>, the heart swells by up to
        /// <see cref="PulseScale"/> at <see cref="PulseHz"/>.
        /// </summary>
        float Pulse()
        {
            // No beat while dead, at zero, or above 30% health.
            if (dead || Fraction <= 0f || Fraction > PulseShare) return 1f;
            float phase = 2f * Mathf.PI * PulseHz * Time.time;
            float swell = Mathf.Max(0f, Mathf.Sin(phase));
            // Only the positive half of the sine counts, and cubing it sharpens the beat; at the
            // sine's peak the scale is 1.08, and for half of each 1/1.2 s period it stays at 1.
            return 1f + (PulseScale - 1f) * swell * swell * swell;
        }

        /// <summary>The pop: 0.5 up to 1.25 over the first 45%, then back down to 1.</summary>
        float Pop()
        {
            // Outside a running pop the factor is 1.
            if (popT < 0f || popT >= 1f) return 1f;
            float eased = popT;
            if (eased < 0.45f)
                return Mathf.Lerp(0.5f, 1.25f, Mathf.SmoothStep(0f, 1f, eased / 0.45f));
            return Mathf.Lerp(1.25f, 1f, Mathf.SmoothStep(0f, 1f, (eased - 0.45f) / 0.55f));
        }
#endregion
#region Death
        /// <summary>
        /// Drives death from the rounded hp and poses the crack halves.
        /// </summary>
        void UpdateDeath(int rounded, bool showing)
        {
            bool nowDead = rounded <= 0;
            // Reaching 0 sets dead; the crack only plays if hp was above 0 on the last frame and
            // the heart is visible.
            if (nowDead && !dead)
            {
                dead = true;
                // only a death seen happening cracks the heart; one reached while hidden shows none
                if (shownHp > 0 && showing)
                {
                    crackT = 0f;
                    crackTween = StartBeat(crackTween, CrackSeconds, value => crackT = value, () => crackT);
                }
                else crackT = -1f;
            }
            else if (!nowDead && dead)
            {
                // Coming back to life clears Fatal, stops any crack and pops the heart.
                dead = false;
                Fatal = false;
                crackTween?.Kill();
                crackT = -1f;
                StartPop();
            }
            // A dead heart hides everything but the cracks, which live on the root.
            content.alpha = dead ? 0f : 1f;
            bool cracking = dead && IsCracking;
            crackLeft.gameObject.SetActive(cracking);
            crackRight.gameObject.SetActive(cracking);
            if (!cracking) return;
            float t = Mathf.Clamp01(crackT);
            // The split eases in over the first 30%, the drop speeds up quadratically from 30%,
            // and the halves fade over the last 45%.
            float effortDepth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.3f));
            float gravityDepth = Mathf.Clamp01((t - 0.3f) / 0.7f);
            gravityDepth *= gravityDepth;
            float soot = 1f - Mathf.Clamp01((t - 0.55f) / 0.45f);
            PoseHalf(crackLeft, -1f, effortDepth, gravityDepth, soot);
            PoseHalf(crackRight, 1f, effortDepth, gravityDepth, soot);
        }

        /// <summary>
        /// At t = 1 each half is 23 units out and 8 down, tilted 20° outward and fully transparent.
        /// </summary>
        static void PoseHalf(Image half, float direction, float split, float drop, float fade)
        {
            // the halves split apart and tilt outward, then fall and fade
            RectTransform rect = half.rectTransform;
            rect.anchoredPosition = new Vector2(direction * (20f * split + 3f * drop), 2f * split - 10f * drop);
            rect.localRotation = Quaternion.Euler(0f, 0f, -direction * (CrackTiltDegrees * split + 4f * drop));
            half.color = new Color(1f, 1f, 1f, fade);
        }
#endregion
#region Placement and look
        /// <summary>
        /// Computes the centre height, the side offset and the scale from the camera and layout,
        /// then moves and scales the heart and poses the /Max digits and the tail.
        /// </summary>
        void Follow()
        {
            Vector3 charm = visual.transform.position;
            const float SideAlignment = 0.30411315f;
            // The unscaled home spot, used only to measure depth for the floor scale.
            Vector3 start = charm + new Vector3(side * (outerReach - SideAlignment), centerHeight, 0f);
            Camera camera = cameraProvider?.Invoke();
            float settledScale = 1f;
            if (camera != null)
            {
                float depth = Vector3.Dot(start - camera.transform.position, camera.transform.forward);
                // 0.6082263 is the drawn width at scale 1, and DensityScale (clamped to 0.5..1)
                // lowers the screen share the heart must reach.
                settledScale = FloorScaleFor(0.6082263f, depth, camera.fieldOfView,
                    FloorScreenShare * Mathf.Clamp(DensityScale, 0.5f, 1f));
            }
            FloorScale = settledScale;
            // A dead heart is emphasised by at most 1.1.
            float emphasis = dead ? Mathf.Min(Emphasis, 1.1f) : Emphasis;
            // The steady scale leaves out pulse and pop, so height limits and /Max sizing do not
            // breathe with the beat.
            float scale = settledScale * emphasis * DepthScale * Mathf.Clamp(BodyScale, 0.5f, 1f) * (dimmed ? BystanderScale : 1f);
            float total = scale * Pulse() * Pop();
            const float edgeShare = 0.3422f;
            float drawnHeight = 0.46642402f * scale;
            float shoulderLine = VoteCombatHeartLayout.ShoulderLine(visual, wide);
            float ceiling = wide ? WideCenterHeight : CenterHeight;
            // a camera tilted away from upright sees the heart's height foreshortened
            float upright = camera != null ? Mathf.Clamp(Vector3.Dot(Vector3.up, camera.transform.up), 0.4f, 1f) : 1f;
            float halfHeight = 0.5f * drawnHeight / upright;
            // Centres the heart below the shoulder line minus the gap and at most at the ceiling,
            // but never lower than FootClear plus half its height; at scale 1 half the height is
            // 0.2332, so a shoulder line of 1.2 gives 0.88 and a shoulder line of 0.9 gives
            // 0.6168.
            float centreY = Mathf.Max(FootClear + halfHeight, Mathf.Min(ceiling, shoulderLine - ShoulderGap - halfHeight));
            AnchorHeight = centreY;
            // 0.3422 is half of Width; at total 1 this is outerReach minus 0.3041, the same as
            // start, and each extra unit of scale moves the centre 0.3422 inward, toward the
            // character.
            HomeCentre = charm + new Vector3(side * (outerReach - edgeShare * total + (edgeShare - SideAlignment)), centreY, 0f);
            DrawnWorldSize = new Vector2(0.6082263f * total, 0.46642402f * total);
            Vector3 right = camera != null ? camera.transform.right : Vector3.right;
            Vector3 up = camera != null ? camera.transform.up : Vector3.up;
            transform.position = HomeCentre + right * LayoutOffset.x + up * LayoutOffset.y;
            // The pulse and pop are included here, unlike the scale used for the limits above.
            transform.localScale = Vector3.one * (0.0068440004f * total);
            PoseMaxFloor(camera, scale);
            PoseTail();
        }

        /// <summary>Grows the /Max digits until their cap height reaches <see cref="MaxCapFloorPixels"/> on
        /// screen, up to 1.5x.</summary>
        void PoseMaxFloor(Camera camera, float steady)
        {
            // Scales the /Max label so its cap height on screen reaches MaxCapFloorPixels, clamped
            // to 1..1.5.
            if (maxLabel == null) return;
            float extra = 1f;
            if (camera != null)
            {
                float worldPerViewport = VoteCombatHudStyle.WorldPerViewport(camera, transform.position);
                float viewportPerText = 0.0068440004f * steady / Mathf.Max(1e-05f, worldPerViewport) * 1440f;
                var font = maxLabel.Face.font;
                // Without usable font metrics the cap height is taken as 0.6 of the font size.
                float capShare = font != null && font.faceInfo.pointSize > 0f ? font.faceInfo.capLine / font.faceInfo.pointSize : 0.6f;
                float capPixels = maxLabel.Face.fontSize * capShare * viewportPerText;
                // A measured 10 px gives 1.5, 12 px gives 1.25, and 20 px stays at 1.
                if (capPixels > 0.01f) extra = Mathf.Clamp(MaxCapFloorPixels / capPixels, 1f, 1.5f);
            }
            MaxLabelScale = extra;
            maxLabel.Root.localScale = Vector3.one * extra;
            // At 1.5 the label moves by (7, -5), so it grows up and to the right.
            maxLabel.Root.anchoredPosition = MaxCenter + (extra - 1f) * MaxOverhang;
        }
#endregion
#region Screen space
        void PoseSweat()
        {
            // the sweat drop slides and fades while the heart beats at low health
            if (sweat == null || sweat.sprite == null) return;
            // Matches the condition in Pulse, so the sweat shows exactly while the heart beats.
            bool pulsing = !dead && Fraction > 0f && Fraction <= PulseShare;
            if (sweat.gameObject.activeSelf != pulsing) sweat.gameObject.SetActive(pulsing);
            if (!pulsing) return;
            // One slide per beat period, with the same phase reset as the pulse.
            float t = Mathf.Repeat(Time.time * PulseHz, 1f);
            sweat.rectTransform.anchoredPosition = SweatSpot + new Vector2(1.2f * t, -3.5f * t);
            // Fully opaque for the first 80% of each cycle, then fading to 0.
            sweat.color = new Color(1f, 1f, 1f, t < 0.8f ? 1f : 1f - (t - 0.8f) / 0.2f);
        }

        /// <summary>
        /// A finished or never-started jolt leaves no flash and no offset.
        /// </summary>
        void PoseJolt()
        {
            bool active = IsJolting;
            float t = active ? joltT : 1f;
            // the white flash fades out over its first part, the shake over the whole jolt
            float push = active ? 0.9f * joltStrength * Mathf.Clamp01(1f - t * JoltSeconds / FlashSeconds) : 0f;
            if (flash != null)
            {
                flash.enabled = flash.sprite != null && push > 0.001f;
                flash.color = new Color(1f, 1f, 1f, push);
            }
            // Two and a half sine cycles over the jolt, damped linearly to 0 at the end.
            float dx = active ? ShakeUnits * joltStrength * Mathf.Sin(t * Mathf.PI * 5f) * (1f - t) : 0f;
            contentRect.anchoredPosition = new Vector2(dx, 0f);
        }
#endregion
    }
}
