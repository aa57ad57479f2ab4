/*
 * Builds and runs one world-space loot heap for the vote combat stage: an instantiated prefab
 * whose Tier1 to Tier5 children and Tier0 layer show a tier, a camera-facing count plaque with
 * coin and digits, a flat contact shadow, sparkle stars, and short-lived coin flights and death
 * puffs. Build instantiates the prefab, applies the first snapshot without animation and starts
 * the badge build in the background; the operation it returns completes when that build ends. Each
 * later Apply derives tier and value from a LootPileSnapshot, toggles and tweens the layers,
 * refreshes badge and sparkles, then reruns UpdateOffFrame, which shows or hides the parts for
 * camera framing, docked covers and HeldOut. The tier, the last snapshot and the destroyed flag
 * are shared by all of these, and once Destroy sets that flag, Apply, Fly and UpdateOffFrame
 * return early.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
    /// One heap's props and tweens, created per pile with a parent, a ground point and an optional
    /// camera function, then driven through Build, Apply, the coin flights and Destroy.
    /// </summary>
    public sealed class VoteCombatLootPileProp
    {
        public const string PrefabField = "Shared/VoteCombatLootHeap";
        public const string GoldIconItemId = "Gold";
        public const string TierChildPrefix = "Tier";
        public const string BadgeName = "VoteCombatLootCount";
        public const string CoinFlightTweenId = "VoteCombatCoinFlight";
        /// <summary>
        /// World size and screen-floor size of a flying coin; FlyingCoinWorld also serves as the
        /// 0.2 start scale of growing layers and puffs, and DeathPuffFloor as a 0.1 duration,
        /// offset and random range.
        /// </summary>
        const float FlyingCoinWorld = 0.2f, FlyingCoinFloor = 0.03f;
        public const string TopMoundPrefix = "TopMound_";
        public const string EmptyLayerName = "Tier0";
        static readonly Color EmptyDigits = new Color32(0x55, 0x33, 0x2A, 0xFF);
        static readonly Color EmptyCoin = new Color(0.8f, 0.76f, 0.70f, 1f);
        /// <summary>
        /// Tween lengths in seconds; both are also reused as plain factors, such as the 0.3 floor
        /// of TopPosition and the 0.4 coin scatter depth in Fly.
        /// </summary>
        const float GrowSeconds = 0.4f, BounceSeconds = 0.3f;
        public const float EmptyBadgeAlpha = 1f;
        const float DeathPuffWorld = 0.62f, DeathPuffFloor = 0.1f;
        /// <summary>
        /// How far below the art top the badge foot is placed, in world units.
        /// </summary>
        const float StakeSink = 0.09f;
        /// <summary>
        /// A plaque 96 units tall spans 0.46 world units before the tier's badge scale; PlaqueScale
        /// is their ratio.
        /// </summary>
        const float PlaqueWorldHeight = .46f;
        const float PlaqueHeightUnits = 96f;
        const float PlaqueCapUnits = 44f;
        const float StakeShowUnits = 30f, StakeLengthUnits = 64f;
        const float PlaqueCoinUnits = 58f, PlaqueGapUnits = 10f;
        const float FootCoinUnits = 42f;
        Image footCoin;
        const float PlaquePadUnits = 18f;
        const float PlaqueDigitsSize = 80f;
        /// <summary>
        /// Upper bound of the factor TryCountBox uses to grow the plaque toward its screen-size
        /// floor.
        /// </summary>
        public const float PlaqueFloorMaxScale = 3f;
        /// <summary>
        /// Fraction of the art height counted as visible art and the viewport top limit in
        /// UpdateOffFrame; ApplySparkles also uses it as an exponent.
        /// </summary>
        const float TopBand = .85f;
        /// <summary>
        /// Set through Hourglass and handed to the plaque floor as the rect to keep under.
        /// </summary>
        Func<Rect?> hourglass;

        readonly Transform parent;
        readonly Vector3 groundPosition;
        /// <summary>
        /// Invoked each time the stage camera is needed and may be null; the badge then falls back
        /// to Camera.main, and framing and dock checks are skipped.
        /// </summary>
        readonly Func<Camera> camera;
        /// <summary>
        /// Tier1 to Tier5 in order, so index i is shown when i is less than the tier; missing
        /// children stay as null entries and are skipped.
        /// </summary>
        readonly List<Transform> layers = new List<Transform>();
        /// <summary>
        /// The Tier0 child, active only at tier 0.
        /// </summary>
        Transform emptyLayer;
        GameObject prop;
        /// <summary>
        /// Badge root and its bottom-pivoted content, the sparkle canvas and the flat shadow; each
        /// is created later and may stay null.
        /// </summary>
        RectTransform badge, badgeContent, sparkles, contactShadow;
        CanvasGroup badgeGroup;
        Image plaque, plaqueShadow;
        RectTransform coin, digits;
        VoteCombatHudStyle.Label digitsLabel;
        /// <summary>
        /// -1 until the first Apply; Tier clamps it to 0, while Apply reads the raw value so the
        /// first snapshot never plays grow or shrink tweens.
        /// </summary>
        int tier = -1;
        /// <summary>
        /// Last applied snapshot; Apply compares its value with the next one to decide on the punch
        /// and on badge animation.
        /// </summary>
        LootPileSnapshot shown;
        bool destroyed;

        /// <summary>
        /// Text from VoteCombatLootPileTiers.BannerText for the last snapshot; when empty, the
        /// badge shows a dimmed 0.
        /// </summary>
        public string BannerText { get; private set; } = string.Empty;

        /// <summary>
        /// Only stores its inputs; nothing is created until Build.
        /// </summary>
        public VoteCombatLootPileProp(Transform parent, Vector3 groundPosition, Func<Camera> camera = null)
        {
            this.parent = parent;
            this.groundPosition = groundPosition;
            this.camera = camera;
        }

        /// <summary>
        /// Null before Build, without the prefab, and after Destroy.
        /// </summary>
        public Transform Transform => prop != null ? prop.transform : null;
        public RectTransform Badge => badge;
        public Vector3 GroundPosition => groundPosition;
        /// <summary>
        /// Point coins fly to and leave from: 85% of the art top, never lower than 0.3 above the
        /// ground. Example: an art top of 2 gives 1.7 above groundPosition.
        /// </summary>
        public Vector3 TopPosition => groundPosition + Vector3.up * Mathf.Max(BounceSeconds, TopBand * VoteCombatLootPileTiers.ArtTopFor(Tier));
        public int Tier => Math.Max(0, tier);

        /// <summary>
        /// Counts active layers, including any still shrinking before their tween deactivates them.
        /// </summary>
        public int VisibleLayers
        {
            get
            {
                int visible = 0;
                foreach (Transform layer in layers)
                    if (layer != null && layer.gameObject.activeSelf)
                        visible++;
                return visible;
            }
        }

        /// <summary>
        /// At least 1, which keeps the coin spread in Fly from shrinking for small or empty piles.
        /// </summary>
        public float FootprintWidth => Mathf.Max(1f, VoteCombatLootPileTiers.WidthFor(Tier));

        public float BannerTopHeight => VoteCombatLootPileTiers.BannerTopFor(Tier);

        /// <summary>
        /// Empty until the badge is built.
        /// </summary>
        public string BadgeDigits => digitsLabel == null ? string.Empty : digitsLabel.Text;

        /// <summary>
        /// Instantiates the heap prefab under parent at groundPosition, then applies the initial
        /// snapshot with no animation. The returned operation is completed by the background badge
        /// build, whether it succeeds, fails or finds the pile destroyed. Without the prefab, only
        /// the banner text and count badge are kept up to date.
        /// </summary>
        public IStageOperation Build(LootPileSnapshot initial)
        {
            StageOperation operation = new StageOperation();
            GameObject model = GridPrefabService.Instance.GetRoomObjectPrefab(PrefabField, "votecombat_arena");
            if (model != null)
            {
                prop = UnityEngine.Object.Instantiate(model, groundPosition, Quaternion.identity, parent);
                prop.name = "VoteCombatLootHeap";
                // Always adds five entries so layer indices line up with tiers even when a child
                // is missing.
                for (int level = 1; level <= 5; level++)
                    layers.Add(prop.transform.Find(TierChildPrefix + level));
                emptyLayer = prop.transform.Find(EmptyLayerName);
            }
            else
            {
                Debug.LogWarning("[VoteCombatStage] 'Shared/VoteCombatLootHeap' is not loaded; the loot pile shows only its count");
            }
            // Runs before the badge exists; BuildBadgeAsync calls ApplyBadge again once the badge
            // is created.
            Apply(initial, animate: false);
            // Not awaited: Build returns at once and callers wait on the operation instead.
            BuildBadgeAsync(operation);
            return operation;
        }

        /// <summary>
        /// Creates the flat shadow on first use, if the kit's soft-shadow sprite is loaded, then
        /// sizes it for the current tier. The canvas is laid on the ground by a 90 degree X
        /// rotation and scaled 1/100, so 100 size units equal one world unit.
        /// </summary>
        void ApplyContactShadow()
        {
            VoteCombatUiKit kit = VoteCombatUiKitService.Instance.Cached;
            if (contactShadow == null)
            {
                if (kit == null || kit.SoftShadow == null || parent == null) return;
                contactShadow = VoteCombatHudFx.Canvas("VoteCombatHeapShadow", parent, 0, null, false);
                contactShadow.rotation = Quaternion.Euler(90f, 0f, 0f);
                contactShadow.localScale = Vector3.one / 100f;
                Graphic shadow = VoteCombatUiFactory.Image("Shadow", contactShadow, kit.SoftShadow, 0f, false);
                VoteCombatUiFactory.Stretch(shadow.rectTransform);
                shadow.color = new Color(VoteCombatHudStyle.Ink.r, VoteCombatHudStyle.Ink.g, VoteCombatHudStyle.Ink.b, 0.25f);
            }
            var tier = Tier;
            // Example: at tier 0 the width is 1.1 × 0.75 = 0.825 world units, so with the 0.34
            // depth ratio the sizeDelta becomes 82.5 by 28.05.
            float width = 1.1f * (tier > 0 ? VoteCombatLootPileTiers.WidthFor(tier) * 0.82f * VoteCombatLootPileTiers.VisualBoostFor(tier) : 0.75f);
            // Sits 0.012 above the ground and 0.05 beyond the mound's Z offset.
            contactShadow.position = groundPosition + new Vector3(0f, 0.012f, VoteCombatLootPileTiers.MoundZFor(tier) + 0.05f);
            contactShadow.sizeDelta = new Vector2(width, width * 0.34f) * 100f;
        }

        /// <summary>
        /// Turns a snapshot into a tier and a value, then brings layers, top mound, empty layer,
        /// scale, shadow, banner text, badge and visibility in line. With animate, newly wanted
        /// layers grow from 0.2 scale, dropped layers shrink to 0.05 before being deactivated, and
        /// a value change within the same tier punches the prop.
        /// </summary>
        public void Apply(LootPileSnapshot pile, bool animate)
        {
            if (destroyed) return;
            // Read before shown is replaced so the old value can be compared.
            int previousTier = tier, previousValue = VoteCombatLootPileTiers.ValueOf(shown);
            shown = pile;
            int newTier = VoteCombatLootPileTiers.TierFor(pile), newValue = VoteCombatLootPileTiers.ValueOf(pile);
            tier = newTier;
            if (prop != null)
            {
                Transform propTransform = prop.transform;
                // Completes any running punch so the scale set below is not overwritten.
                propTransform.DOKill(true);
                for (int index = 0; index < layers.Count; index++)
                {
                    Transform layer = layers[index];
                    if (layer == null) continue;
                    bool wanted = index < newTier;
                    // Captured before DOKill(true) below, which completes a pending shrink and may
                    // so deactivate the layer through its OnComplete; such a layer still counts as
                    // shown and comes back without a grow tween.
                    bool shown = layer.gameObject.activeSelf;
                    layer.DOKill(true);
                    if (wanted)
                    {
                        layer.gameObject.SetActive(true);
                        layer.localScale = Vector3.one;
                        // Grows only layers that were hidden, only when animating, and never on
                        // the first Apply while previousTier is still -1.
                        if (!shown && animate && previousTier >= 0)
                        {
                            layer.localScale = Vector3.one * FlyingCoinWorld;
                            layer.DOScale(Vector3.one, GrowSeconds).SetEase(Ease.OutBack).SetTarget(layer);
                        }
                    }
                    else if (shown && animate && previousTier > 0)
                    {
                        // Captured for the callback; the layer stays active until the 0.4 s shrink
                        // ends. Shrinking needs a previous tier above 0, otherwise the else branch
                        // hides the layer at once.
                        Transform leaving = layer;
                        leaving.DOScale(Vector3.one * 0.05f, GrowSeconds).SetEase(Ease.InBack).SetTarget(leaving)
                            .OnComplete(() =>
                            {
                                if (leaving != null) leaving.gameObject.SetActive(false);
                            });
                    }
                    else
                    {
                        layer.gameObject.SetActive(false);
                        layer.localScale = Vector3.one;
                    }
                }
                // The growing flag is set only when the tier rose during an animated Apply after
                // the first one.
                ShowTopMound(newTier, animate && previousTier >= 0 && newTier > previousTier);
                if (emptyLayer != null) emptyLayer.gameObject.SetActive(newTier == 0);
                // Reactivated here; UpdateOffFrame at the end of Apply hides it again if it is off
                // frame, under a dock or held out.
                prop.SetActive(true);
                ApplyContactShadow();
                // Tier 0 uses tier 1's scale, and the result never drops below 0.01.
                propTransform.localScale = Vector3.one * Math.Max(0.01f, VoteCombatLootPileTiers.ScaleFor(Math.Max(1, newTier)) * VoteCombatLootPileTiers.VisualBoostFor(newTier));
                // A value change inside the same tier punches the prop: +0.12 when it grew, -0.08
                // when it shrank.
                if (animate && newTier > 0 && newTier == previousTier && newValue != previousValue)
                {
                    float punch = newValue > previousValue ? 0.12f : -0.08f;
                    propTransform.DOPunchScale(Vector3.one * punch, BounceSeconds, vibrato: 4, elasticity: 0.6f).SetTarget(propTransform);
                }
            }
            BannerText = VoteCombatLootPileTiers.BannerText(pile);
            // The badge animates only when the value changed.
            ApplyBadge(animate && newValue != previousValue);
            UpdateOffFrame();
        }

        /// <summary>
        /// Flies count coins from from to TopPosition and shows a death puff at the source. Returns
        /// the flight's root, or null when no flight started, in which case no puff appears either.
        /// </summary>
        public GameObject SendCoins(Vector3 from, int count, float seconds)
        {
            GameObject moving = Fly(from, TopPosition, count, seconds, intoHeap: true, landed: null);
            if (moving != null) DeathPuff(from, seconds);
            return moving;
        }

        /// <summary>
        /// Shows a one-off puff sprite at body: it pops from 0.2 of its size to 115% in 0.12 s,
        /// settles to full size in 0.1 s, holds, fades out over 0.25 s and destroys itself.
        /// Example: seconds = 1 gives a hold of max(0.2, 1 - 0.3) = 0.7, so about 1.17 s in all.
        /// </summary>
        void DeathPuff(Vector3 body, float seconds)
        {
            VoteCombatUiKit kit = VoteCombatUiKitService.Instance.Cached;
            Sprite image = kit != null ? kit.HudDeathPuff : null;
            if (image == null) return;
            Camera stageCamera = camera?.Invoke();
            RectTransform root = VoteCombatHudFx.Canvas("VoteCombatDeathPuff", parent, 4, camera, worldSize: true);
            // Placed 0.28 above body and 0.1 toward negative Z.
            root.position = body + Vector3.up * 0.28f - Vector3.forward * DeathPuffFloor;
            // The image is 100 units tall with its width from the sprite's aspect; the divisor is
            // kept at least 1.
            float imageAspect = image.rect.width / Mathf.Max(1f, image.rect.height);
            VoteCombatUiFactory.Place(VoteCombatUiFactory.Image("Puff", root, image, 0f).rectTransform,
                Vector2.zero, new Vector2(100f * imageAspect, 100f));
            WorldUIAlwaysOnTop.Apply(root.gameObject);
            VoteCombatHudStyle.OnHudLayer(root.gameObject);
            float world = DeathPuffWorld * VoteCombatHudStyle.ScreenFloorScale(stageCamera, root.position, DeathPuffWorld, DeathPuffFloor, 3f);
            // World units per canvas unit, so the 100-unit puff ends up world units tall.
            var grown = Vector3.one * (world / 100f);
            root.localScale = grown * FlyingCoinWorld;
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            // Shares CoinFlightTweenId with the coin flights, and the link kills the sequence if
            // the root is destroyed.
            Sequence burst = DOTween.Sequence().SetId(CoinFlightTweenId).SetTarget(root).SetLink(root.gameObject);
            burst.Append(root.DOScale(grown * 1.15f, 0.12f).SetEase(Ease.OutQuad));
            burst.Append(root.DOScale(grown, DeathPuffFloor).SetEase(Ease.InOutQuad));
            burst.AppendInterval(Mathf.Max(FlyingCoinWorld, seconds - BounceSeconds));
            burst.Append(DOTween.To(() => group.alpha, a => group.alpha = a, 0f, 0.25f));
            burst.OnComplete(() =>
            {
                if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            });
        }

        /// <summary>
        /// Flies count coins from TopPosition to to; landed runs after the last coin lands. When no
        /// flight starts it returns null and landed is never called.
        /// </summary>
        public GameObject TakeCoins(Vector3 to, int count, float seconds, Action landed = null)
        {
            return Fly(TopPosition, to, count, seconds, intoHeap: false, landed: landed);
        }

        /// <summary>
        /// Manages the TopMound_ children of each layer, which show only on the pile's top layer.
        /// Layers above the tier keep their mounds active so they are ready when that layer
        /// returns. When growing, the mound on the layer just below the new top is hidden after the
        /// 0.4 s grow, so it stays until the new layer has grown. Example: tier 2 to 3 keeps
        /// Tier3's mound, hides Tier2's after 0.4 s and Tier1's at once.
        /// </summary>
        void ShowTopMound(int tier, bool growing)
        {
            for (int index = 0; index < layers.Count; index++)
            {
                Transform layer = layers[index];
                if (layer == null) continue;
                bool wanted = index == tier - 1;
                foreach (Transform child in layer)
                {
                    if (!child.name.StartsWith(TopMoundPrefix, StringComparison.Ordinal)) continue;
                    // Cancels any delayed hide still pending from an earlier call, since that call
                    // was targeted at this child.
                    child.DOKill(false);
                    if (wanted || index >= tier)
                        child.gameObject.SetActive(true);
                    else if (growing && child.gameObject.activeSelf && index == tier - 2)
                    {
                        GameObject old = child.gameObject;
                        // Runs on unscaled time (the last argument) and is linked to the object so
                        // it dies with it.
                        DOVirtual.DelayedCall(GrowSeconds, () => { if (old != null) old.SetActive(false); }, true)
                            .SetTarget(child).SetLink(old);
                    }
                    else
                        child.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Spawns count world-space coin canvases under a new root and tweens each along one jump
        /// from from to to. The random generator is seeded from count, so a given count always
        /// produces the same scatter. Start delays spread evenly over the first quarter of seconds
        /// and each flight takes 90-100% of the rest, so every coin lands within seconds. Example:
        /// count 5, seconds 2 gives delays 0, 0.125, 0.25, 0.375, 0.5 and flights of 1.35-1.5 s.
        /// </summary>
        GameObject Fly(Vector3 from, Vector3 to, int count, float seconds, bool intoHeap, Action landed)
        {
            // No flight without a live prop, a positive count and the kit's coin-edge sprite; the
            // caller then gets null.
            if (destroyed || prop == null || count <= 0) return null;
            VoteCombatUiKit kit = VoteCombatUiKitService.Instance.Cached;
            Sprite rim = kit != null ? kit.HudCoinEdge : null;
            if (rim == null) return null;
            GameObject root = new GameObject(intoHeap ? "VoteCombatCoinsInFlight" : "VoteCombatCoinsToGrabber");
            root.transform.SetParent(parent, true);
            // Horizontal spread across the heap; FootprintWidth is at least 1, so this is at least
            // 0.45. Example: width 5 gives 0.45 × 2 = 0.9.
            float spread = 0.45f * Math.Max(1f, FootprintWidth * GrowSeconds);
            Camera stageCamera = camera?.Invoke();
            float world = FlyingCoinWorld * VoteCombatHudStyle.ScreenFloorScale(stageCamera, from, FlyingCoinWorld, FlyingCoinFloor, 3f);
            System.Random random = new System.Random(count * 7919);
            int arrived = 0;
            float holdBeforeHeap = seconds * 0.25f;
            for (int i = 0; i < count; i++)
            {
                RectTransform coin = VoteCombatHudFx.Canvas("Coin" + i, root.transform, 5, camera, worldSize: true);
                coin.localScale = Vector3.one * (world / 100f);
                VoteCombatUiFactory.Place(VoteCombatUiFactory.Image("Face", coin, rim, 0f).rectTransform, Vector2.zero, new Vector2(100f, 100f));
                WorldUIAlwaysOnTop.Apply(coin.gameObject);
                VoteCombatHudStyle.OnHudLayer(coin.gameObject);
                float sway = (float)(random.NextDouble() * 2.0 - 1.0);
                // Scatter lies in x ±0.5, y 0 to 0.35 and z ±0.2; coins headed into the heap use a
                // tighter version of it.
                Vector3 scatter = new Vector3(sway * 0.5f, (float)random.NextDouble() * 0.35f, ((float)random.NextDouble() - 0.5f) * GrowSeconds);
                if (intoHeap) scatter = new Vector3(scatter.x * 0.35f, scatter.y * 0.25f, scatter.z * 0.5f);
                float spinStart = (float)random.NextDouble() * Mathf.PI;
                // Spreads coins across the heap: at the drop point when going in, at the start
                // point when coming out.
                Vector3 arc = new Vector3(sway * spread, 0f, (float)(random.NextDouble() * 0.5 - 0.35));
                coin.position = intoHeap ? from + scatter : from + arc;
                // Coins taken out land beside to on the side facing the start point, 0.32-0.38
                // away in x, slightly low and 0.12 toward negative Z.
                float direction = Mathf.Sign(from.x - to.x);
                if (direction == 0f) direction = 1f;
                Vector3 drop = intoHeap
                    ? to + arc
                    : to + new Vector3(direction * (0.32f + 0.06f * Mathf.Abs(sway)), -0.05f + DeathPuffFloor * scatter.y, -0.12f);
                float delay = count > 1 ? holdBeforeHeap * i / (count - 1) : 0f;
                float duration = (seconds - holdBeforeHeap) * (0.9f + DeathPuffFloor * (float)random.NextDouble());
                float height = 0.6f + 0.5f * (float)random.NextDouble();
                RectTransform moving = coin;
                Vector3 baseScale = coin.localScale;
                Sequence motion = DOTween.Sequence().SetId(CoinFlightTweenId).SetTarget(moving).SetLink(coin.gameObject);
                // Coins start at zero scale and stay invisible through their delay; grown then
                // ramps to 1 over at most 0.1 s.
                moving.localScale = Vector3.zero;
                float grown = 0f;
                // The spin tween sweeps an angle through three cycles of |cos| and squashes x to
                // 0.6-1.0 of the base scale, multiplied by grown, which reads as a coin turning in
                // flight.
                motion
                    .AppendInterval(delay)
                    .Append(moving.DOJump(drop, height, 1, duration).SetEase(Ease.Linear))
                    .Join(DOTween.To(() => grown, v => grown = v, 1f, Mathf.Min(DeathPuffFloor, duration)).SetEase(Ease.OutBack))
                    .Join(DOTween.To(() => spinStart, v => moving.localScale = new Vector3(
                        baseScale.x * (0.6f + GrowSeconds * Mathf.Abs(Mathf.Cos(v))), baseScale.y, baseScale.z) * grown,
                        spinStart + Mathf.PI * 3f, duration).SetEase(Ease.Linear));
                // Coins going out hide on arrival; coins going in stay visible until the last one
                // lands, when landed runs and the whole root is destroyed. A coin whose sequence
                // is killed early never adds to arrived.
                motion.OnComplete(() =>
                {
                    if (!intoHeap && moving != null) moving.gameObject.SetActive(false);
                    int done = ++arrived;
                    if (done < count) return;
                    landed?.Invoke();
                    if (root != null) UnityEngine.Object.Destroy(root);
                });
            }
            return root;
        }

        /// <summary>
        /// Marks the pile destroyed and removes its prop, badge, shadow and sparkles; tweens are
        /// killed without completing, so pending shrink callbacks do not run.
        /// </summary>
        public void Destroy()
        {
            destroyed = true;
            if (prop != null) prop.transform.DOKill(false);
            foreach (Transform layer in layers)
                if (layer != null) layer.DOKill(false);
            // Clears the shared heap rect only while it still points at this pile's ViewportRect;
            // delegate equality compares target and method, so another pile's registration stays.
            if (VoteCombatHeartLayout.HeapRect == (Func<Camera, Rect?>)ViewportRect)
                VoteCombatHeartLayout.HeapRect = null;
            if (badge != null)
            {
                badge.DOKill(false);
                VoteCombatHeartLayout.UnregisterObstacle(badge);
                SyretecObjectUtil.DestroySafely(badge.gameObject);
            }
            if (sparkles != null) SyretecObjectUtil.DestroySafely(sparkles.gameObject);
            sparkles = null;
            if (contactShadow != null) SyretecObjectUtil.DestroySafely(contactShadow.gameObject);
            contactShadow = null;
            if (prop != null) SyretecObjectUtil.DestroySafely(prop);
            layers.Clear();
            badge = null;
            prop = null;
        }

        Vector3 BadgePosition
        {
            get
            {
                // The badge foot sits 0.09 below the art top of the current tier, or below
                // EmptyArtTop at tier 0, and 0.02 toward negative Z of the mound's offset.
                if (Tier > 0)
                    return groundPosition + new Vector3(0f, VoteCombatLootPileTiers.ArtTopFor(Tier) - StakeSink, VoteCombatLootPileTiers.MoundZFor(Tier) - 0.02f);
                return groundPosition + new Vector3(0f, VoteCombatLootPileTiers.EmptyArtTop - StakeSink, VoteCombatLootPileTiers.MoundZFor(0) - 0.02f);
            }
        }
        /// <summary>
        /// World units per plaque unit: 0.46 / 96 times the tier's badge scale.
        /// </summary>
        float PlaqueScale => PlaqueWorldHeight / PlaqueHeightUnits * VoteCombatLootPileTiers.BadgeScaleFor(Tier);
        /// <summary>
        /// Waits for the UI kit and the gold icon, then builds badge and sparkles and applies the
        /// current banner text without animation. The destroyed check after the awaits stops a
        /// badge from appearing for a pile destroyed meanwhile. Errors are logged, and the
        /// operation is completed on every path.
        /// </summary>
        async Task BuildBadgeAsync(StageOperation op)
        {
            try
            {
                VoteCombatUiKit kit = await VoteCombatUiKitService.Instance.PreloadAsync();
                Sprite gold = await ItemIconAddressableService.Instance.GetOrLoadIconAsync(GoldIconItemId);
                if (destroyed) { op.Complete(); return; }
                badge = CreateBadge(kit, gold);
                sparkles = CreateSparkles(kit);
                // Sparkles live on their own canvas, so they are handed the content's CanvasGroup
                // to follow.
                var sparkleTwin = badgeContent != null ? badgeContent.GetComponent<CanvasGroup>() : null;
                if (sparkles != null && sparkleTwin != null)
                    sparkles.gameObject.AddComponent<VoteCombatAlphaFollow>().Initialize(sparkleTwin);
                ApplyBadge(animate: false);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[VoteCombatStage] loot pile count badge failed: " + error.Message);
            }
            op.Complete();
        }

        /// <summary>
        /// Builds the camera-facing badge under parent: a 384 by 96 root whose bottom-pivoted
        /// content holds the stake, the tilted foot coin, the plaque with its shadow, the coin and
        /// the digits. Sizes are canvas units that ApplyBadge scales by PlaqueScale. It also
        /// registers the badge with VoteCombatHeartLayout and points the shared heap rect at this
        /// pile.
        /// </summary>
        RectTransform CreateBadge(VoteCombatUiKit kit, Sprite gold)
        {
            RectTransform root = VoteCombatHudFx.Canvas(BadgeName, parent, 20,
                camera, worldSize: false);
            GameObject rootObject = root.gameObject;
            root.sizeDelta = new Vector2(384f, PlaqueHeightUnits);
            root.position = BadgePosition;
            badgeGroup = rootObject.GetComponent<CanvasGroup>();

            badgeContent = VoteCombatUiFactory.Rect("Content", root);
            badgeContent.anchorMin = badgeContent.anchorMax = new Vector2(0.5f, 0.5f);
            // Bottom-centre pivot makes the content grow upward from the badge position.
            badgeContent.pivot = new Vector2(0.5f, 0f);
            badgeContent.anchoredPosition = Vector2.zero;
            badgeContent.sizeDelta = new Vector2(228f + 60f, 126f);
            badgeContent.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

            // Plaque height above the content bottom; ApplyBadge uses the same 78 for the coin and
            // digits.
            float plaqueY = 78f;
            Sprite stake = kit != null ? kit.HudStake : null;
            if (stake != null)
            {
                Image post = VoteCombatUiFactory.Image("Stake", badgeContent, stake, 0f);
                float artAspect = stake.rect.width / Mathf.Max(1f, stake.rect.height);
                post.rectTransform.anchorMin = post.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                // The stake is 64 units tall, its width taken from the sprite's aspect.
                post.rectTransform.sizeDelta = new Vector2(StakeLengthUnits * artAspect, StakeLengthUnits);
                post.rectTransform.anchoredPosition = new Vector2(0f, 24f);
            }

            Sprite footCoin = kit != null ? kit.HudCoin : null;
            if (footCoin != null)
            {
                Image foot = VoteCombatUiFactory.Image("FootCoin", badgeContent, footCoin, 0f);
                foot.rectTransform.anchorMin = foot.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                foot.rectTransform.sizeDelta = new Vector2(FootCoinUnits, FootCoinUnits);
                foot.rectTransform.anchoredPosition = new Vector2(3f, 7f);
                foot.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -14f);
                this.footCoin = foot;
            }

            Sprite plaqueArt = kit != null ? kit.HudPlaque : null;
            // The shadow is added before the plaque so it draws beneath it; both are disabled when
            // the kit has no plaque sprite.
            plaqueShadow = VoteCombatUiFactory.Image("PlaqueShadow", badgeContent, plaqueArt, 1f, false);
            plaqueShadow.enabled = plaqueArt != null;
            plaqueShadow.color = new Color(VoteCombatHudStyle.Ink.r, VoteCombatHudStyle.Ink.g, VoteCombatHudStyle.Ink.b, 0.22f);
            plaqueShadow.rectTransform.anchorMin = plaqueShadow.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            plaque = VoteCombatUiFactory.Image("Plaque", badgeContent, plaqueArt, 1f, false);
            plaque.enabled = plaqueArt != null;
            plaque.rectTransform.anchorMin = plaque.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            plaque.rectTransform.sizeDelta = new Vector2(288f, PlaqueHeightUnits);
            plaque.rectTransform.anchoredPosition = new Vector2(0f, plaqueY);

            Sprite coinArt = kit != null ? kit.HudCoin : null;
            GameObject coinObject = new GameObject("Coin", typeof(RectTransform), typeof(Image));
            coin = (RectTransform)coinObject.transform;
            coin.SetParent(badgeContent, false);
            coin.anchorMin = coin.anchorMax = new Vector2(0.5f, 0f);
            coin.sizeDelta = new Vector2(PlaqueCoinUnits, PlaqueCoinUnits);
            Image coinImage = coinObject.GetComponent<Image>();
            // Falls back to the gold item icon when the kit has no coin sprite; with neither, the
            // image is disabled.
            coinImage.sprite = coinArt != null ? coinArt : gold;
            coinImage.preserveAspect = true;
            coinImage.enabled = coinImage.sprite != null;
            coinImage.raycastTarget = false;

            TMP_FontAsset numeral = VoteCombatHudStyle.NumeralFont(kit);
            digitsLabel = VoteCombatHudStyle.StrokedLabel("Count", badgeContent, numeral, PlaqueDigitsSize, VoteCombatHudStyle.Ink,
                0f, new Vector2(1.5f, -2f));
            // Only the face text is shown; the stroke and shadow children are turned off.
            digitsLabel.Stroke.gameObject.SetActive(false);
            digitsLabel.Shadow.gameObject.SetActive(false);
            digitsLabel.SetSpacing(-4f);
            digits = digitsLabel.Root;
            digits.anchorMin = digits.anchorMax = new Vector2(0.5f, 0f);

            // Each camera consumer gets the stage camera function, or Camera.main when none was
            // given.
            rootObject.AddComponent<GridCameraFacer>()
                .Initialize(camera != null ? camera : (() => Camera.main));
            WorldUIAlwaysOnTop.Apply(rootObject);
            VoteCombatPlaqueFloor floor = badgeContent.gameObject.AddComponent<VoteCombatPlaqueFloor>();
            // Takes whatever Hourglass held before the badge existed; later changes go through the
            // Hourglass setter.
            floor.KeepUnder = hourglass;
            floor.MaxSlideUnits = 97.2f;
            floor.Initialize(camera != null ? camera : (() => Camera.main), PlaqueHeightUnits);
            var cornerFade = badgeContent.gameObject.AddComponent<VoteCombatSafeAreaFade>();
            cornerFade.Initialize(camera != null ? camera : (() => Camera.main));
            VoteCombatHudStyle.OnHudLayer(rootObject);

            VoteCombatHeartLayout.RegisterObstacle(root);
            // Replaces the shared heap rect with this pile's; Destroy clears it only if it still
            // belongs here.
            VoteCombatHeartLayout.HeapRect = ViewportRect;
            rootObject.AddComponent<VoteCombatHeapOffFrame>().Initialize(this);
            return root;
        }

        /// <summary>
        /// Returns null without the sparkle sprite. The canvas is created with 19 where the badge
        /// uses 20, and holds three stars that ApplySparkles places.
        /// </summary>
        RectTransform CreateSparkles(VoteCombatUiKit kit)
        {
            if (kit == null || kit.HudSparkle == null) return null;
            RectTransform root = VoteCombatHudFx.Canvas("VoteCombatHeapSparkles", parent, 19,
                camera, worldSize: true);
            root.gameObject.AddComponent<VoteCombatHeapTwinkle>();
            for (int i = 0; i < 3; i++)
                VoteCombatHudFx.Star(root, kit.HudSparkle, Vector2.zero, 26f, i * 25f);
            WorldUIAlwaysOnTop.Apply(root.gameObject);
            VoteCombatHudStyle.OnHudLayer(root.gameObject);
            return root;
        }

        // The pile's art in viewport space, widened by the count badge while it is visible;
        // null while the pile is hidden or has no art.
        public Rect? ViewportRect(Camera camera)
        {
            // Null when the prop is missing or inactive, which includes a pile hidden by
            // UpdateOffFrame.
            if (prop == null || !prop.activeInHierarchy) return null;
            Rect? art = ArtViewportRect(camera);
            if (!art.HasValue) return null;
            Rect rect = art.Value;
            // The badge widens the rect only while its content is active, its group alpha is above
            // 0.01 and its drawn rect can be measured.
            if (badgeContent != null && badgeContent.gameObject.activeInHierarchy && badgeGroup != null
                && badgeGroup.alpha > 0.01f && VoteCombatBarCover.TryDrawnViewportRect(badgeContent, camera, out Rect number))
                rect = Rect.MinMaxRect(Mathf.Min(rect.xMin, number.xMin), Mathf.Min(rect.yMin, number.yMin),
                    Mathf.Max(rect.xMax, number.xMax), Mathf.Max(rect.yMax, number.yMax));
            return rect;
        }

        Rect? ArtViewportRect(Camera camera)
        {
            // Projects the bottom-left and top-right corners of the art box; there is no box at
            // tier 0.
            if (camera == null || !TryArtBox(out Vector3 foot, out float width, out float height)) return null;
            float half = 0.5f * width;
            Vector3 min = camera.WorldToViewportPoint(foot + new Vector3(-half, 0f, 0f));
            Vector3 max = camera.WorldToViewportPoint(foot + new Vector3(half, height, 0f));
            // A corner behind the camera gives null, so a pile behind the camera yields no rect.
            if (min.z <= 0f || max.z <= 0f) return null;
            // Min and max are taken per axis because projection can swap the corners.
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        // The pile's art as world geometry for the current tier.
        public bool TryArtBox(out Vector3 foot, out float width, out float height)
        {
            foot = groundPosition;
            width = 0f;
            height = 0f;
            int level = Tier;
            if (level <= 0 || prop == null) return false;
            // Uses 85% of the tier's boosted width and art height, set at the mound's Z offset.
            width = TopBand * VoteCombatLootPileTiers.WidthFor(level) * VoteCombatLootPileTiers.VisualBoostFor(level);
            height = TopBand * VoteCombatLootPileTiers.ArtTopFor(level);
            foot = groundPosition + new Vector3(0f, 0f, VoteCombatLootPileTiers.MoundZFor(level));
            return true;
        }

        // The count badge as world geometry.
        public bool TryCountBox(float worldPerViewport, out Vector3 foot, out float width, out float height)
        {
            foot = BadgePosition;
            width = 0f;
            height = 0f;
            if (badge == null || badgeContent == null) return false;
            // Plaque height in world units, 0.46 times the badge scale.
            float worldHeight = PlaqueHeightUnits * PlaqueScale;
            // Grows the plaque so it spans at least 5% of the viewport height, clamped to 1-3
            // times. Example: worldPerViewport 20 and worldHeight 0.46 give 0.05 × 20 / 0.46 ≈
            // 2.17.
            float overgrow = worldHeight > 0f && worldPerViewport > 0f
                ? Mathf.Clamp(0.05f * worldPerViewport / worldHeight, 1f, PlaqueFloorMaxScale)
                : 1f;
            float scale = PlaqueScale * overgrow;
            width = badgeContent.sizeDelta.x * scale;
            // 126 is the content height set in CreateBadge and ApplyBadge.
            height = 126f * scale;
            return true;
        }

        /// <summary>The pile was hidden because its art left the frame, last reported.</summary>
        public bool HiddenOffFrame { get; private set; }

        /// <summary>The pile was hidden because a docked cover overlaps it, last reported.</summary>
        public bool HiddenUnderDock { get; private set; }

        /// <summary>The screen rects docked covers occupy, as viewport fractions.</summary>
        public System.Func<System.Collections.Generic.IReadOnlyList<Rect>> DockedCovers { get; set; }

        /// <summary>
        /// Stored for CreateBadge and pushed to an existing plaque floor right away.
        /// </summary>
        public Func<Rect?> Hourglass
        {
            get => hourglass;
            set
            {
                hourglass = value;
                if (badgeContent != null && badgeContent.TryGetComponent<VoteCombatPlaqueFloor>(out var floor))
                    floor.KeepUnder = value;
            }
        }

        /// <summary>While set, the pile and its badge are hidden.</summary>
        public bool HeldOut
        {
            get => heldOut;
            set
            {
                // Repeated sets with the same value do not rerun UpdateOffFrame.
                if (heldOut == value) return;
                heldOut = value;
                UpdateOffFrame();
            }
        }
        bool heldOut;

        /// <summary>Whether the pile prop is active in the hierarchy.</summary>
        public bool IsShown => prop != null && prop.activeInHierarchy;

        /// <summary>Whether the count badge is active and visible.</summary>
        public bool IsCountShown => badge != null && badge.gameObject.activeInHierarchy && badgeGroup != null
            && badgeGroup.alpha > 0.01f
            && (badgeContent == null || !badgeContent.TryGetComponent<CanvasGroup>(out var content) || content.alpha > 0.01f);

        /// <summary>Shows or hides the pile's parts - the prop, its badge, its shadow and its sparkles - as one.</summary>
        public void UpdateOffFrame()
        {
            // Does nothing before the prop exists or after Destroy.
            if (prop == null || destroyed) return;
            Camera camera = this.camera?.Invoke();
            bool offFrame = false;
            // Framing is checked only with a camera, a tier above 0 and a built badge: the art
            // must leave 0 to 1 horizontally or 0 to 0.85 vertically, and the safe-area fade must
            // also report it outside.
            if (camera != null && Tier > 0 && badgeContent != null)
            {
                VoteCombatSafeAreaFade cornerFade = badgeContent.GetComponent<VoteCombatSafeAreaFade>();
                Rect? art = ArtViewportRect(camera);
                offFrame = art.HasValue
                    && (art.Value.yMax > TopBand || art.Value.yMin < 0f || art.Value.xMin < 0f || art.Value.xMax > 1f)
                    && cornerFade != null && !cornerFade.Inside;
            }
            // A dock between the heap and the camera hides the heap too, and is reported separately.
            bool underDock = !offFrame && !heldOut && TouchesDockedCover(camera);
            // Prop and shadow follow hidden; the badge is a separate object and is hidden only
            // through its alpha, which drops to 0 under a dock or while held out but not when off
            // frame.
            bool hidden = offFrame || underDock || heldOut;
            HiddenOffFrame = offFrame;
            HiddenUnderDock = underDock;
            if (prop.activeSelf == hidden) prop.SetActive(!hidden);
            if (contactShadow != null && contactShadow.gameObject.activeSelf == hidden)
                contactShadow.gameObject.SetActive(!hidden);
            if (sparkles != null && hidden && sparkles.gameObject.activeSelf) sparkles.gameObject.SetActive(false);
            // Sparkles come back only above tier 0, matching ApplySparkles.
            if (sparkles != null && !hidden && !sparkles.gameObject.activeSelf && Tier > 0)
                sparkles.gameObject.SetActive(true);
            if (badgeGroup != null)
            {
                // With EmptyBadgeAlpha at 1, CountAlpha is 1 for empty and filled piles alike.
                float wanted = underDock || heldOut ? 0f : CountAlpha;
                if (!Mathf.Approximately(badgeGroup.alpha, wanted)) badgeGroup.alpha = wanted;
            }
        }

        float CountAlpha => string.IsNullOrEmpty(BannerText) ? EmptyBadgeAlpha : 1f;

        /// <summary>
        /// True when any docked cover overlaps the art's viewport rect or the badge's drawn rect;
        /// false without a camera or covers.
        /// </summary>
        bool TouchesDockedCover(Camera cam)
        {
            var covers = DockedCovers?.Invoke();
            if (cam == null || covers == null || covers.Count == 0) return false;
            Rect? art = ArtViewportRect(cam);
            Rect number = default;
            // The badge is measured only while it is active in the hierarchy.
            bool measured = badgeContent != null && badge != null && badge.gameObject.activeInHierarchy
                && VoteCombatBarCover.TryDrawnViewportRect(badgeContent, cam, out number);
            // No art yet and no band measured - there is nothing to hide behind a dock.
            if (art == null && !measured) return false;
            foreach (Rect cover in covers)
            {
                if (art != null && cover.Overlaps(art.Value)) return true;
                if (measured && cover.Overlaps(number)) return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes sparkles, then, once the badge exists, sets its art, text and layout from
        /// BannerText and rescales it for the tier. The coin and digits form one row centred on the
        /// plaque.
        /// </summary>
        void ApplyBadge(bool animate)
        {
            ApplySparkles();
            if (badge == null) return;
            bool empty = string.IsNullOrEmpty(BannerText);
            // Completes any move or punch so the position and scale set below hold.
            badge.DOKill(true);
            badge.gameObject.SetActive(true);
            if (badgeGroup != null) badgeGroup.alpha = empty ? EmptyBadgeAlpha : 1f;
            // An empty banner is shown as 0, with dim plaque art, the EmptyDigits colour and
            // digits squeezed to 80% width.
            string shown = empty ? "0" : BannerText;
            VoteCombatUiKit kitNow = VoteCombatUiKitService.Instance.Cached;
            if (kitNow != null && plaque != null)
            {
                Sprite art = empty ? kitNow.HudPlaqueDim : kitNow.HudPlaque;
                if (art != null && plaque.sprite != art) plaque.sprite = art;
            }
            digitsLabel.SetFaceColor(empty ? EmptyDigits : VoteCombatHudStyle.Ink);
            digits.localScale = new Vector3(empty ? 0.8f : 1f, 1f, 1f);
            // An empty heap wears no foot coin.
            if (footCoin != null) footCoin.gameObject.SetActive(!empty);
            var coinImage = coin != null ? coin.GetComponent<Image>() : null;
            if (coinImage != null)
            {
                Sprite coinArt = kitNow != null ? kitNow.HudCoin : null;
                Sprite coinDim = kitNow != null ? kitNow.HudCoinDim : null;
                // An empty heap uses the dim coin art, or a tint when there is none.
                var pouch = empty && coinDim != null ? coinDim : coinArt;
                if (pouch != null && coinImage.sprite != pouch) coinImage.sprite = pouch;
                coinImage.color = empty && coinDim == null ? EmptyCoin : Color.white;
            }
            digitsLabel.SetText(shown);
            float valueWidth = digitsLabel.Face.GetPreferredValues(shown).x;
            // The plaque reserves at least two digits' width.
            float reservedWidth = Mathf.Max(valueWidth, 0.9f * digitsLabel.Face.GetPreferredValues("00").x);
            // Example: digits 90 wide and "00" 80 wide give reserved max(90, 72) = 90, rowWidth
            // 158 and a plaque 68 + 90 + 124 = 282 wide; the coin centre lands at -50 and the
            // digits centre at 34, so the row spans -79 to 79.
            float rowWidth = 68f + valueWidth;
            float allocated = 68f + reservedWidth + 124f;
            float plaqueY = 78f;
            plaque.rectTransform.sizeDelta = new Vector2(allocated, PlaqueHeightUnits);
            if (plaqueShadow != null)
            {
                // The shadow mirrors the plaque's sprite and size, offset 4 right and 6.5 down.
                plaqueShadow.sprite = plaque.sprite;
                plaqueShadow.rectTransform.sizeDelta = plaque.rectTransform.sizeDelta;
                plaqueShadow.rectTransform.anchoredPosition = plaque.rectTransform.anchoredPosition
                    + new Vector2(4f, -6.5f);
            }
            badgeContent.sizeDelta = new Vector2(allocated, 126f);
            coin.anchoredPosition = new Vector2(-rowWidth * 0.5f + 29f, plaqueY + 1f);
            digits.sizeDelta = new Vector2(valueWidth + 20f, PlaqueHeightUnits);
            digits.anchoredPosition = new Vector2(rowWidth * 0.5f - valueWidth * 0.5f, plaqueY + 2f);
            // Scale is set before the optional punch, whose strength is 18% of it.
            Vector3 target = Vector3.one * PlaqueScale;
            badge.localScale = target;
            if (animate)
            {
                // Animated updates glide to the tier's badge position over 0.4 s; otherwise the
                // badge jumps there.
                badge.DOMove(BadgePosition, GrowSeconds).SetEase(Ease.OutQuad).SetTarget(badge);
                badge.DOPunchScale(target * 0.18f, BounceSeconds, vibrato: 3, elasticity: 0.5f).SetTarget(badge);
            }
            else
            {
                badge.position = BadgePosition;
            }
        }

        /// <summary>
        /// Places up to three stars along a dome-shaped curve over the heap, on a canvas at ground
        /// level 0.35 toward negative Z of the mound, with 100 units per world unit. The first two
        /// stars show at any tier above 0; the third, smaller one only from tier 4.
        /// </summary>
        void ApplySparkles()
        {
            if (sparkles == null) return;
            int tier = Tier;
            sparkles.gameObject.SetActive(tier > 0);
            if (tier <= 0) return;
            float width = VoteCombatLootPileTiers.WidthFor(tier) * 0.8f
                * VoteCombatLootPileTiers.VisualBoostFor(tier);
            float height = VoteCombatLootPileTiers.ArtTopFor(tier);
            float halfWidth = width * 0.5f;
            sparkles.position = groundPosition + new Vector3(0f,
                0f, VoteCombatLootPileTiers.MoundZFor(tier) - 0.35f);
            sparkles.localScale = Vector3.one / 100f;
            float plaqueSize = PlaqueWorldHeight
                * VoteCombatLootPileTiers.BadgeScaleFor(tier) * 100f;
            // 60% of the plaque's height in canvas units.
            float starSize = 0.6f * plaqueSize;
            float[] offset = { -0.64f, 0.6f, 0.86f };
            for (int index = 0; index < sparkles.childCount; index++)
            {
                RectTransform star = (RectTransform)sparkles.GetChild(index);
                bool visible = index < 2 || tier >= 4;
                star.gameObject.SetActive(visible && index < offset.Length);
                if (index >= offset.Length) continue;
                float x = offset[index];
                // Dome height at x, a fraction of the half width: height × (1 - |x|^1.8)^0.85.
                // Example: x = 0.6 gives about 0.65 of the art height.
                float surface = height
                    * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow(Mathf.Abs(x), 1.8f)), TopBand);
                float gap = (index < 2 ? 0.15f : 0.06f) * width;
                // The y position adds the gap, 15% of the width for the first two stars and 6% for
                // the third, plus half the star size.
                star.anchoredPosition = new Vector2(x * halfWidth * 100f,
                    (surface + gap) * 100f + starSize * 0.5f);
                star.sizeDelta = new Vector2(starSize, starSize) * (index == 2 ? 0.75f : 1f);
            }
        }
    }
}
