/*
 * Builds and drives the host-screen UI for a vote-based fight: two columns of vote cards with
 * their banners, a ghost legend, a phase timer, a room code, and a pinned callout card shown over
 * a dimmed top rail while a turn executes. Each Render call turns a host state into a board view
 * model and diffs it against the previous board. It then recomputes the board and dock layouts
 * from the measured canvas and updates chrome, card views, dock fades, callout, room code and
 * countdown in that order, before playing deal and activation sounds. Vote events that arrive
 * between renders pop the circles the last render recorded as newly filled, and coroutine callouts
 * play beat banners, card callouts or title bands. Card views are cached by card id and destroyed
 * once their id leaves both columns, and every tween and delayed cue is killed on Dispose or
 * destruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Lifecycle: one of the Create overloads builds it inactive, Show activates it, Render is
    /// called for each new state, and Dispose (or Unity destroying the object) tears it down. After
    /// either teardown path every public entry point returns early.
    /// </summary>
    public sealed class VoteCombatHostView : MonoBehaviour, IVoteCombatHostView, IDisposable
    {
        /// <summary>
        /// The state from the last accepted Render. The locale refresh re-renders it, the resize
        /// check in LateUpdate re-renders it, and HpRingOf and ActorPortraitKey read it between
        /// renders.
        /// </summary>
        public VoteCombatHostViewState LastState { get; private set; }

        public VoteCombatBoardViewModel Board => board;
        public VoteCombatBoardLayout Layout => layout;
        public VoteCombatBoardDockLayout DockLayout => dockLayout;
        /// <summary>
        /// docked is null until the first Render, so a view that has never rendered reports not
        /// docked.
        /// </summary>
        public bool IsDocked => docked == true;

        /// <summary>
        /// Null whenever the holder is inactive, so callers can treat a non-null value as "the
        /// callout is standing". LayCalloutPool and CoverViewportRects both rely on this.
        /// </summary>
        public VoteCardView CalloutCard => calloutCard != null && calloutHolder.gameObject.activeSelf
            ? calloutCard : null;

        internal VoteCombatBoardPlaque GhostTag => ghostRibbon;
        internal VoteCombatBoardRoomCode RoomCodePlaque => roomCode;

        public string RoomCodeText => roomCode != null ? roomCode.Code : string.Empty;
        /// <summary>
        /// The plaque's box in its parent's anchored space, taking the plaque as centred on its
        /// anchored position. Size is sizeDelta times the x scale on both axes. For example, 200×60
        /// at scale 0.88 gives a 176×52.8 rect whose corner is the position minus (88, 26.4). It is
        /// an empty default while the plaque is hidden or absent.
        /// </summary>
        public Rect RoomCodeRect
        {
            get
            {
                if (roomCode == null || !roomCode.IsShown) return default;
                var rt = roomCode.RectTransform;
                var size = rt.sizeDelta * rt.localScale.x;
                return new Rect(rt.anchoredPosition - size / 2f, size);
            }
        }

        internal IReadOnlyList<Image> CalloutPins => calloutPins ?? Array.Empty<Image>();
        public float ChromeAlpha => chrome != null ? chrome.alpha : 0f;
        public bool IsVisible => !disposed && root != null && root.gameObject.activeSelf;
        public bool IsDisposed => disposed;

        /// <summary>
        /// Two build paths. With no parent the view gets its own screen-space overlay canvas with a
        /// scaler, and that canvas is kept in the canvas field, which turns on self-measuring and
        /// resize re-renders. With a parent it is a stretched child of that rect and measures the
        /// parent's rect as given. Either way the object is returned inactive, and Show must be
        /// called to display it.
        /// </summary>
        public static VoteCombatHostView Create(VoteCombatHostViewOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Kit == null) throw new ArgumentException(
                "VoteCombatHostView needs its VoteCombatUiKit.", nameof(options));

            GameObject go;
            Canvas ownedCanvas = null;
            if (options.Parent == null)
            {
                go = new GameObject("VoteCombatHostView", typeof(RectTransform));
                go.layer = 5;
                ownedCanvas = go.AddComponent<Canvas>();
                ownedCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                ownedCanvas.sortingOrder = CanvasSortingOrder;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = ReferenceResolution;
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = MatchWidthOrHeight;
                scaler.referencePixelsPerUnit = 100f;
            }
            else
            {
                go = VoteCombatUiFactory.Stretch("VoteCombatHostView", options.Parent).gameObject;
            }

            var host = go.AddComponent<VoteCombatHostView>();
            // Each view takes one portrait stroke hold here. holdsStrokes makes sure LetStrokes
            // releases it exactly once, whichever teardown path runs first.
            VoteCombatPortraitStroke.Hold();
            host.holdsStrokes = true;
            host.canvas = ownedCanvas;
            host.Build(options);
            // Deactivated only after Build, so everything is built and laid out once before it can
            // be seen.
            go.SetActive(false);
            return host;
        }

        /// <summary>
        /// The view over a runner's canvas with the resident kit, for a fight no presentation was
        /// bound to: the game's item actions and the pointer's item tray ride along with it.
        /// </summary>
        public static VoteCombatHostView Create(Transform canvas, Syretec.VoteCombat.Host.VoteCombatHostViewActions actions,
            Syretec.VoteCombat.Host.CombatItemHud hud)
        {
            // The kit is loaded synchronously from the shared service, so this overload can block
            // until the kit is ready.
            var view = Create(new VoteCombatHostViewOptions(
                VoteCombatUiKitService.Instance.GetOrLoadImmediate(),
                parent: canvas as RectTransform));
            view.Actions = actions;
            view.ItemHud = hud;
            return view;
        }

        /// <summary>What the view may ask of the game; null when built from options alone.</summary>
        public Syretec.VoteCombat.Host.VoteCombatHostViewActions Actions { get; private set; }

        /// <summary>The pointer's item tray; null when built from options alone.</summary>
        public Syretec.VoteCombat.Host.CombatItemHud ItemHud { get; private set; }

        /// <summary>
        /// Creation order sets draw order. The dock scrim and callout pool come first, then the
        /// safe-area root holding both card columns, then the chrome group over them, the room
        /// code, and last the callout layer, which draws above everything else. Fields read later
        /// by Render (options, kit, builder, root) must be set before ApplySafeArea runs at the
        /// end.
        /// </summary>
        private void Build(VoteCombatHostViewOptions opts)
        {
            options = opts;
            kit = opts.Kit;
            sfx = opts.Sfx;
            motion = opts.Motion;
            builder = new VoteCardViewBuilder(opts.Text, kit.InkPalette());
            root = (RectTransform)transform;
            art = kit.BoardArt;

            // The alpha is forced to 1 because the scrim takes its visible fade from EdgeAlpha and
            // the scrim group, not from this colour.
            var shade = art != null ? art.Shadow : new Color(0.165f, 0.078f, 0.063f, 1f);
            shade.a = 1f;
            var scrimRoot = VoteCombatUiFactory.Stretch("DockScrim", root);
            scrimGroup = NewGroup(scrimRoot.gameObject);
            scrimGroup.alpha = 0f;
            topScrim = MakeScrim("Top", scrimRoot, shade, TopScrimAlpha, true);
            // When the art has a soft shadow, the feathered pool behind the callout card takes
            // over the top scrim's job and the scrim stays hidden. ApplyDockFades still sizes the
            // scrim, because the null check there is on the scrim, not on its active state.
            if (art != null && art.SoftShadow != null)
            {
                calloutPool = VoteCombatUiFactory.Image("CalloutPool", scrimRoot, art.SoftShadow, 1f, false);
                calloutPool.color = new Color(shade.r, shade.g, shade.b, CalloutPoolAlpha);
                topScrim.gameObject.SetActive(false);
            }

            safeRoot = VoteCombatUiFactory.Stretch("SafeAreaRoot", root);
            playerColumn = VoteCombatUiFactory.Rect("PlayerColumn", safeRoot);
            enemyColumn = VoteCombatUiFactory.Rect("EnemyColumn", safeRoot);
            var chromeRoot = VoteCombatUiFactory.Stretch("Chrome", safeRoot);
            chrome = NewGroup(chromeRoot.gameObject);

            // Banner shadows are chosen in order: the drawn header shadow if the art has one,
            // otherwise a tinted soft shadow, otherwise none. PlaceHeaderShadow tells the first
            // two apart by sprite.
            var headerShadow = art != null ? art.HeaderShadow : null;
            if (headerShadow != null)
            {
                playerBannerShadow = VoteCombatBoardShadow.Create("VoteToAttackShadow", chromeRoot, headerShadow, art, 0.66f);
                enemyBannerShadow = VoteCombatBoardShadow.Create("VoteToBlockShadow", chromeRoot, headerShadow, art, 0.66f);
            }
            else if (art != null && art.SoftShadow != null)
            {
                playerBannerShadow = VoteCombatUiFactory.Image("VoteToAttackShadow", chromeRoot, art.SoftShadow, 1f, false);
                enemyBannerShadow = VoteCombatUiFactory.Image("VoteToBlockShadow", chromeRoot, art.SoftShadow, 1f, false);
                playerBannerShadow.color = art.Shadow;
                enemyBannerShadow.color = art.Shadow;
            }

            const float bannerFontSize = 50f;
            playerBanner = VoteCombatUiFactory.Image("VoteToAttackBanner", chromeRoot, HeaderLight, 1f, false);
            playerBannerText = VoteCombatUiFactory.Text("Label", playerBanner.rectTransform, kit.BodyFont,
                bannerFontSize, kit.InkLight, TMPro.TextAlignmentOptions.Center, false);
            enemyBanner = VoteCombatUiFactory.Image("VoteToBlockBanner", chromeRoot, HeaderDark, 1f, false);
            enemyBannerText = VoteCombatUiFactory.Text("Label", enemyBanner.rectTransform, kit.BodyFont,
                bannerFontSize, kit.InkDark, TMPro.TextAlignmentOptions.Center, false);
            // Both verbs keep to one line and shrink from the 50 design size down to 28 to fit.
            // BannerWidthFor briefly turns auto-sizing off to measure and turns it back on
            // afterwards.
            foreach (var label in new[] { playerBannerText, enemyBannerText })
            {
                label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                label.enableAutoSizing = true;
                label.fontSizeMin = 28f;
                label.fontSizeMax = bannerFontSize;
            }

            // The plain-banner ghost legend is the fallback. When the art has a ribbon body, the
            // icon is moved onto a plaque ribbon and ApplyChrome uses that ribbon instead, keeping
            // this legend hidden.
            ghostLegend = VoteCombatUiFactory.Image("GhostLegend", chromeRoot, kit.BannerDark, 1f, false);
            ghostLegendIcon = VoteCircleView.Create("Ghost", ghostLegend.rectTransform);
            ghostLegendText = VoteCombatUiFactory.Text("Label", ghostLegend.rectTransform, kit.BodyFont,
                GhostRuleFontSize, kit.InkDark, TMPro.TextAlignmentOptions.Center, false);
            ghostLegendText.enableAutoSizing = true;
            ghostLegendText.fontSizeMin = 20f;
            ghostLegendText.fontSizeMax = GhostRuleFontSize;
            ghostLegendText.lineSpacing = -18f;
            ghostLegend.gameObject.SetActive(false);
            if (art != null && art.RibbonBody != null)
            {
                ghostRibbon = VoteCombatBoardPlaque.Create("GhostRule", chromeRoot, art, SmallRibbon,
                    kit.BodyFont, GhostRuleFontSize, kit.InkLight, 1.05f);
                ghostLegendIcon.transform.SetParent(ghostRibbon.RectTransform, false);
                ghostRibbon.gameObject.SetActive(false);
            }

            // A missing phase timer leaves timerHolder null, which turns every countdown and punch
            // call into a no-op.
            BuildTimer(chromeRoot, opts.PhaseTimer);
            roomCode = VoteCombatBoardRoomCode.Create(safeRoot, art, kit);

            calloutLayer = VoteCombatUiFactory.Stretch("CalloutLayer", safeRoot);
            calloutHolder = VoteCombatUiFactory.Rect("CardCallout", calloutLayer);
            calloutGroup = NewGroup(calloutHolder.gameObject);
            calloutCard = VoteCardView.Create(calloutHolder, kit, opts.PortraitResolver, opts.Text, motion);
            calloutCard.name = "CalloutCard";
            // The callout card is built like a board card (same HP ring source and decor) but
            // stays outside the cards dictionary, so column cleanup never destroys it.
            calloutCard.HpRings = HpRingOf;
            VoteCombatBoardCardDecor.Attach(calloutCard, kit, motion);
            calloutPins = AddPins(calloutHolder);
            calloutCords = AddCords(calloutHolder);
            calloutHolder.gameObject.SetActive(false);
            beatCallout = VoteCombatBannerCallout.Create(calloutLayer, kit);

            if (kit.BodyFont != null) TMPro.MaterialReferenceManager.AddFontAsset(kit.BodyFont);
            ApplySafeArea();
            // Paired with the unsubscription in both Dispose and OnDestroy. Either teardown alone
            // is enough to detach the handler.
            Localization.OnLocaleChanged += HandleLocaleChanged;
        }

        /// <summary>Sorting order of the host's own overlay canvas.</summary>
        public const int CanvasSortingOrder = 20;

        /// <summary>
        /// One above CanvasSortingOrder, so a canvas that uses it sorts above the host's own
        /// overlay.
        /// </summary>
        public const int NarratorSortingOrder = 21;
        /// <summary>
        /// The canvas scaler weights width and height equally. MeasureCanvas uses the same value to
        /// turn the screen rect back into design units.
        /// </summary>
        public const float MatchWidthOrHeight = 0.5f;

        /// <summary>How long the combat-begins callout holds.</summary>
        public const float CombatBeginsSeconds = 1.20f;
        /// <summary>
        /// Hold time passed to the new-turn beat banner. ShowCallout currently passes a literal 1f
        /// for that beat rather than this constant.
        /// </summary>
        public const float NewTurnSeconds = 1.00f;

        /// <summary>How long the fallback banner holds a title when the title band cannot load.</summary>
        public const float TitleHoldSeconds = 2.20f;

        /// <summary>The white flash over the screen when every vote is in.</summary>
        public const float CollapseFlashSeconds = 0.25f;

        /// <summary>An abandoned title fades out — never a hard cut.</summary>
        public const float AbandonedTitleFadeSeconds = 0.25f;
        /// <summary>
        /// Runs from KillAllTweens, so teardown fades out a title band that was still being held.
        /// The tracked band and title are cleared first, so a second call does nothing. The band is
        /// left alone if it is no longer showing its menu.
        /// </summary>
        private void ReleaseAbandonedTitle()
        {
            var menu = shownTitleMenu;
            var title = shownTitle;
            shownTitleMenu = null;
            shownTitle = null;
            if (menu == null || !menu.showingMenu) return;
            // Another beat may have repainted the menu while this one waited out the band —
            // its title is not ours to fade.
            if (menu.TitleLabel != null
                && menu.TitleLabel.text != (title ?? string.Empty)) return;
            menu.HideMenu(AbandonedTitleFadeSeconds, 0f, false);
        }

        /// <summary>
        /// Horizontal offset each dealt card flicks in from: positive (from the right) for enemy
        /// cards, negative for player cards.
        /// </summary>
        private const float FlickDistance = 980f;

        /// <summary>The callout card's scale-in.</summary>
        public const float CardCalloutInSeconds = 0.25f;
        /// <summary>
        /// Besides its name, this is also the fade-out time ShowTitle passes to the title band.
        /// </summary>
        public const float CardCalloutHoldSeconds = 0.9f;
        /// <summary>
        /// Duration of the scrim and chrome cross-fade when docking changes. The callout fade-out
        /// uses 70% of it.
        /// </summary>
        public const float DockFadeSeconds = 0.3f;

        /// <summary>The name's floor in the rail — one size across the rail, never per card.</summary>
        public const float RailSharedNameFloor = 36f;

        /// <summary>How far each drawn thing reaches out past the spot it is laid into.</summary>
        public const float RailDrawnReach = 10f;

        /// <summary>Ink thickness of the ghost legend's icon, in pixels.</summary>
        public const float GhostIconInk = 3f;
        /// <summary>The ghost legend's design font size.</summary>
        public const float GhostRuleFontSize = 28f;
        /// <summary>Edge alpha of the top scrim behind the docked rail.</summary>
        public const float TopScrimAlpha = 0.93f;
        /// <summary>Past the cluster's band so the gradient finds its depth where nothing is.</summary>
        public const float TopScrimReach = 150f;
        /// <summary>
        /// Distance below the cluster's bottom edge that the top scrim holds at full EdgeAlpha
        /// before its gradient starts. See the HoldFraction calculation in ApplyDockFades.
        /// </summary>
        public const float TopScrimHoldBelow = 40f;
        /// <summary>
        /// Declared alongside the banner constants but not read anywhere in this class.
        /// </summary>
        public const float BannerMaxInset = 4f;

        /// <summary>Alpha of the soft pool behind the callout card.</summary>
        public const float CalloutPoolAlpha = 0.30f;

        /// <summary>Held edge-on before the feather begins.</summary>
        public const float CalloutPoolHold = 8f;

        /// <summary>The feather's own reach, past that edge.</summary>
        public const float CalloutPoolReach = 40f;

        /// <summary>How hard the timer punches when every vote is in.</summary>
        public const float TimerPunch = 0.18f;
        /// <summary>
        /// Duration of the timer's punch-scale when every vote is in. PunchTimer uses it.
        /// </summary>
        public const float TimerPunchSeconds = 0.35f;
        /// <summary>
        /// The most the tacks may spread from the plaque centre, as a share of the card's
        /// half-width.
        /// </summary>
        public const float PinSpread = 0.66f;
        /// <summary>
        /// Screen pixels of clearance kept between an inner tack and the corner tab. PinSpotFor
        /// converts it to design units.
        /// </summary>
        public const float PinTabAir = 8f;
        /// <summary>
        /// Screen pixels of clearance wanted between a tack and the title's glyphs. It is also the
        /// pin's half-size reach used as "air" in the spot maths.
        /// </summary>
        public const float PinGlyphAir = 12f;
        /// <summary>
        /// Screen pixels of clearance kept between the tacks and the card's side edges.
        /// </summary>
        public const float PinEdgeAir = 28f;

        /// <summary>How deep the spot pokes into the plaque — enough to catch the fold.</summary>
        public const float PinPlaqueLap = 4f;
        /// <summary>
        /// How far below the pill's top edge a tack on the plaque is centred, in design units.
        /// </summary>
        public const float PinRimInset = 11f;
        /// <summary>
        /// The pictogram's corner tab in design space. It is empty when the card has no pictogram
        /// view, which makes PinSpotFor skip the tab limit.
        /// </summary>
        private static Rect TabRect(VoteCardView card)
        {
            return card != null && card.PictogramView != null ? card.PictogramView.CornerRect : default;
        }

        /// <summary>
        /// Pins the callout card up with two tacks either side of its name plaque, or at its top
        /// corners when the plaque leaves no room.
        /// </summary>
        private static void PlacePins(Image[] pins, VoteCombatBoardDockLayout dock,
            VoteCardView card, float scale, float holderScale)
        {
            // pins holds four images, interleaved: tacks at even indices, their shadows at odd
            // ones, as AddPins builds them. The card's half-width is taken from a 600-unit design
            // width times the lifted scale.
            if (pins == null) return;
            var lifted = LiftedScale(card, scale);
            var halfWidth = 600f * lifted / 2f;
            var halfHeight = dock.CalloutMetrics.DesignHeight * lifted / 2f;
            const float pinSize = 24f;
            Rect tab = TabRect(card), plaque = PlaqueRect(card), ink = TitleInkRect(card);
            var spot = PinSpotFor(tab, plaque, ink, lifted, halfWidth, holderScale);
            // Only worth trying when the tacks sit on the plaque and the tighter side of the gap
            // to the ink is more than half a pixel short of PinGlyphAir. If the title did shrink,
            // its ink is measured again and the spot recomputed from the smaller ink.
            if (spot.OnPlaque && GlyphAirOf(spot, ink, lifted, holderScale) < PinGlyphAir - 0.5f
                && FitTitleBetweenPins(card, spot, ink, lifted, holderScale))
            {
                ink = TitleInkRect(card);
                spot = PinSpotFor(tab, plaque, ink, lifted, halfWidth, holderScale);
            }
            var pinY = PinY(dock.CalloutMetrics, lifted, halfHeight, spot.OnPlaque);
            for (var i = 0; i < 2; i++)
            {
                // i = 0 places the left tack and i = 1 the right one, mirrored about the spot's
                // centre.
                var side = i == 0 ? -1f : 1f;
                var at = new Vector2(spot.Center + side * spot.Spread, pinY);
                var tack = pins[i * 2];
                var shadow = pins[i * 2 + 1];
                VoteCombatUiFactory.SetActive(tack, true);
                VoteCombatUiFactory.SetActive(shadow, true);
                VoteCombatUiFactory.Place(shadow.rectTransform, at + PinShadowOffset, new Vector2(pinSize + 2f, pinSize + 2f));
                VoteCombatUiFactory.Place(tack.rectTransform, at, new Vector2(pinSize, pinSize));
                // Moving the shadow and then the tack to the end draws both over the card, with
                // the tack over its own shadow. PlaceCords later moves the cords back to the front
                // of the list so they draw behind.
                shadow.transform.SetAsLastSibling();
                tack.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Two tiled cords, one per tack. The tiling multiplier is tied to the sprite's width so
        /// the cord texture repeats at a fixed density as the height changes.
        /// </summary>
        private Image[] AddCords(RectTransform holder)
        {
            if (art == null || art.Cord == null) return null;
            var cords = new Image[2];
            for (var i = 0; i < cords.Length; i++)
            {
                var cord = VoteCombatUiFactory.Image("Cord" + i, holder, art.Cord);
                cord.type = Image.Type.Tiled;
                cord.pixelsPerUnitMultiplier = art.Cord.rect.width / 8f;
                cords[i] = cord;
                cord.transform.SetAsFirstSibling();
            }
            return cords;
        }

        /// <summary>Cords run from each pin to the rim; behind the card so the sleeve covers them.</summary>
        private void PlaceCords(Image[] cords, Image[] pins, RectTransform holder, VoteCombatBoardDockLayout dock)
        {
            if (cords == null || pins == null) return;
            // Clamped so a holder scaled to zero still gives a finite rim height. The rim is the
            // canvas top edge, converted into the holder's scaled local space.
            var holderScale = Mathf.Max(0.01f, holder.localScale.y);
            var localRimY = (dock.CanvasSize.y / 2f - holder.anchoredPosition.y) / holderScale;
            const float cordWidth = 8f;
            for (var i = 0; i < cords.Length; i++)
            {
                var pin = pins[i * 2].rectTransform.anchoredPosition;
                // The cord runs from the tack up to the rim and is centred halfway along. A tack
                // above the rim gets a zero-length cord instead of a negative one.
                var length = Mathf.Max(0f, localRimY - pin.y);
                VoteCombatUiFactory.Place(cords[i].rectTransform,
                    new Vector2(pin.x, pin.y + length / 2f), new Vector2(cordWidth, length));
                cords[i].transform.SetAsFirstSibling();
            }
        }

        /// <summary>The attack banner's art; the block banner wears the dark one.</summary>
        private Sprite HeaderLight => art != null && art.HeaderLight != null
            ? art.HeaderLight : kit.BannerLight;

        /// <summary>The ghost rule's ribbon — the full ribbon where no small one is drawn.</summary>
        private Sprite SmallRibbon => art.RibbonSmall != null ? art.RibbonSmall : art.RibbonBody;

        /// <summary>A shade that fades out from one edge of its parent.</summary>
        private static VoteCombatBoardScrim MakeScrim(string name, RectTransform parent,
            Color shade, float alpha, bool fromTop)
        {
            // Anchored to a full-width strip at the top or bottom edge, with its pivot on that
            // edge, so resizing the height grows the scrim away from the edge. The 100 height is a
            // placeholder until ApplyDockFades sizes it.
            var scrim = VoteCombatUiFactory.Add<VoteCombatBoardScrim>(name + "Scrim", parent);
            scrim.raycastTarget = false;
            scrim.color = shade;
            scrim.EdgeAlpha = alpha;
            scrim.FromTop = fromTop;
            var rt = scrim.rectTransform;
            var pivot = fromTop ? 1f : 0f;
            rt.anchorMin = new Vector2(0f, pivot);
            rt.anchorMax = new Vector2(1f, pivot);
            rt.pivot = new Vector2(0.5f, pivot);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, 100f);
            return scrim;
        }

        /// <summary>How far the docked rail's scrim has faded in.</summary>
        public float ScrimAlpha => scrimGroup != null ? scrimGroup.alpha : 0f;

        /// <summary>Two thumbtacks on the title drawings, a little shadow under each.</summary>
        private Image[] AddPins(RectTransform holder)
        {
            if (art == null || art.Pin == null) return null;
            var pins = new Image[4];
            for (var i = 0; i < 2; i++)
            {
                // The shadow is created before its tack so it sits below it in the holder. It is a
                // 30%-alpha copy of the pin sprite in the art's shadow colour.
                var shadow = VoteCombatUiFactory.Image("PinShadow" + i, holder, art.Pin, raycastTarget: true);
                shadow.color = new Color(art.Shadow.r, art.Shadow.g, art.Shadow.b, 0.3f);
                var pin = VoteCombatUiFactory.Image("Pin" + i, holder, art.Pin, raycastTarget: true);
                pins[i * 2] = pin;
                pins[i * 2 + 1] = shadow;
            }
            return pins;
        }

        /// <summary>
        /// A tack placement: the centre x both tacks mirror around, their distance from that
        /// centre, and whether they sit on the name plaque or at the card corners.
        /// </summary>
        public readonly struct PinSpot
        {
            public PinSpot(float center, float spread, bool onPlaque)
            { Center = center; Spread = spread; OnPlaque = onPlaque; }

            public float Center { get; }
            public float Spread { get; }
            public bool OnPlaque { get; }
        }

        /// <summary>The scale a rail card is actually drawn at right now — the focus lift included.</summary>
        public static float LiftedScale(VoteCardView card, float scale)
        {
            // Returns the scale unchanged for a card whose model is not executing. It returns 1.04
            // times the scale for an executing card, and also when the card or its model is null.
            return scale * (card != null && card.Model != null
                && card.Model.Overlay != VoteCardOverlayState.Executing
                    ? 1f : 1.04f);
        }

        /// <summary>
        /// How much screen air a spot leaves between its tacks and the title's ink — the tighter
        /// of the two sides, in screen pixels.
        /// </summary>
        public static float GlyphAirOf(PinSpot spot, Rect ink, float lifted, float screenScale)
        {
            // An empty ink rect reports unlimited air, so PlacePins never tries to shrink a
            // missing or hidden title.
            if (ink.width <= 0f) return float.MaxValue;
            var air = VoteCombatHostView.PinGlyphAir;
            // Room from the ink's right edge to the inner edge of the right tack, and from the
            // inner edge of the left tack to the ink's left edge, in design units. For example,
            // centre 0, spread 100, air 12, ink −80..70 at lift 1: right = 18, left = 8, so the
            // result is 8 times screenScale.
            var right = spot.Center + spot.Spread - air - ink.xMax * lifted;
            var left = ink.xMin * lifted - (spot.Center - spot.Spread + air);
            return Mathf.Min(left, right) * screenScale;
        }

        /// <summary>
        /// Shrinks the title so its own glyphs clear the thumbtacks, never below the legible
        /// floor. False when the title already clears, or when no smaller size helps — at which
        /// point the tack keeps its place on the plaque.
        /// </summary>
        private static bool FitTitleBetweenPins(VoteCardView card, PinSpot spot,
            Rect ink, float lifted, float screenScale)
        {
            TMPro.TextMeshProUGUI label = card != null ? card.NameLabel : null;
            if (label == null || ink.width <= 0f) return false;

            // Clearance target in design units: the pin's own 12 plus 12 screen pixels converted
            // at screenScale. At screenScale 1 that is 24.
            var air = VoteCombatHostView.PinGlyphAir + VoteCombatHostView.PinGlyphAir
                / Mathf.Max(0.05f, screenScale);
            // Shrinking is measured from the label's own box centre, which stays fixed as the text
            // scales, not from the ink centre. width and span are the ink's reach to the right and
            // to the left of that centre.
            var center = DesignRect(card, label.rectTransform, label.rectTransform.rect).center.x * lifted;
            var right = spot.Center + spot.Spread - air - center;
            var left = center - (spot.Center - spot.Spread + air);
            var width = ink.xMax * lifted - center;
            var span = center - ink.xMin * lifted;
            if (width <= 0f || span <= 0f) return false;

            // The scale that would bring the nearer ink edge inside its tack. A value of 1 or more
            // means the ink already clears.
            var shrink = Mathf.Min(right / width, left / span);
            if (shrink >= 1f) return false;

            // The floor keeps the title at least MinTitlePixels tall on screen, and the 0.98 adds
            // a small margin. For example, fontSize 40 and shrink 0.8 give 31.36; with a floor of
            // 26/(1·1) = 26, the size stays 31.36. Anything less than a 0.05 reduction counts as
            // no help.
            var floor = VoteCombatHostView.MinTitlePixels / Mathf.Max(0.01f, lifted * screenScale);
            var size = Mathf.Max(floor, label.fontSize * shrink * 0.98f);
            if (size >= label.fontSize - 0.05f) return false;

            // Only the maximum is lowered, and the minimum follows it down if needed, so
            // auto-sizing can still pick any size up to the new cap. The mesh is rebuilt at once
            // so the caller's re-measure sees the new glyphs.
            label.enableAutoSizing = true;
            label.fontSizeMax = size;
            label.fontSizeMin = Mathf.Min(label.fontSizeMin, size);
            label.ForceMeshUpdate(false, false);
            return true;
        }

        /// <summary>The name plaque in design space. Zero where there is none.</summary>
        private static Rect PlaqueRect(VoteCardView card)
        {
            // The plaque is taken to be the name label's parent rect. A zero pill width counts as
            // no plaque.
            if (card == null || card.NamePillWidth <= 0f || card.NameLabel == null) return default;
            var plaque = card.NameLabel.transform.parent as RectTransform;
            return plaque == null ? default : DesignRect(card, plaque, plaque.rect);
        }

        /// <summary>
        /// The title's own glyphs, in design space — the exact ink its size depends on, and the
        /// right box for making it fit. Zero when there is no title or it is hidden.
        /// </summary>
        private static Rect TitleInkRect(VoteCardView card)
        {
            var label = card != null && card.NamePillWidth > 0f ? card.NameLabel : null;
            if (label == null || !label.gameObject.activeInHierarchy) return default;
            // The mesh is forced up to date so the character info reflects the label's current
            // text and size.
            label.ForceMeshUpdate(false, false);
            var info = label.textInfo;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            var under = card.RectTransform;
            for (var i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                foreach (var corner in new[] { ch.bottomLeft, ch.topRight })
                {
                    // Each visible glyph's corners go from label space through world space into
                    // the card's local space, so the box is in the card's design units at lift 1.
                    var p = under.InverseTransformPoint(label.transform.TransformPoint(corner));
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
            }
            // No visible glyph leaves min above max, and that case returns an empty rect.
            return min.x > max.x ? default : Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>A local rect mapped into the designed card's own metric space.</summary>
        private static Rect DesignRect(VoteCardView card, RectTransform piece, Rect local)
        {
            var self = card.RectTransform;
            // Mapping both corners and then re-ordering them keeps the result a valid min/max rect
            // even when the transform chain flips an axis.
            Vector2 min = self.InverseTransformPoint(piece.TransformPoint(local.min));
            Vector2 max = self.InverseTransformPoint(piece.TransformPoint(local.max));
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        /// <summary>
        /// Where the tacks go: centred on the plaque, spread as far as the card's edge and the
        /// corner tab allow, and pushed clear of the title's ink when they land on the plaque.
        /// </summary>
        public static PinSpot PinSpotFor(Rect tab, Rect plaque, Rect ink,
            float lifted, float halfWidth, float screenScale = 1f)
        {
            // Converts screen-pixel clearances into design units. Screen scales under 0.05 are
            // clamped so the factor stays finite.
            var screen = 1f / Mathf.Max(0.05f, screenScale);
            var air = PinGlyphAir;
            var hasPlaque = plaque.width > 0f;
            var plaqueCenter = hasPlaque ? plaque.center.x * lifted : 0f;
            var plaqueHalf = hasPlaque ? plaque.width * lifted / 2f : 0f;
            // room is how far a tack may go from the plaque centre: the half-width less edge
            // clearance, minus the plaque's own off-centre shift, and with a tab, no further than
            // the tab's right edge plus clearance allows.
            var room = halfWidth - PinEdgeAir * screen - Mathf.Abs(plaqueCenter);
            if (tab.width > 0f)
                room = Mathf.Min(room,
                    plaqueCenter - tab.xMax * lifted - air - PinTabAir * screen);
            var spread = Mathf.Min(PinSpread * halfWidth, room);

            // The tacks count as on the plaque when their outer edge (spread minus air) stays
            // PinPlaqueLap inside the plaque's half-width. Without a plaque they always go to the
            // corners.
            var onPlaque = hasPlaque && spread - air < plaqueHalf - PinPlaqueLap;
            if (onPlaque && ink.width > 0f)
            {
                // On the plaque, the spread widens until both tacks clear the ink by the floor. It
                // is capped at room, though it never shrinks below the first spread. Example:
                // halfWidth 300 at screenScale 1 gives room 272 and spread 198. A 500-wide plaque
                // makes that on-plaque (186 < 246). Ink ±200 needs a reach of 224, so spread
                // becomes 224 and stays on the plaque (212 < 246).
                var floor = air + PinGlyphAir * screen;
                var reach = Mathf.Max(ink.xMax * lifted - plaqueCenter,
                    plaqueCenter - ink.xMin * lifted) + floor;
                spread = Mathf.Min(Mathf.Max(spread, reach), Mathf.Max(spread, room));
                // Widening can push the tacks past the plaque's edge, so the test is repeated with
                // the new spread.
                onPlaque = spread - air < plaqueHalf - PinPlaqueLap;
            }
            return new PinSpot(plaqueCenter, spread, onPlaque);
        }

        /// <summary>
        /// On the plaque the tacks ride its top edge; otherwise they sit at the card's top corners.
        /// </summary>
        public static float PinY(VoteCardMetrics metrics, float lifted, float halfHeight, bool onPlaque)
        {
            // On the plaque, the tacks are centred PinRimInset below the pill's top edge at the
            // lifted scale. At the corners, they sit PinInset.y below the card's top edge.
            return onPlaque && metrics != null
                ? (metrics.PillCenterY + metrics.PillHeight / 2f) * lifted - PinRimInset
                : halfHeight - VoteCombatBoardDockLayout.PinInset.y * lifted;
        }

        private Sprite HeaderDark => art != null && art.HeaderDark != null
            ? art.HeaderDark : kit.BannerDark;

        public void Show()
        {
            if (disposed) return;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// The timer is taken down first so timerStanding and the phase timer are reset before the
        /// object goes inactive.
        /// </summary>
        public void Hide()
        {
            if (disposed) return;
            TakeTimerDown();
            gameObject.SetActive(false);
        }

        /// <summary>Idempotent. Nothing here may outlive the window it rendered.</summary>
        public void Dispose()
        {
            // disposed is set before any teardown work, so a re-entrant call or the OnDestroy that
            // follows DestroyObject finds it already set and skips ahead.
            if (disposed) return;
            disposed = true;
            TakeTimerDown();
            Localization.OnLocaleChanged -= HandleLocaleChanged;
            KillAllTweens();
            if (gameObject != null) DestroyObject(gameObject);
            LetStrokes();
        }

        /// <summary>
        /// Releases the stroke hold taken in Create. The flag makes a second call from OnDestroy a
        /// no-op.
        /// </summary>
        private void LetStrokes()
        {
            if (!holdsStrokes) return;
            holdsStrokes = false;
            VoteCombatPortraitStroke.Let();
        }

        /// <summary>
        /// Localised strings are resolved while the board model is built, so a full re-render of
        /// the last state is how new text reaches the screen.
        /// </summary>
        public void RefreshLocalizedText()
        {
            if (disposed) return;
            if (LastState != null) Render(LastState);
        }

        private void HandleLocaleChanged()
        {
            RefreshLocalizedText();
        }

        /// <summary>
        /// Destroy defers removal to the end of the frame and only works in play mode. Outside play
        /// mode Unity needs DestroyImmediate.
        /// </summary>
        private static void DestroyObject(GameObject go)
        {
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        /// <summary>
        /// Groups created here never take input, because the host fills the window.
        /// </summary>
        private static CanvasGroup NewGroup(GameObject go)
        {
            var group = go.AddComponent<CanvasGroup>();
            group.interactable = false;
            // The host fills the window — it must never swallow its own buttons.
            group.blocksRaycasts = false;
            return group;
        }

        /// <summary>
        /// Executing and Outcome are the docked phases. Every other phase shows the full voting
        /// board.
        /// </summary>
        public static bool IsDockedPhase(VoteCombatPhase phase)
        {
            return phase == VoteCombatPhase.Executing || phase == VoteCombatPhase.Outcome;
        }

        public void Render(VoteCombatHostViewState state)
        {
            if (disposed || state == null) return;
            LastState = state;

            // NewDeal is a whole-board event. Capture the old model before replacing it.
            var previousTurn = board.Turn;
            var next = builder.BuildBoard(state);
            // A board that still has turn 0 and no player cards is diffed as null, so a first
            // render or an empty board is compared against nothing.
            var diff = VoteCombatBoardDiff.Compute(
                board.Turn > 0 || board.PlayerCards.Count > 0 ? board : null, next);
            board = next;

            // The measured canvas feeds both layouts. The board layout also gets the TV inset of
            // the safe size and knows whether a ghost ribbon row must be reserved.
            var canvasSize = ApplySafeArea(out var safeSize);
            layout = VoteCombatBoardLayout.Compute(canvasSize, next.RowCount,
                TvSafeArea.Inset(safeSize, options.IsTelevision),
                next.HasGhosts && ghostRibbon != null);
            dockLayout = VoteCombatBoardDockLayout.Compute(safeSize, options.IsTelevision,
                next.RowCount);

            var dock = IsDockedPhase(next.Phase);
            // The first render never counts as a dock change, because docked is still null. docked
            // is updated before UpdateCountdown runs, since the countdown reads it to hide the
            // timer while docked.
            var dockChanged = docked.HasValue && docked.Value != dock;
            docked = dock;

            // Order matters. Chrome fills BannerSize and places the timer holder from the new
            // layout. Columns must exist before the executing card is raised. The callout is
            // presented before its pool is laid, and the pool is only shown while CalloutCard is
            // non-null.
            ApplyChrome(next);
            ApplyColumns(next, dock, dockChanged);
            ApplyDockFades(dock, dockChanged);
            ApplyCallout(next, dock);
            LayCalloutPool(dockLayout);
            ApplyRoomCode();
            UpdateCountdown(state.Countdown);

            // A new turn means a new board: pops still pending from the last one are dropped.
            if (next.Turn != previousTurn) pendingPops.Clear();

            if (diff.IsNewDeal) PlayDeal(diff.Dealt);

            // One sound per card that crossed its activation threshold, and one per card that fell
            // back below it.
            for (var i = 0; i < diff.ActivationMet.Count; i++)
                VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.ActivationMet);
            for (var i = 0; i < diff.ActivationLost.Count; i++)
                VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.ActivationLost);

            // Circles that just filled wait here until the vote that filled them arrives.
            foreach (var crossed in diff.NewlyFilledCircles) pendingPops[crossed.Key] = crossed.Value;
        }

        public void UpdateCountdown(VoteCombatCountdownState countdown)
        {
            if (disposed || timerHolder == null) return;
            // The timer shows only for an open countdown with a positive duration on the undocked
            // board. The holder's active state is set even when the phase timer is then taken down
            // because the layout is missing or the view is hidden.
            var show = countdown != null && !countdown.Closed
                && countdown.DurationSeconds > 0f && docked != true;
            VoteCombatUiFactory.SetActive(timerHolder, show);
            if (!show || dockLayout == null || !IsVisible)
            {
                TakeTimerDown();
                return;
            }

            timerStanding = true;
            // Live size includes the holder's punch scale, so the phase timer tracks the punch.
            // TimerViewportRect uses the unscaled size.
            var liveSize = Vector2.Scale(timerHolder.sizeDelta, timerHolder.localScale);
            phaseTimer.Show(TimerPlace(liveSize), countdown.DisplaySeconds);
        }

        private void TakeTimerDown()
        {
            // The phase timer's Hide runs only once per Show, thanks to timerStanding.
            if (!timerStanding) return;
            timerStanding = false;
            phaseTimer.Hide();
        }

        internal RectTransform TimerHolder => timerHolder;
        public bool TimerVisible => timerHolder != null && timerHolder.gameObject.activeSelf;

        /// <summary>Where the timer stands on the host canvas, for the voice room to avoid.</summary>
        public Rect? TimerViewportRect
        {
            get
            {
                if (!TimerVisible || dockLayout == null) return null;
                return TimerPlace(timerHolder.sizeDelta);
            }
        }

        private Rect TimerPlace(Vector2 size)
        {
            // The holder rect is taken as centred on its anchored position and mapped into
            // viewport space by the dock layout.
            return dockLayout.ToViewport(new Rect(timerHolder.anchoredPosition - size / 2f, size));
        }

        public void OnAllVotedCollapse()
        {
            if (disposed) return;
            PunchTimer();
            // The flash plays only with motion on and the view visible. The timer punch and
            // drumroll always run, though the punch is only a scale reset without motion.
            if (motion && IsVisible) GridScreenFlash.Play(CollapseFlashColor, CollapseFlashSeconds);
            VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.CollapseDrumroll);
        }

        public void OnVoteChanged(string cardId, int delta)
        {
            // A null id or a zero delta is ignored.
            if (disposed || cardId == null || delta == 0) return;

            if (delta < 0)
            {
                // A withdrawn vote takes its pending pop with it, or the next vote pops a circle
                // the count no longer fills.
                pendingPops.Remove(cardId);
                VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.VoteRemoved);
                return;
            }

            // The pitch climbs with the highest circle filled.
            var ordinal = 0;
            if (pendingPops.TryGetValue(cardId, out var crossed))
            {
                pendingPops.Remove(cardId);
                if (cards.TryGetValue(cardId, out var popped)) popped.PopCircles(crossed);
                foreach (var n in crossed) ordinal = Math.Max(ordinal, n);
            }
            else
            {
                // Tests and any caller that never saw the current model — count what is on it.
                var model = board.CardOf(cardId);
                // With nothing pending, the ordinal is the current filled count minus one. Three
                // filled gives 2, and none gives 0 rather than −1.
                if (model != null) ordinal = Math.Max(0, CountFilled(model) - 1);
            }
            VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.VoteIn, VoteCombatSfxCues.VoteInPitch(ordinal));
        }

        public IEnumerator ShowCallout(VoteCombatCallout callout)
        {
            if (disposed || callout == null) yield break;

            // Speed is floored at 0.25, so every wait divided by it lasts at most four times its
            // base length.
            var speed = Mathf.Max(0.25f, options.CombatSpeed());
            var text = options.Text;
            switch (callout.Kind)
            {
                case VoteCombatCalloutKind.CombatBegins:
                    // The very first cue: a warning before anyone attacks.
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.CardCalloutEnemy);
                    yield return beatCallout.Play(
                        text.Format("voteCombat.host.combatBegins"),
                        CombatBeginsSeconds, speed, motion);
                    break;
                case VoteCombatCalloutKind.NewTurn:
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.NewTurn);
                    yield return beatCallout.Play(
                        text.Format("voteCombat.host.newTurn", ("turn", callout.Turn)), 1f, speed, motion);
                    break;
                case VoteCombatCalloutKind.CardCallout:
                {
                    var model = board.CardOf(callout.CardId);
                    // A card no longer on the board ends the coroutine with no sound.
                    if (model == null) yield break;
                    VoteCombatSfxCues.PlayCue(sfx, callout.Side == CombatSide.Enemy
                        ? VoteCombatSfxCue.CardCalloutEnemy : VoteCombatSfxCue.CardCalloutPlayer);
                    PresentCallout(model, true);
                    // Waits 1.15/speed seconds of real time, so the wait ignores Time.timeScale,
                    // and the card stays up after the coroutine ends.
                    yield return new WaitForSecondsRealtime(BannerEndFraction / speed);
                    break;
                }
                default: // Victory / Defeat / Fled — the standard title band.
                    // Any other kind (Victory, Defeat, Fled, EnemiesFled) goes to ShowTitle, which
                    // ends at once for kinds it does not know.
                    yield return ShowTitle(callout.Kind, speed);
                    break;
            }
        }

        /// <summary>The title band on screen and the title it shows, until its fade begins.</summary>
        private CutsceneTitleMenu shownTitleMenu;
        /// <summary>
        /// Set only between showing the band and starting its fade. ReleaseAbandonedTitle compares
        /// it with the band's label text.
        /// </summary>
        private string shownTitle;
        /// <summary>
        /// Smallest on-screen height, in pixels, that FitTitleBetweenPins may shrink the callout
        /// title to.
        /// </summary>
        public const float MinTitlePixels = 26f;

        private IEnumerator ShowTitle(VoteCombatCalloutKind kind, float speed)
        {
            var text = options.Text;
            string title;
            string subtitle = null;
            switch (kind)
            {
                case VoteCombatCalloutKind.Victory:
                    title = text.Format("voteCombat.host.victoryTitle");
                    subtitle = text.Format("voteCombat.host.victorySubtitle");
                    break;
                case VoteCombatCalloutKind.Defeat:
                    title = text.Format("voteCombat.host.defeatTitle");
                    subtitle = text.Format("voteCombat.host.defeatSubtitle");
                    break;
                case VoteCombatCalloutKind.Fled:
                    title = text.Format("voteCombat.host.fledTitle");
                    subtitle = text.Format("voteCombat.host.fledSubtitle");
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.FleeHorn);
                    break;
                case VoteCombatCalloutKind.EnemiesFled:
                    // The enemies fled, not the party.
                    title = text.Format("voteCombat.host.enemiesFledTitle");
                    subtitle = text.Format("voteCombat.host.enemiesFledSubtitle");
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.FleeHorn);
                    break;
                default:
                    yield break;
            }

            // The load task is polled once per frame. A faulted or cancelled load, or a null
            // result, falls back to the beat banner holding the title.
            var load = CutsceneTitleMenu.GetOrInstantiateAsync();
            while (!load.IsCompleted) yield return null;
            var menu = load.Status == TaskStatus.RanToCompletion ? load.Result : null;
            if (menu == null)
            {
                // The band could not load: the banner carries the title instead.
                yield return beatCallout.Play(title, TitleHoldSeconds, speed, motion);
                yield break;
            }

            // Tracking starts after Show, so a teardown during the 2.95/speed-second hold fades
            // this title. Tracking is cleared before the fade, so teardown then leaves the band's
            // own fade alone.
            menu.Show(title, subtitle, 0.75f);
            shownTitleMenu = menu;
            shownTitle = title;

            // Hold the band, then let it fade.
            yield return new WaitForSecondsRealtime(2.95f / speed);

            shownTitleMenu = null;
            shownTitle = null;
            yield return menu.FadeOutAndWait(CardCalloutHoldSeconds);
        }

        /// <summary>Presents a card as the callout without its entrance animation. False when the
        /// card is not on the board.</summary>
        public bool PresentCardCallout(string cardId)
        {
            // Looks the card up on the current board, so it only works for ids present in the last
            // render.
            var card = board.CardOf(cardId);
            if (card == null || disposed) return false;
            PresentCallout(card, false);
            return true;
        }

        /// <summary>Settled cards so a stage can pin a vignette to them by name. Null when absent.</summary>
        public VoteCardView CardView(string cardId)
        {
            return cardId != null && cards.TryGetValue(cardId, out var view) ? view : null;
        }

        private Vector2 ApplySafeArea()
        {
            return ApplySafeArea(out _);
        }

        private Vector2 ApplySafeArea(out Vector2 canvasSize)
        {
            // A canvas that has not been laid out yet (1 unit or less on either axis) is treated
            // as the reference resolution. The TV inset then shrinks the safe root equally from
            // every edge.
            canvasSize = MeasureCanvas();
            if (canvasSize.x <= 1f || canvasSize.y <= 1f) canvasSize = ReferenceResolution;
            var inset = TvSafeArea.Inset(canvasSize, options.IsTelevision);
            safeRoot.offsetMin = inset;
            safeRoot.offsetMax = -inset;
            return TvSafeArea.SafeSize(canvasSize, options.IsTelevision);
        }

        private Vector2 MeasureCanvas()
        {
            // An owned overlay canvas converts its screen-sized rect into design units with the
            // same match weighting as its scaler. A parented view uses its rect as given.
            var size = root.rect.size;
            return canvas != null
                ? VoteCombatBoardLayout.CanvasSizeFor(size, ReferenceResolution, MatchWidthOrHeight)
                : size;
        }

        private void OnRectTransformDimensionsChange()
        {
            // Only the owned canvas follows screen resizes. The flag defers the work to
            // LateUpdate, so several size events in one frame cause at most one re-render.
            if (canvas != null) canvasResized = true;
        }

        private void LateUpdate()
        {
            if (!canvasResized) return;
            canvasResized = false;
            if (disposed || LastState == null || dockLayout == null) return;
            var laid = dockLayout.CanvasSize;
            var now = MeasureCanvas();
            // Changes under 0.5 units on both axes are ignored, so rounding jitter does not
            // trigger a full re-render.
            if (Mathf.Abs(now.x - laid.x) < ResizeTolerance && Mathf.Abs(now.y - laid.y) < ResizeTolerance) return;
            Render(LastState);
        }

        private void ApplyChrome(VoteCombatBoardViewModel next)
        {
            var layout = this.layout;
            // Both banners take the wider of the two verbs' widths, so attack and block banners
            // always match. BannerSize keeps that shared size.
            var width = Mathf.Max(BannerWidthFor(playerBannerText, next.AttackBannerText, layout),
                BannerWidthFor(enemyBannerText, next.BlockBannerText, layout));
            var bannerSize = new Vector2(width, layout.BannerSize.y);
            BannerSize = bannerSize;
            PlaceBanner(playerBanner, playerBannerText, layout.BannerCenter(CombatSide.Player),
                bannerSize, HeaderLight, next.AttackBannerText);
            PlaceBanner(enemyBanner, enemyBannerText, layout.BannerCenter(CombatSide.Enemy),
                bannerSize, HeaderDark, next.BlockBannerText);
            PlaceHeaderShadow(playerBannerShadow, layout.BannerCenter(CombatSide.Player), bannerSize, HeaderLight);
            PlaceHeaderShadow(enemyBannerShadow, layout.BannerCenter(CombatSide.Enemy), bannerSize, HeaderDark);
            if (timerHolder != null)
                VoteCombatUiFactory.Place(timerHolder, layout.TimerCenter, VoteCombatBoardLayout.TimerSize);

            if (ghostRibbon != null)
            {
                VoteCombatUiFactory.SetActive(ghostLegend, false);
                VoteCombatUiFactory.SetActive(ghostRibbon, next.HasGhosts);
                if (next.HasGhosts)
                {
                    // Ribbon path: 54 high, a 44 face (54 less RailDrawnReach), and an inset of
                    // 52. The ribbon reports its measured size, its width is capped at the
                    // layout's legend width, and the label's left edge moves past the icon by 56.7
                    // plus 52.
                    var height = 54f;
                    var faceDiameter = height - VoteCombatHostView.RailDrawnReach;
                    var inset = faceDiameter + 8f;
                    var height2 = ghostRibbon.Show(next.GhostLegendText, layout.GhostLegendCenter,
                        height, 260f, layout.GhostLegendWidth - inset);
                    ghostRibbon.RectTransform.sizeDelta = new Vector2(Mathf.Min(layout.GhostLegendWidth, height2.x + inset), height);
                    var tagWidth = ghostRibbon.RectTransform.sizeDelta.x;
                    var iconInset = height * 1.05f;
                    var labelRect = ghostRibbon.Label.rectTransform;
                    labelRect.offsetMin = new Vector2(iconInset + inset, labelRect.offsetMin.y);

                    // Reads art.Ink without a null check. This branch runs only with a ghost
                    // ribbon, which Build creates only when art is set.
                    ghostLegendIcon.ShowPortrait(VoteCombatPortraitResolver.GhostPortrait(null), art.Ink,
                        faceDiameter, Color.white, kit.BadgeFill,
                        VoteCombatHostView.GhostIconInk / faceDiameter, kit.GhostPortraitMaterial);
                    ghostLegendIcon.RectTransform.anchoredPosition =
                        new Vector2(-tagWidth / 2f + iconInset + faceDiameter / 2f - 6f, 0f);
                    // Both are moved to the end so the icon draws over the ribbon art and the
                    // ribbon over its siblings in the chrome.
                    ghostLegendIcon.transform.SetAsLastSibling();
                    ghostRibbon.transform.SetAsLastSibling();
                }
                return;
            }

            // The no-art fallback keeps its own line — it has no plaque to measure.
            VoteCombatUiFactory.SetActive(ghostLegend, next.HasGhosts);
            if (next.HasGhosts)
            {
                var height = 54f;
                var faceDiameter = height - VoteCombatHostView.RailDrawnReach;
                var width2 = layout.GhostLegendWidth;
                // Fallback path: with width w the icon is centred at −w/2 + 29.7 + 22, and the
                // text spans from 8 past the icon's right edge to 29.7 inside the right end, 46
                // high.
                var iconInset = height * 0.55f;
                VoteCombatUiFactory.Place(ghostLegend.rectTransform,
                    layout.GhostLegendCenter, new Vector2(width2, height));
                VoteCombatUiFactory.SetSliceMultiplier(ghostLegend,
                    VoteCardView.SliceFor(kit.BannerDark, height));
                ghostLegendIcon.ShowPortrait(VoteCombatPortraitResolver.GhostPortrait(null),
                    kit.GhostTint, faceDiameter, Color.white, kit.CircleFill, 0.09f, kit.GhostPortraitMaterial);
                var iconCenter = -width2 / 2f + iconInset + faceDiameter / 2f;
                ghostLegendIcon.RectTransform.anchoredPosition = new Vector2(iconCenter, 0f);
                var textLeft = iconCenter + faceDiameter / 2f + 8f;
                var textRight = width2 / 2f - iconInset;
                VoteCombatUiFactory.Place(ghostLegendText.rectTransform,
                    new Vector2((textLeft + textRight) / 2f, 0f),
                    new Vector2(textRight - textLeft, height - 8f));
                VoteCombatScriptFont.SetText(ghostLegendText, kit.BodyFont, next.GhostLegendText);
            }
        }

        private void PlaceHeaderShadow(Image shadow, Vector2 center, Vector2 size, Sprite header)
        {
            if (shadow == null) return;
            // A shadow built from the drawn header shadow is laid with the header's slice and the
            // art's padding. Any other shadow gets the generic padded placement.
            if (art != null && art.HeaderShadow != null && shadow.sprite == art.HeaderShadow)
            {
                VoteCombatBoardShadow.Lay(shadow, center, size, VoteCardView.SliceFor(header, size.y),
                    art.PieceShadowPad, VoteCombatBoardShadow.Offset);
                return;
            }
            PlaceShadow(shadow, center, size, 14f);
        }

        private static void PlaceShadow(Image shadow, Vector2 center, Vector2 size, float inset)
        {
            if (shadow == null) return;
            // The shadow grows by 52 minus twice the inset on each axis and drops 6 units. With
            // the header's inset of 14 that is 24 wider and taller.
            var extra = 52f - 2f * inset;
            VoteCombatUiFactory.Place(shadow.rectTransform, center + new Vector2(0f, -6f), size + new Vector2(extra, extra));
        }

        /// <summary>The share of the banner's height that its slanted ends take.</summary>
        public const float BannerEndFraction = 1.15f;

        /// <summary>The width the larger verb needs, and so the width both banners take.</summary>
        internal Vector2 BannerSize { get; private set; }

        private float BannerWidthFor(TMPro.TextMeshProUGUI label, string text, VoteCombatBoardLayout l)
        {
            var height = l.BannerSize.y;
            var minimum = l.BannerSize.x;
            if (label == null || string.IsNullOrEmpty(text)) return minimum;

            // The display face is chosen for the text first, because the measured width depends on
            // the face and its letter spacing.
            var face = VoteCombatBoardPlaque.SetDisplayText(label, kit.BodyFont, art, text,
                VoteCombatBoardPlaque.DisplayFallbackDilate(text),
                0.2f);
            var cyrillic = art != null && face != null && face == art.CyrillicLettering;
            label.characterSpacing = cyrillic ? 1.5f
                : face != kit.BodyFont ? 2f : 0f;
            // Measured at the full 50 size with auto-sizing off and no wrap limit, then
            // auto-sizing is restored for PlaceBanner. For example, 300 wide text in an 80-high
            // banner needs 300 + 92 = 392, clamped between the layout minimum and the card width
            // less 4.
            label.enableAutoSizing = false;
            label.fontSize = 50f;
            var width = label.GetPreferredValues(label.text, 10000f, height).x;
            label.enableAutoSizing = true;
            return Mathf.Clamp(width + height * BannerEndFraction, minimum,
                Mathf.Max(minimum, l.CardWidth - 4f));
        }

        private void PlaceBanner(Image banner, TMPro.TextMeshProUGUI label, Vector2 center,
            Vector2 size, Sprite sprite, string text)
        {
            VoteCombatUiFactory.Place(banner.rectTransform, center, size);
            VoteCombatUiFactory.SetSliceMultiplier(banner, VoteCardView.SliceFor(sprite, size.y));
            // The lettering's optical centre is below the glyph centre, so the anchor takes a
            // small lift rather than the label's middle.
            var labelCenter = new Vector2(0f, 2f);
            // The label box leaves out the slanted ends (size.y × 1.15 of the width) and takes 80%
            // of the height.
            VoteCombatUiFactory.Place(label.rectTransform, labelCenter,
                new Vector2(size.x - size.y * BannerEndFraction, size.y * 0.8f));
            var face = VoteCombatBoardPlaque.SetDisplayText(label, kit.BodyFont, art, text,
                VoteCombatBoardPlaque.DisplayFallbackDilate(text),
                0.2f);
            var cyrillic = art != null && face != null && face == art.CyrillicLettering;
            label.characterSpacing = cyrillic ? 1.5f
                : face != kit.BodyFont ? 2f : 0f;
            // Runs after the face and spacing are set, because both change where the ink falls.
            VoteCombatHostView.CentreOnInk(label, labelCenter);
        }

        /// <summary>
        /// Moves the title so its own glyphs sit on the middle of the box. Side bearings make the
        /// glyph box leak to one side; the ink centre is where the word actually stands.
        /// </summary>
        public static void CentreOnInk(TMPro.TMP_Text label, Vector2 home)
        {
            if (label == null) return;
            // Reset to home first so repeated calls do not add up their drifts.
            label.rectTransform.anchoredPosition = home;
            label.ForceMeshUpdate(false, false);
            TMPro.TMP_TextInfo info = label.textInfo;
            if (info == null) return;
            var left = float.MaxValue;
            var right = float.MinValue;
            for (var i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                left = Mathf.Min(left, ch.bottomLeft.x);
                right = Mathf.Max(right, ch.topRight.x);
            }
            if (left > right) return;

            // Moves the label by the gap between its box centre and its ink centre, limited to 0.6
            // of the font size either way. For example, at size 50 a 40-unit drift is clamped to
            // 30.
            var drift = label.rectTransform.rect.center.x - (left + right) / 2f;
            drift = Mathf.Clamp(drift, -label.fontSize * 0.6f, label.fontSize * 0.6f);
            label.rectTransform.anchoredPosition = home + new Vector2(drift, 0f);
        }

        private void ApplyColumns(VoteCombatBoardViewModel next, bool dock, bool dockChanged)
        {
            // One set across both sides, so a card id kept in either column keeps its view. Ids
            // seen in neither are gathered first, because the dictionary cannot change while being
            // enumerated.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            ApplyColumn(next.PlayerCards, CombatSide.Player, playerColumn, seen, dock, dockChanged);
            ApplyColumn(next.EnemyCards, CombatSide.Enemy, enemyColumn, seen, dock, dockChanged);

            var gone = new List<string>();
            foreach (var pair in cards) if (!seen.Contains(pair.Key)) gone.Add(pair.Key);
            foreach (var id in gone)
            {
                var view = cards[id];
                cards.Remove(id);
                if (view != null)
                {
                    view.KillTweens();
                    DestroyObject(view.gameObject);
                }
            }

            // The executing card draws over everything else on the board, its column included.
            if (next.ExecutingCardId != null && cards.TryGetValue(next.ExecutingCardId, out var executing))
            {
                // The executing card goes last in its column, and its column moves above the other
                // one. Together this draws it over every other card.
                executing.transform.SetAsLastSibling();
                var column = executing.transform.parent;
                var other = column == playerColumn ? enemyColumn : playerColumn;
                if (column.GetSiblingIndex() < other.GetSiblingIndex())
                    column.SetSiblingIndex(other.GetSiblingIndex());
            }
        }

        private void ApplyColumn(IReadOnlyList<VoteCardViewModel> models, CombatSide side, RectTransform column,
            HashSet<string> seen, bool dock, bool dockChanged)
        {
            var boardColumn = layout.Column;
            var rail = dockLayout;
            for (var row = 0; row < models.Count; row++)
            {
                var model = models[row];
                seen.Add(model.CardId);
                // Views are created only for ids without a live view, so a re-render reuses each
                // card's view and its tweens.
                if (!cards.TryGetValue(model.CardId, out var view) || view == null)
                {
                    view = VoteCardView.Create(column, kit, options.PortraitResolver, options.Text, motion);
                    view.name = "VoteCard_" + model.CardId;
                    view.HpRings = HpRingOf;
                    VoteCombatBoardCardDecor.Attach(view, kit, motion);
                    cards[model.CardId] = view;
                }

                // Docked cards use the rail's metrics and rail slot. Otherwise the board column's
                // metrics and card slot are used. dockChanged is passed on with the new home.
                if (dock)
                {
                    view.Apply(model, rail.RailMetrics, rail.Scale, rail.RailWidth, VoteCardViewMode.Rail);
                    view.SetHome(rail.RailCenter(side, row), dockChanged);
                }
                else
                {
                    view.Apply(model, boardColumn.Metrics, boardColumn.Scale, layout.CardWidth, VoteCardViewMode.Board);
                    view.SetHome(layout.CardCenter(side, row), dockChanged);
                }

                if (view.TryGetComponent<VoteCombatBoardCardDecor>(out var decor)) decor.Apply(view, true);
                // Sibling index follows the row, except for the executing card, whose last-sibling
                // spot is set afterwards by ApplyColumns.
                if (model.Overlay != VoteCardOverlayState.Executing) view.transform.SetSiblingIndex(row);
            }
            if (dock) UniformRailNames(models);
        }

        /// <summary>Every name in a rail takes the smallest size among them, floored.</summary>
        private void UniformRailNames(IReadOnlyList<VoteCardViewModel> models)
        {
            // For example, rail name sizes of 40, 32 and 38 give 32, which is raised to the 36
            // floor, so every name is capped at 36. With no views the sizes are left alone.
            var size = float.MaxValue;
            foreach (var model in models)
                if (cards.TryGetValue(model.CardId, out var view) && view != null)
                    size = Mathf.Min(size, view.RailNameFontSize);
            if (size == float.MaxValue) return;

            size = Mathf.Max(size, RailSharedNameFloor);
            foreach (var model in models)
                if (cards.TryGetValue(model.CardId, out var view) && view != null)
                    view.CapRailNameSize(size);
        }

        private void ApplyDockFades(bool dock, bool dockChanged)
        {
            // Fades animate only on an actual dock change with motion on. Otherwise alphas jump
            // straight to their targets.
            var animate = motion && dockChanged;
            if (topScrim != null && dockLayout != null)
            {
                var d = dockLayout;
                var top = d.CanvasSize.y / 2f;
                // The scrim reaches TopScrimReach past the cluster's bottom, and the share above
                // the hold line stays at full alpha. For example, a 1080-high canvas with the
                // cluster bottom at 300 gives reach 390 and a hold fraction of 280/390 ≈ 0.72.
                var reach = top - d.ClusterBottomY + TopScrimReach;
                topScrim.rectTransform.sizeDelta = new Vector2(0f, reach);
                topScrim.HoldFraction = Mathf.Max(0f, top - d.ClusterBottomY + TopScrimHoldBelow) / Mathf.Max(1f, reach);
                LayCalloutPool(d);
                scrimFade = Fade(scrimGroup, dock ? 1f : 0f, animate, scrimFade, gameObject);
            }
            // Chrome and scrim cross over: docked hides the banners and legend and shows the
            // scrim. Undocked does the reverse.
            chromeFade = Fade(chrome, dock ? 0f : 1f, animate, chromeFade, gameObject);
        }

        internal Image CalloutPool => calloutPool;

        private void LayCalloutPool(VoteCombatBoardDockLayout d)
        {
            if (calloutPool == null || d == null) return;
            // The pool covers the callout area made 4% wider and is shown only while the callout
            // card stands.
            var halfWidth = d.CalloutWidth * 1.04f / 2f;
            var area = Rect.MinMaxRect(-halfWidth, d.CalloutBottomY, halfWidth, d.CalloutTopY);
            var shown = CalloutCard != null;
            VoteCombatUiFactory.SetActive(calloutPool, shown);
            if (!shown) return;

            const float stretch = 1.1428572f;
            // Padding is the edge hold plus the feather reach stretched by the same factor. The
            // slice multiplier works out to one over that factor, so the sprite's border widens to
            // match.
            var pad = CalloutPoolHold + CalloutPoolReach * stretch;
            VoteCombatUiFactory.SetSliceMultiplier(calloutPool, 44f / (44f * stretch));
            VoteCombatUiFactory.Place(calloutPool.rectTransform, area.center,
                area.size + new Vector2(2f * pad, 2f * pad));
        }

        private static Tween Fade(CanvasGroup group, float to, bool animate, Tween running, GameObject link)
        {
            if (group == null) return null;
            // A running fade is left to finish when the new call is not animated, and replaced
            // when it is. A call that does not animate, or that is already at the target, sets the
            // alpha directly and returns null.
            if (running != null && running.IsActive())
            {
                // A standing fade finishes on its own unless a new one replaces it.
                if (!animate) return running;
                running.Kill();
            }
            if (!animate || Mathf.Approximately(group.alpha, to))
            {
                group.alpha = to;
                return null;
            }
            // Runs on unscaled time and is linked to the host object, so it dies with it.
            return group.DOFade(to, DockFadeSeconds).SetUpdate(true).SetLink(link);
        }

        private void ApplyCallout(VoteCombatBoardViewModel next, bool dock)
        {
            // The callout shows the executing card only while docked. Its entrance animates only
            // when the card differs from the one already called out, so repeated renders of one
            // execution do not replay it.
            var executing = dock && next.ExecutingCardId != null ? next.CardOf(next.ExecutingCardId) : null;
            if (executing != null)
            {
                PresentCallout(executing,
                    motion && !string.Equals(executing.CardId, calloutCardId, StringComparison.Ordinal));
                return;
            }

            if (calloutCardId == null) return;
            calloutCardId = null;
            calloutTween?.Kill();
            calloutTween = null;
            // Without motion, or with the holder already hidden, it hides at once. Otherwise it
            // fades over 0.21s.
            if (!motion || !calloutHolder.gameObject.activeSelf)
            {
                calloutHolder.gameObject.SetActive(false);
                return;
            }
            calloutTween = calloutGroup.DOFade(0f, DockFadeSeconds * 0.7f)
                .SetUpdate(true).SetLink(gameObject)
                .OnComplete(() =>
                {
                    // The completion checks calloutCardId again, so a callout presented during the
                    // fade is not hidden.
                    if (calloutHolder != null && calloutCardId == null)
                        calloutHolder.gameObject.SetActive(false);
                });
        }

        private void PresentCallout(VoteCardViewModel card, bool animate)
        {
            // Before the first Render there is no dock layout, so one is computed at the reference
            // resolution for the current board's rows.
            var dock = dockLayout ?? VoteCombatBoardDockLayout.Compute(ReferenceResolution,
                options.IsTelevision, board.RowCount);
            PresentMain(card, animate, dock);
        }

        private void PresentMain(VoteCardViewModel card, bool animate, VoteCombatBoardDockLayout dock)
        {
            calloutCardId = card.CardId;
            calloutHolder.gameObject.SetActive(true);
            calloutHolder.anchoredPosition = dock.CalloutCenter;
            var shown = WithActorTab(WithoutBadge(card));
            // The card is shown with its badge removed and, for player cards, its actor's portrait
            // on the corner tab. Pins are placed after Apply because they measure the freshly
            // laid-out title. Cords follow because they read the pins' positions.
            calloutCard.Apply(shown, dock.CalloutMetrics, dock.CalloutScale, dock.CalloutWidth, VoteCardViewMode.Callout);
            calloutCard.SetHome(Vector2.zero, false);
            if (calloutCard.TryGetComponent<VoteCombatBoardCardDecor>(out var decor)) decor.Apply(calloutCard, false);
            PlacePins(calloutPins, dock, calloutCard, dock.CalloutScale, 1f);
            PlaceCords(calloutCords, calloutPins, calloutHolder, dock);
            LayCalloutPool(dock);

            calloutTween?.Kill();
            calloutTween = null;
            if (!animate || !motion)
            {
                calloutGroup.alpha = 1f;
                calloutHolder.localScale = Vector3.one;
                return;
            }

            // Entrance: the holder grows from 78% with an overshoot over 0.25s while its group
            // fades in over 0.15s.
            calloutGroup.alpha = 0f;
            calloutHolder.localScale = Vector3.one * 0.78f;
            calloutTween = DOTween.Sequence()
                .Append(calloutHolder.DOScale(1f, CardCalloutInSeconds).SetEase(Ease.OutBack))
                .Join(calloutGroup.DOFade(1f, 0.15f))
                .SetUpdate(true).SetLink(gameObject);
        }

        private void ApplyRoomCode()
        {
            if (roomCode == null) return;
            // The room code is read from the options' callback on every render. A missing callback
            // or an empty code hides the plaque.
            var code = options.RoomCode?.Invoke();
            if (string.IsNullOrEmpty(code))
            {
                roomCode.Hide();
                return;
            }

            var height = VoteCombatBoardLayout.RoomCodeSize.y;
            const float scale = 0.88f;
            // Width is the larger of the minimum and the code's preferred width, times 0.88. When
            // docked, only the x position comes from the dock layout; y stays at the board
            // position.
            var width = Mathf.Max(VoteCombatBoardLayout.RoomCodeSize.x, roomCode.PreferredWidth(code, height)) * scale;
            var center = layout.RoomCodeCenter(width);
            if (docked == true && dockLayout != null)
                center = new Vector2(dockLayout.RoomCodeCenterX(width), center.y);
            roomCode.Show(code, center, height, scale, motion, VoteCombatBoardLayout.RoomCodeSize.x);
        }

        /// <summary>The callout card wears no badge.</summary>
        public static VoteCardViewModel WithoutBadge(VoteCardViewModel card)
        {
            // Returns the same instance when there is nothing to hide. Otherwise a copy is made,
            // since the board model is not changed.
            if (card == null || card.Badge == VoteCardBadgeKind.Hidden) return card;
            return Copy(card, card.Pictogram, VoteCardBadgeKind.Hidden, null);
        }

        /// <summary>
        /// A player card wears its actor's portrait on the pictogram's corner tab.
        /// A card already carrying a corner portrait keeps it.
        /// </summary>
        public VoteCardViewModel WithActorTab(VoteCardViewModel card)
        {
            // Only player cards with a pictogram and no corner portrait of their own get a tab. A
            // key that is empty or "empty" leaves the card as it is.
            if (card == null || card.Pictogram == null || card.Pictogram.CornerPortraitKey != null
                || card.Side != CombatSide.Player) return card;
            var key = ActorPortraitKey(card);
            if (string.IsNullOrEmpty(key) || string.Equals(key, "empty",
                    StringComparison.Ordinal)) return card;
            var pictogram = new VoteCardPictogram(card.Pictogram.Rows, key);
            return Copy(card, pictogram, card.Badge, card.BadgeNumber);
        }

        private static VoteCardViewModel Copy(VoteCardViewModel card, VoteCardPictogram pictogram,
            VoteCardBadgeKind badge, int? badgeNumber)
        {
            // Every field is carried over except pictogram, badge and badge number, which come
            // from the arguments. The argument before Sentence is passed as null.
            return new VoteCardViewModel(card.CardId, card.DefId, card.Side,
                card.Kind, card.IsAuto, card.Row, card.SlotNumber, card.Name,
                card.HeaderPortraitKey, card.Circles, card.VoteCount,
                card.RequiredVotes, card.Capacity, card.Met, card.Blocked, card.Overlay,
                badge, badgeNumber, card.ActorId, card.RepresentativeVoterId,
                card.Face, card.FaceRichText, pictogram, null, card.Sentence);
        }

        /// <summary>
        /// The portrait that stands for this card: its own header or corner portrait, else its
        /// representative voter's, else its actor's. "empty" when there is none.
        /// </summary>
        private string ActorPortraitKey(VoteCardViewModel card)
        {
            // Lookup order: header portrait, corner portrait, then, if a state has been rendered,
            // the representative voter's portrait, falling back to the actor's only when there is
            // no voter id.
            if (card == null) return "empty";
            if (!string.IsNullOrEmpty(card.HeaderPortraitKey)) return card.HeaderPortraitKey;
            if (card.Pictogram?.CornerPortraitKey != null) return card.Pictogram.CornerPortraitKey;
            if (LastState != null)
            {
                if (card.RepresentativeVoterId != null)
                    return LastState.PortraitKeyOf(card.RepresentativeVoterId);
                if (card.ActorId != null) return LastState.PortraitKeyOf(card.ActorId);
            }
            return "empty";
        }

        public IReadOnlyList<Rect> CoverViewportRects()
        {
            var rects = new List<Rect>();
            // Empty until the first Render has produced both layouts.
            if (dockLayout == null || layout == null) return rects;
            var dock = dockLayout;
            if (IsDocked)
            {
                // Docked: every rail card, and the callout card while it stands.
                for (var row = 0; row < board.PlayerCards.Count; row++)
                    rects.Add(dock.ToViewport(DrawnRailRect(dock, CombatSide.Player, row)));
                for (var row = 0; row < board.EnemyCards.Count; row++)
                    rects.Add(dock.ToViewport(DrawnRailRect(dock, CombatSide.Enemy, row)));
                if (CalloutCard != null) rects.Add(dock.ToViewport(CalloutRect(dock)));
                return rects;
            }

            // On the board: every card as drawn, overhangs included.
            foreach (var side in new[] { CombatSide.Player, CombatSide.Enemy })
            {
                var column = side == CombatSide.Player ? board.PlayerCards : board.EnemyCards;
                for (var row = 0; row < column.Count; row++)
                    rects.Add(dock.ToViewport(DrawnCardRect(side, row, column[row])));
            }
            return rects;
        }

        /// <summary>A rail card's spot, grown by how far its drawing reaches past it.</summary>
        public static Rect DrawnRailRect(VoteCombatBoardDockLayout dock, CombatSide side, int row)
        {
            // For example, a rail spot of 200×100 grows to 220×120, with 10 added on every side.
            var spot = dock.RailRect(side, row);
            return Rect.MinMaxRect(spot.xMin - RailDrawnReach, spot.yMin - RailDrawnReach,
                spot.xMax + RailDrawnReach, spot.yMax + RailDrawnReach);
        }

        /// <summary>Where the callout card stands on the docked board.</summary>
        public static Rect CalloutRect(VoteCombatBoardDockLayout dock)
        {
            // The callout's full width and vertical span on the docked board, without the pins,
            // cords or pool around it.
            return Rect.MinMaxRect(-dock.CalloutWidth / 2f, dock.CalloutBottomY,
                dock.CalloutWidth / 2f, dock.CalloutTopY);
        }

        private Rect DrawnCardRect(CombatSide side, int row, VoteCardViewModel card)
        {
            var spot = layout.CardRect(side, row);
            var column = layout.Column;
            // The delegated corner adds the same overhang as the pictogram's own.
            var corner = card.Pictogram?.CornerPortraitKey != null ? CornerPlaqueReach(side, row) : 0f;
            var pill = Mathf.Max(column.PillOverhang, corner);
            var strip = card.IsAuto || card.Circles.Count > 0 ? column.StripOverhang : 0f;
            return Rect.MinMaxRect(spot.xMin, spot.yMin - strip, spot.xMax, spot.yMax + pill);
        }

        /// <summary>The combatant's current hp as a status ring.</summary>
        public VoteCombatHpRing HpRingOf(string combatantId)
        {
            // With no rendered state the ring is built from null.
            return VoteCombatHpRing.For(LastState != null ? LastState.CombatantOf(combatantId) : null);
        }

        /// <summary>
        /// Adds one cover rect per card column while voting is on the board. False when the
        /// board is hidden, docked or not laid out yet.
        /// </summary>
        public bool TryGetVotingCover(List<Rect> into)
        {
            // Nothing is added when the view is hidden, docked or not laid out, and the method
            // reports false.
            if (into == null || !IsVisible || IsDocked || layout == null || dockLayout == null)
                return false;
            AddColumnCover(into, CombatSide.Player, board.PlayerCards);
            AddColumnCover(into, CombatSide.Enemy, board.EnemyCards);
            return true;
        }

        private void AddColumnCover(List<Rect> into, CombatSide side, IReadOnlyList<VoteCardViewModel> cards)
        {
            // Each column becomes one rect: the union of its cards' drawn rects, mapped to
            // viewport space. An empty column adds nothing.
            if (cards.Count <= 0) return;
            var drawn = DrawnCardRect(side, 0, cards[0]);
            for (var row = 1; row < cards.Count; row++)
            {
                var next = DrawnCardRect(side, row, cards[row]);
                drawn = Rect.MinMaxRect(Mathf.Min(drawn.xMin, next.xMin), Mathf.Min(drawn.yMin, next.yMin),
                    Mathf.Max(drawn.xMax, next.xMax), Mathf.Max(drawn.yMax, next.yMax));
            }
            into.Add(dockLayout.ToViewport(drawn));
        }

        private void PlayDeal(IReadOnlyList<string> dealt)
        {
            for (var i = 0; i < dealt.Count; i++)
            {
                if (!cards.TryGetValue(dealt[i], out var view) || view == null) continue;
                // Cards flick in 0.06s apart in dealt order. The first card, or every card without
                // motion, plays its flick sound at once.
                var delay = i * 0.06f;
                var enemy = view.Model != null && view.Model.Side == CombatSide.Enemy;
                view.PlayFlickIn(delay, new Vector2(enemy ? FlickDistance : -FlickDistance, 0f));
                if (!motion || delay <= 0f)
                {
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.CardFlick);
                    continue;
                }
                // Delayed cues are linked to the host and tracked in scheduled. Each one removes
                // itself when killed, including after it has played, so KillAllTweens can cancel
                // the ones not yet played.
                var cue = DOVirtual.DelayedCall(delay, () =>
                    VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.CardFlick)).SetLink(gameObject);
                cue.OnKill(() => scheduled.Remove(cue));
                scheduled.Add(cue);
            }
        }

        private void KillAllTweens()
        {
            // Kill() fires OnKill synchronously, which removes itself from the list — copy first.
            var pending = new List<Tween>(scheduled);
            scheduled.Clear();
            foreach (var tween in pending) tween?.Kill();
            // Fades out a title band left standing by a ShowTitle coroutine that was cut off.
            ReleaseAbandonedTitle();
            foreach (var card in cards.Values) if (card != null) card.KillTweens();
            if (calloutCard != null) calloutCard.KillTweens();
            chromeFade?.Kill();
            scrimFade?.Kill();
            calloutTween?.Kill();
            timerTween?.Kill();
            // Every tween field is nulled, so later calls start fresh instead of trying to kill
            // dead tweens.
            chromeFade = scrimFade = calloutTween = timerTween = null;
            if (beatCallout != null) beatCallout.Hide();
        }

        private void BuildTimer(RectTransform parent, IVoteCombatPhaseTimer timer)
        {
            if (timer == null) return;
            phaseTimer = timer;
            // Only a bare holder for the timer's position — the designed pill is its own ring.
            timerHolder = VoteCombatUiFactory.Rect("TimerHolder", parent);
            timerHolder.gameObject.SetActive(false);
        }

        private void PunchTimer()
        {
            if (timerHolder == null) return;
            // The scale is reset before punching again, so punches that overlap do not build on a
            // half-finished scale.
            timerTween?.Kill();
            timerHolder.localScale = Vector3.one;
            if (!motion) return;
            timerTween = timerHolder
                .DOPunchScale(Vector3.one * VoteCombatHostView.TimerPunch, TimerPunchSeconds, 6, 0.6f)
                .SetUpdate(true).SetLink(gameObject);
        }

        /// <summary>How far one of a row's pictogram portrait corners lands past that card's own box.</summary>
        private float CornerPlaqueReach(CombatSide side, int row)
        {
            var column = layout.Column;
            var height = column.Metrics.DesignHeight;
            // The corner's side is 37% of the card height, kept between 40 and 84. Since 0.06 +
            // 0.94 = 1, the reach past the box works out to side × (0.5 − CornerPlaqueInset.y) at
            // the column scale, and never goes below 0.
            var designSide = Mathf.Clamp(height * 0.37f, 40f, 84f);
            var designReach = height / 2f - designSide * VoteCardView.CornerPlaqueInset.y
                - designSide / 2f + designSide * 0.06f
                + designSide * 0.94f;
            return Mathf.Max(0f, designReach - height / 2f) * column.Scale;
        }

        private static int RowOf(IReadOnlyList<VoteCardViewModel> column, string cardId)
        {
            // A linear search with ordinal string equality. It returns −1 when the id is not in
            // the column.
            for (var i = 0; i < column.Count; i++) if (column[i].CardId == cardId) return i;
            return -1;
        }

        private static int CountFilled(VoteCardViewModel model)
        {
            var n = 0;
            foreach (var circle in model.Circles) if (circle.IsFilled) n++;
            return n;
        }

        internal int ScheduledCueCount => scheduled.Count;

        // ---- fields ------------------------------------------------------------------------

        private readonly Dictionary<string, VoteCardView> cards = new Dictionary<string, VoteCardView>(StringComparer.Ordinal);

        /// <summary>Newly-filled circles announced by the last render, popped when the vote that filled them arrives.</summary>
        private readonly Dictionary<string, IReadOnlyList<int>> pendingPops = new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);

        private readonly List<Tween> scheduled = new List<Tween>();
        private VoteCombatHostViewOptions options;
        private VoteCombatUiKit kit;
        private VoteCardViewBuilder builder;
        private IVoteCombatSfx sfx;
        private bool motion;
        private bool disposed;
        private bool holdsStrokes;
        /// <summary>
        /// Starts as the empty model, so the first Render's diff and OnVoteChanged's lookups have a
        /// board to read.
        /// </summary>
        private VoteCombatBoardViewModel board = VoteCombatBoardViewModel.Empty;

        /// <summary>
        /// Set only when Create built its own overlay canvas. It switches canvas measuring and
        /// resize re-renders.
        /// </summary>
        private Canvas canvas;
        private bool canvasResized;
        private const float ResizeTolerance = 0.5f;
        /// <summary>
        /// The scaler's design resolution. It is also the fallback size for an unmeasured canvas
        /// and for a callout presented before any render.
        /// </summary>
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        private RectTransform root;
        private RectTransform safeRoot;
        private RectTransform playerColumn;
        private RectTransform enemyColumn;
        private Image playerBanner;
        private Image enemyBanner;
        private TMPro.TextMeshProUGUI playerBannerText;
        private TMPro.TextMeshProUGUI enemyBannerText;
        private Image ghostLegend;
        private TMPro.TextMeshProUGUI ghostLegendText;
        private VoteCircleView ghostLegendIcon;
        private VoteCombatBoardPlaque ghostRibbon;
        private Image playerBannerShadow;
        private Image enemyBannerShadow;
        private RectTransform timerHolder;
        private IVoteCombatPhaseTimer phaseTimer;
        private bool timerStanding;
        private Tween timerTween;
        private VoteCombatBoardArt art;
        private VoteCombatBoardRoomCode roomCode;

        public static readonly Vector2 PinShadowOffset = new Vector2(3f, -5f);
        private Image[] calloutPins;
        private Image[] calloutCords;
        private CanvasGroup scrimGroup;
        private Image calloutPool;
        private VoteCombatBoardScrim topScrim;
        private Tween scrimFade;
        private RectTransform calloutLayer;
        private VoteCombatBannerCallout beatCallout;
        private CanvasGroup chrome;
        private RectTransform calloutHolder;
        private CanvasGroup calloutGroup;
        private VoteCardView calloutCard;
        /// <summary>
        /// Id of the card being called out. Null means no callout, or one that is fading out.
        /// </summary>
        private string calloutCardId;
        private Tween chromeFade;
        private Tween calloutTween;
        /// <summary>
        /// Null until the first Render. A change is reported only between two rendered states.
        /// </summary>
        private bool? docked;
        private VoteCombatBoardLayout layout;
        private VoteCombatBoardDockLayout dockLayout;

        public static readonly Color CollapseFlashColor = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// Covers destruction without Dispose. The same flags keep the locale unsubscription and
        /// the stroke release from running twice.
        /// </summary>
        private void OnDestroy()
        {
            disposed = true;
            Localization.OnLocaleChanged -= HandleLocaleChanged;
            KillAllTweens();
            LetStrokes();
        }
    }
}
