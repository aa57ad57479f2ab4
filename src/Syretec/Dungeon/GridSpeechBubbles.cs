using System;
using System.Collections.Generic;
using System.Text;
using Syretec.ReadingPrompt;
using TMPro;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Speech bubbles over the speakers on the grid stage: passing lines that time out,
    /// and typed lines that wait for the camera to settle before they show.
    /// </summary>
    public sealed class GridSpeechBubbles : MonoBehaviour, IGridDialogueBubblePresenter, IGridNodeSpeech
    {
        /// <summary>How long a passing bubble stays up.</summary>
        public const float PassingSeconds = 20f;

        /// <summary>The Player, saying her thought (loudly) for a few beats.</summary>
        public const float SaidAloudSeconds = 4f;

        PromptUIHandler prompt;
        SpeechBubbleLayer layer;
        PromptStageReader stage;
        Func<string, string> nameOf;
        int generation;

        readonly Dictionary<string, Speech> speeches = new Dictionary<string, Speech>(StringComparer.Ordinal);
        readonly RevealLoopSound revealLoop = new RevealLoopSound();
        readonly List<string> ids = new List<string>();
        readonly List<Rect> others = new List<Rect>();
        readonly List<Rect> clear = new List<Rect>();

        /// <summary>
        /// Raised with the speaker's id when a bubble is dropped because its speaker
        /// was lost from the stage or could no longer be placed.
        /// </summary>
        public event Action<string> Lost;

        /// <summary>Create one of these layers for these plans.</summary>
        public static GridSpeechBubbles Create(PromptUIHandler prompt, PromptStageReader stage,
            Func<string, string> nameOf = null)
        {
            SpeechBubbleLayer laid = prompt != null ? prompt.Bubbles : null;
            if (laid == null || stage == null)
            {
                return null;
            }
            // An empty clone of the prompt's bubble layer, so these bubbles never share views with
            // the prompt's own.
            SpeechBubbleLayer held = laid.CloneEmpty("GridSpeechBubbles");
            GridSpeechBubbles grid = held.gameObject.AddComponent<GridSpeechBubbles>();
            grid.prompt = prompt;
            grid.layer = held;
            grid.stage = stage;
            grid.nameOf = nameOf;
            held.gameObject.SetActive(true);
            return grid;
        }

        /// <summary>The Live bubble a speaker holds, or null.</summary>
        public SpeechBubbleView ViewOf(string speakerId)
        {
            // A null id is looked up as the empty string, which Say and Speak never store, so it
            // always misses.
            return speeches.TryGetValue(speakerId ?? string.Empty, out Speech held) ? held.View : null;
        }

        /// <summary>What a speaker is showing right now, or null.</summary>
        public string TextOf(string speakerId)
        {
            // ViewOf returning non-null proves the key exists, so the indexer cannot throw here; a
            // null id gives a null view first.
            return ViewOf(speakerId) != null ? speeches[speakerId].Line.Text : null;
        }

        /// <summary>What a speaker IS named right now, or null.</summary>
        public string NameOf(string speakerId)
        {
            return ViewOf(speakerId) != null ? speeches[speakerId].Line.SpeakerName : null;
        }

        public void CollectFootprints(List<Rect> into)
        {
            foreach (Speech speech in speeches.Values)
            {
                if (speech.View != null)
                {
                    into.Add(speech.View.Footprint);
                }
            }
        }

        /// <summary>
        /// Show a Live bubble, replacing any the speaker already
        /// holds -- but only when the text really changed: the same words
        /// again only restart the bubble's time.
        /// </summary>
        public void ShowOrReplace(string entityId, string text, bool richText, bool byPlayer)
        {
            Say(entityId, text, PassingSeconds, richText, byPlayer ? BubbleStyle.FirstPerson : BubbleStyle.Beside);
        }

        /// <summary>
        /// <para>A thought spoken -- the Player after pressing Assist.</para>
        /// <para>
        /// When a typed line of hers is still showing, her thought is not shown.
        /// </para>
        /// </summary>
        public void SayAloud(string playerId, string text)
        {
            // A typed line (no Seconds) wins over a passing thought; the thought is dropped, not
            // queued.
            if (speeches.TryGetValue(playerId ?? string.Empty, out Speech held)
                && !held.Line.Seconds.HasValue)
            {
                return;
            }
            Say(playerId, text, SaidAloudSeconds, false, BubbleStyle.Beside, Literal(nameOf?.Invoke(playerId)));
        }

        /// <seealso cref="SayAloud" />
        /// <param name="richText">Whether the text's rich-text tags are kept rather than shown literally.</param>
        public void Say(string speakerId, string text, float seconds, bool richText, BubbleStyle style,
            string speakerName = null)
        {
            if (string.IsNullOrEmpty(speakerId) || string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            string rendered = richText ? text : Literal(text);

            // Same words on a live timed bubble only restart the clock; an untimed typed line is
            // always replaced.
            if (speeches.TryGetValue(speakerId, out Speech running)
                && running.Line.Seconds.HasValue
                && running.View != null
                && running.Line.Text == rendered)
            {
                running.Line.Restart(seconds);
                return;
            }

            Dismiss(speakerId);
            Speech fresh = Begin(new GridSpeechLine(
                speakerId, rendered, speakerName, seconds, true, style));
            // A Say line that fits nowhere is removed again, so no viewless entry stays behind.
            if (!Present(fresh, true))
            {
                speeches.Remove(speakerId);
            }
        }

        /// <summary>
        /// Type a line over the head of whoever is speaking it, once the camera has settled.
        /// `placed` says whether it showed, so you are never left waiting on a room that stayed silent.
        /// revealLoopSoundKey, when given, starts the reading-aloud loop once the line shows; the loop
        /// plays only while any bubble still has letters to come.
        /// </summary>
        public void Speak(string speakerId, string text, string speakerName, string revealLoopSoundKey, Action<bool> placed)
        {
            SpeakTyped(new GridSpeechLine(speakerId, text, speakerName, null, false, BubbleStyle.OverHead), revealLoopSoundKey, placed);
        }

        /// <summary>
        /// A thought spoken, the same way — bubbled beside, shown literally,
        /// and carrying the Player's own name.
        /// </summary>
        public void SpeakAloud(string playerId, string text, string revealLoopSoundKey, Action<bool> placed)
        {
            SpeakTyped(new GridSpeechLine(
                playerId, Literal(text), Literal(nameOf?.Invoke(playerId)), null, true, BubbleStyle.Beside), revealLoopSoundKey, placed);
        }

        /// <summary>
        /// Whether the speaker's words are still arriving — the page's accessor, surfaced on the presenter so a caller holding only the port can ask.
        /// </summary>
        public bool IsTyping(string speakerId)
        {
            SpeechBubbleView view = ViewOf(speakerId);
            return view != null && view.Words.IsRevealing;
        }

        public void Dismiss(string entityId)
        {
            if (string.IsNullOrEmpty(entityId) || !speeches.TryGetValue(entityId, out Speech held))
            {
                return;
            }
            speeches.Remove(entityId);
            if (held.View != null)
            {
                layer.Return(held.View);
            }
            held.View = null;
        }

        static readonly char[] Openers = { '<', '{' };

        /// <summary>
        /// Show a line's words as they are: a zero-width space after every tag opener
        /// keeps the text from being read as rich-text markup.
        /// </summary>
        public static string Literal(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOfAny(Openers) < 0)
            {
                return text;
            }
            // Eight extra chars is only a starting capacity; the builder grows for more openers.
            StringBuilder safe = new StringBuilder(text.Length + 8);
            foreach (char letter in text)
            {
                safe.Append(letter);
                if (letter == '<' || letter == '{')
                {
                    // The zero-width space breaks up any tag or brace sequence without changing
                    // what is drawn.
                    safe.Append('\u200B');
                }
            }
            return safe.ToString();
        }

        void SpeakTyped(GridSpeechLine line, string revealLoopSoundKey, Action<bool> placed)
        {
            // The old bubble goes first, even when the new line turns out blank, so a blank Speak
            // still silences the speaker.
            Dismiss(line.SpeakerId);
            if (string.IsNullOrEmpty(line.SpeakerId) || PromptPlannedLine.IsBlank(line.Text))
            {
                // Callers always hear back, so nobody is left waiting on a line that never shows.
                placed?.Invoke(false);
                return;
            }
            // Begin runs before the coroutine so the generation is enrolled before anything can
            // say to or lose this speaker during the wait.
            Speech speech = Begin(line);
            StartCoroutine(SpeakWhenStill(speech, revealLoopSoundKey, placed));
        }

        /// <summary>
        /// Enroll a generation before anything else can reach this speaker --
        /// SpeakWhenStill yields while the camera settles, and the speaker can be
        /// said to again, or lost, while it waits.
        /// </summary>
        Speech Begin(GridSpeechLine line)
        {
            string id = line.SpeakerId;
            Speech speech = new Speech
            {
                Line = line,
                Generation = ++generation,
                KeepClear = () => KeepClearOf(id)
            };
            speeches[id] = speech;
            return speech;
        }

        System.Collections.IEnumerator SpeakWhenStill(Speech speech, string revealLoopSoundKey, Action<bool> placed)
        {
            string entityId = speech.Line.SpeakerId;
            yield return GridSpeechStage.SettleAfterCameraMove(stage, entityId);
            // The generation check drops this coroutine when the speaker was dismissed, lost or
            // given a newer line while the camera settled; the newer line owns the entry now, and
            // placed is never called for the stale one.
            if (!speeches.TryGetValue(entityId, out Speech current) || current.Generation != speech.Generation)
            {
                yield break;     // interrupted while the camera settled
            }
            // pop is true: only a bubble with no view yet pops in.
            bool shown = Present(speech, true);
            if (shown && !string.IsNullOrEmpty(revealLoopSoundKey))
            {
                revealLoop.Play(revealLoopSoundKey);
            }
            // A line that could not be placed leaves no entry behind, so Update and ViewOf never
            // see a speech without a view.
            if (!shown)
            {
                speeches.Remove(entityId);
            }
            placed?.Invoke(shown);
        }

        void OnDisable() { revealLoop.Stop(); }

        void OnDestroy() { revealLoop.Stop(); }

        void Update()
        {
            bool listening = false;
            RectTransform space = stage.Space;
            // Without a stage space the safe area falls back to a 1080-unit tall canvas.
            Rect safe = PromptGeometry.SafeArea(space != null ? space.rect.height : 1080f);
            ids.Clear();
            // Keys are copied first because Dismiss and Lose remove entries while iterating.
            ids.AddRange(speeches.Keys);
            foreach (string entityId in ids)
            {
                if (!speeches.TryGetValue(entityId, out Speech held) || held.View == null)
                {
                    continue;
                }
                Vector2? head = stage.TryHead(entityId, out Vector2 at) ? at : (Vector2?)null;
                // The timer runs on unscaled time so passing lines still expire while the game is
                // paused; missing-speaker time runs on game time.
                switch (held.Line.Tick(Time.unscaledDeltaTime, Time.deltaTime, head, safe, held.KeepClear))
                {
                    case GridSpeechStep.Expired:
                        Dismiss(entityId);
                        continue;
                    case GridSpeechStep.Lost:
                        Lose(entityId);
                        continue;
                    case GridSpeechStep.Shift:
                        held.View.Shift(held.Line.Shifted);
                        break;
                    case GridSpeechStep.Replace:
                        // A bubble that must move but fits nowhere counts as lost and raises Lost.
                        if (!Present(held, false))
                        {
                            Lose(entityId);
                            continue;
                        }
                        break;
                }
                // The loop sound keeps playing only while at least one surviving bubble still has
                // letters to reveal.
                listening |= held.View.Words.IsRevealing;
            }
            revealLoop.Tick(listening);
        }

        /// <summary>
        /// Lay, place and show a speech's current line near its speaker -- a Speak() line
        /// that arrived, a Say() line that replaces its own bubble, and a bubble that must
        /// replace itself because its speaker moved off its side.
        /// </summary>
        bool Present(Speech speech, bool pop)
        {
            if (!TryPlace(speech.Line, out BubblePlacement placement, out PromptPlannedLine line))
            {
                return false;
            }
            bool fresh = speech.View == null;
            bool timed = !speech.Line.Seconds.HasValue;
            // Only untimed (typed) bubbles carry their reveal across a re-present; shown and
            // revealing are read before Show rewrites the view.
            int shown = !fresh && timed ? speech.View.Words.ShownCount : 0;
            bool revealing = !fresh && timed && speech.View.Words.IsRevealing;
            // An existing view is reused when a bubble replaces itself, so its reveal state
            // survives.
            speech.View ??= layer.Take();
            speech.View.name = "Speech " + speech.Line.SpeakerId;
            speech.Line.Placed(placement);

            TMP_FontAsset font = PromptTextStyle.BodyFontFor(layer.Duper, line.Text);
            // The last argument marks a fallback font chosen because the layer's own font cannot
            // draw this text.
            speech.View.Show(placement, line, font, font != layer.Duper);
            if (fresh && pop)
            {
                speech.View.Pop();
            }
            // Timed bubbles and typed ones that had already finished show their full text at once;
            // only a typed line still mid-reveal resumes typing.
            if (!timed || (!fresh && !revealing))
            {
                speech.View.Finish();
            }
            else
            {
                speech.View.Words.Reveal(line.Text, null, shown);   // resumes from what was already shown.
            }
            return true;
        }

        /// <summary>The line's words and its place, where both fit somewhere -- or neither.</summary>
        bool TryPlace(GridSpeechLine said, out BubblePlacement placement, out PromptPlannedLine line)
        {
            placement = null;
            line = null;
            PromptStage now = stage.Read();
            PromptStageSpeaker speaker = now.Find(said.SpeakerId);
            if (speaker == null)
            {
                return false;
            }
            PromptSpeakerIdentity identity = new PromptSpeakerIdentity(
                said.SpeakerName ?? string.Empty,
                stage.RigOf(said.SpeakerId),
                null,
                null);
            PromptLinePlan plan = PromptLinePlanner.Single(said.Text, said.SpeakerId, identity, speaker);
            PromptPage page = PromptPageLayout.Lay(plan, prompt.MeasurerFor(said.Text), PromptHeightPolicy.Compact, now.CanvasHeight);
            PromptCapsuleBlock capsule = page.CapsuleOf(0);
            if (capsule == null)
            {
                return false;
            }
            line = plan[0];
            placement = GridSpeechLine.Place(page, capsule, speaker, now, OthersThan(said.SpeakerId), said.MustShow, said.Style);
            return placement != null;
        }

        /// <summary>Every footprint already in the room but the speaker's own bubble.</summary>
        List<Rect> OthersThan(string speakerId)
        {
            others.Clear();
            // The prompt's own bubbles are kept clear of too, not only this layer's.
            prompt.Bubbles.CollectFootprints(others);   // the prompt's own bubbles.
            foreach (Speech speech in speeches.Values)
            {
                if (speech.Line.SpeakerId != speakerId && speech.View != null)
                {
                    others.Add(speech.View.Footprint);
                }
            }
            return others;
        }

        IReadOnlyList<Rect> KeepClearOf(string speakerId)
        {
            clear.Clear();
            // KeepClear and OthersThan share buffers reused every call; callers must use the
            // result before the next call.
            clear.AddRange(stage.KeepClear());
            clear.AddRange(OthersThan(speakerId));
            return clear;
        }

        void Lose(string speakerId)
        {
            Dismiss(speakerId);
            Lost?.Invoke(speakerId);
        }

        sealed class Speech
        {
            public GridSpeechLine Line;
            public int Generation;
            public SpeechBubbleView View;
            public Func<IReadOnlyList<Rect>> KeepClear;
        }
    }

    /// <summary>
    /// One speaker's line and the patience it waits under: the seconds it lives
    /// (null -- for as long as its text takes the eyes) and how long its speaker
    /// may be missing before the bubble falls silent with it.
    /// </summary>
    public sealed class GridSpeechLine
    {
        float elapsed;
        float missing;

        public GridSpeechLine(string speakerId, string text, string speakerName, float? seconds, bool mustShow,
            BubbleStyle style)
        {
            SpeakerId = speakerId;
            Text = text;
            SpeakerName = speakerName;
            Seconds = seconds;
            MustShow = mustShow;
            Style = style;
        }

        public string SpeakerId { get; }
        public string Text { get; }
        public string SpeakerName { get; }
        public float? Seconds { get; private set; }
        public bool MustShow { get; }
        public BubbleStyle Style { get; }

        /// <summary>Where the line was placed, or null before it could be placed at all.</summary>
        public BubblePlacement Placement { get; private set; }

        /// <summary>How far the bubble has been carried past where it was placed.</summary>
        public Vector2 Shifted { get; private set; }

        /// <summary>The same thing said again: the timed line begins anew.</summary>
        public void Restart(float seconds)
        {
            Seconds = seconds;
            elapsed = 0f;
        }

        /// <summary>Records a successful placement.</summary>
        public void Placed(BubblePlacement placement)
        {
            Placement = placement;
            Shifted = Vector2.zero;
        }

        /// <summary>One frame of countdown, of sight, and of following.</summary>
        /// <returns>
        /// Expired when a timed line has run out, Lost when its speaker has been missing
        /// too long, Shift or Replace when the bubble must follow its speaker, otherwise Stay.
        /// </returns>
        public GridSpeechStep Tick(float realSeconds, float gameSeconds, Vector2? head, Rect safe,
            Func<IReadOnlyList<Rect>> keepClear)
        {
            // A timed line counts down even while its speaker is missing or not yet placed.
            if (Seconds.HasValue)
            {
                elapsed += realSeconds;
                if (elapsed >= Seconds.Value)
                {
                    return GridSpeechStep.Expired;
                }
            }
            if (!head.HasValue)
            {
                missing += gameSeconds;
                // About 0.12 s of game time missing is tolerated, so a one-frame gap in the head
                // position does not drop the bubble.
                return missing >= MaxMissing ? GridSpeechStep.Lost : GridSpeechStep.Stay;
            }
            missing = 0f;
            if (Placement == null)
            {
                // Before its first placement there is nothing to follow.
                return GridSpeechStep.Stay;
            }
            switch (BubbleFollow.Next(Placement, Shifted, head.Value, safe, keepClear, out Vector2 carry))
            {
                case BubbleFollowStep.Shift:
                    Shifted = carry;
                    return GridSpeechStep.Shift;
                case BubbleFollowStep.Replace:
                    return GridSpeechStep.Replace;
            }
            return GridSpeechStep.Stay;
        }

        const float MaxMissing = 0.12f;

        /// <summary>
        /// Where a line goes: clear of the others first; a line that must show then
        /// crowds them, then ignores them, and last tries again beside its speaker.
        /// </summary>
        public static BubblePlacement Place(PromptPage page, PromptCapsuleBlock capsule,
            PromptStageSpeaker speaker, PromptStage stage, IReadOnlyList<Rect> others, bool mustShow,
            BubbleStyle style)
        {
            PlaceRequest request;
            request.page = page;
            request.capsule = capsule;
            request.speaker = speaker;
            request.style = style;
            PromptStage on = stage.KeepingClear(others);
            BubblePlacement placement = Solve(on, false, ref request);
            // A line that need not show is only placed clear of the others, or not at all.
            if (placement != null || !mustShow)
            {
                return placement;
            }
            // Escalation: crowd the others, then ignore them entirely.
            placement = Solve(on, true, ref request) ?? Solve(stage, true, ref request);
            // FirstPerson never retries beside; any other style retries once as Beside, which then
            // stops, so the recursion is at most one level deep.
            if (placement != null || request.style == BubbleStyle.FirstPerson || request.style == BubbleStyle.Beside)
            {
                return placement;
            }
            return Place(request.page, request.capsule, request.speaker, stage, others, true, BubbleStyle.Beside);
        }

        static BubblePlacement Solve(PromptStage on, bool crowd, ref PlaceRequest request)
        {
            return BubblePlacementSolver.Solve(
                request.page, request.capsule, request.speaker, on, null, PromptPageMode.WhenNeeded, crowd, request.style).Placement;
        }

        struct PlaceRequest
        {
            public PromptPage page;
            public PromptCapsuleBlock capsule;
            public PromptStageSpeaker speaker;
            public BubbleStyle style;
        }
    }

    /// <summary>The stage's side of the conversation -- its rigs, its banners, its menu plate.</summary>
    public static class GridSpeechStage
    {
        /// <summary>
        /// A figure still visible is never "off the stage" --
        /// a layer that is finishing its final fade counts as drawn
        /// until it has actually let go.
        /// </summary>
        public const float DrawnAlphaMin = 0.1f;

        /// <summary>How long the stage must stay still before a line is placed against it.</summary>
        public const float CameraSettleHoldSeconds = 0.25f;

        /// <summary>
        /// The most a line is willing to wait on a camera that keeps moving to follow someone
        /// walking -- a stage that never settles is not the line's to wait for.
        /// </summary>
        public const float CameraSettleMaxSeconds = 2f;

        /// <summary>Waits until the speaker's stage has settled after a camera move, using the hold and the cap.</summary>
        public static System.Collections.IEnumerator SettleAfterCameraMove(PromptStageReader stage, string speakerId)
        {
            // Waits for 0.25 s of stillness but never more than 2 s in all.
            return stage.Settle(new[] { speakerId }, CameraSettleHoldSeconds, CameraSettleMaxSeconds);
        }

        /// <summary>The same stage lines open a page on, answering for the speakers that are there NOW.</summary>
        public static PromptStageReader Create(Func<GridCharacterVisualManager> visuals,
            Func<RectTransform> space, Action<List<Rect>> alsoKeepClear = null)
        {
            StageSpeakerLocator locator = new StageSpeakerLocator(id => RigOf(visuals(), id), true);
            List<Rect> hud = new List<Rect>();
            List<RectTransform> banners = new List<RectTransform>();
            return new PromptStageReader(
                locator,
                () => visuals()?.SpeakerIds(),
                id =>
                    {
                        GridCharacterVisualManager manager = visuals();
                        return manager != null && manager.TryGetSpeakerVisual(id, out GridCharacterVisual visual)
                            ? visual.CharacterId
                            : CharacterId.None;
                    },
                space,
                () =>
                    {
                        hud.Clear();
                        CollectHud(visuals(), space(), hud, banners);
                        alsoKeepClear?.Invoke(hud);
                        // A copy is returned because hud is reused for every read.
                        return hud.ToArray();
                    },
                true);
        }

        /// <summary>The speaker's Spine rig, only while a figure is actually there to stand over.</summary>
        /// <remarks>
        /// Where a figure is not drawn yet, not anymore, and not at all, the
        /// rig still holds the world position she left, and a bubble taken then is perfectly
        /// placeable, off somewhere the camera is not looking -- so the rig counts only while
        /// it is active and visible enough to carry a figure.
        /// </remarks>
        public static SpineUICharacterRepresentation RigOf(GridCharacterVisualManager visuals, string speakerId)
        {
            if (visuals == null
                || !visuals.TryGetSpeakerVisual(speakerId, out GridCharacterVisual visual)
                || !visual.isActiveAndEnabled)
            {
                return null;
            }
            SpineUICharacterRepresentation rig = visual.Representation as SpineUICharacterRepresentation;
            Spine.Unity.SkeletonGraphic graphic = rig != null && rig.spineUIAnimationController != null
                ? rig.spineUIAnimationController.skeletonGraphic
                : null;
            // A rig fading out still counts while its inherited alpha is above 0.1; below that the
            // speaker is treated as gone.
            return graphic != null && graphic.canvasRenderer.GetInheritedAlpha() > DrawnAlphaMin ? rig : null;
        }

        /// <summary>
        /// <para>Collects the frames bubbles must keep clear of: the dialogue menu's plate and every live overhead banner.</para>
        /// </summary>
        public static void CollectHud(
            GridCharacterVisualManager visuals, RectTransform space, List<Rect> into, List<RectTransform> banners)
        {
            if (space == null)
            {
                return;
            }
            // The menu plate is only kept clear while the menu shows.
            if (DialogueUIMenu.IsShowing && DialogueUIMenu.Instance.Plate != null)
            {
                into.Add(FrameRectOf(DialogueUIMenu.Instance.Plate, space));
            }
            if (visuals == null)
            {
                return;
            }
            banners.Clear();
            foreach (string speakerId in visuals.SpeakerIds())
            {
                if (visuals.TryGetSpeakerVisual(speakerId, out GridCharacterVisual visual)
                    && visual.isActiveAndEnabled
                    && visual.OverheadPanel != null)
                {
                    visual.OverheadPanel.CollectLiveBanners(banners);
                }
            }
            foreach (RectTransform banner in banners)
            {
                into.Add(FrameRectOf(banner, space));
            }
        }
        /// <summary>
        /// Shared corner buffer: FrameRectOf is not reentrant and assumes the main thread.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>Where a transform's own rect sits inside the page's stage.</summary>
        public static Rect FrameRectOf(RectTransform rect, RectTransform space)
        {
            return FrameRectOf(rect, rect.rect, space);
        }

        /// <summary>Where a rect of a given transform's frame sits inside the page's stage.</summary>
        public static Rect FrameRectOf(Transform owner, Rect local, RectTransform space)
        {
            CanvasPointMap map = CanvasPointMap.Across(owner, space);
            if (!map.IsValid)
            {
                // An owner that cannot be mapped into the space yields an empty rect.
                return Rect.zero;
            }
            // All four corners are mapped because a rotated or skewed owner makes the min/max pair
            // alone too small.
            Corners[0] = owner.TransformPoint(local.min);
            Corners[1] = owner.TransformPoint(local.max);
            Corners[2] = owner.TransformPoint(new Vector2(local.xMin, local.yMax));
            Corners[3] = owner.TransformPoint(new Vector2(local.xMax, local.yMin));
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (Vector3 corner in Corners)
            {
                Vector2 point = map.ToLocal(corner);
                xMin = Mathf.Min(xMin, point.x);
                xMax = Mathf.Max(xMax, point.x);
                yMin = Mathf.Min(yMin, point.y);
                yMax = Mathf.Max(yMax, point.y);
            }
            return PromptStageSpeaker.ToFrame(Rect.MinMaxRect(xMin, yMin, xMax, yMax), space.rect);
        }
    }

    /// <summary>
    /// Separates a speaker's head height into a slowly moving rest and the small motion
    /// on top of it, so a bubble rides only a bounded part of the body's bobbing.
    /// </summary>
    public struct HeadFollowFilter
    {
        /// <summary>How long her head takes to find a NEW rest.</summary>
        public const float RestSeconds = 1.5f;

        /// <summary>The most the bubble rides above or below the rest.</summary>
        public const float MaxRide = 0.12f;

        bool started;
        float rest;
        float elapsed;

        /// <summary>Advances the filter by one frame.</summary>
        /// <param name="headHeight">Where her head is, scene units up from her feet.</param>
        /// <param name="deltaTime">This frame's game time -- what the rest eases on.</param>
        /// <returns>How far above the rest the Bubble draws, clamped to MaxRide.</returns>
        public float Step(float headHeight, float deltaTime)
        {
            // The first sample becomes the rest itself, so the bubble starts with no ride at all.
            if (!started)
            {
                started = true;
                rest = headHeight;
                return 0f;
            }
            // A paused frame (deltaTime 0) leaves the rest untouched and also avoids dividing by a
            // zero elapsed.
            if (deltaTime > 0f)
            {
                elapsed += deltaTime;
                // Average-so-far for the first RestSeconds, then an exponential ease: with
                // deltaTime 0.02, frame 2 gives max(0.02/0.04, 1-e^(-0.0133)) = 0.5, so an early
                // rest settles fast instead of crawling from the first sample.
                float ease = Mathf.Max(deltaTime / elapsed, 1f - Mathf.Exp(-deltaTime / RestSeconds));
                rest += (headHeight - rest) * ease;
            }
            // The ride is bounded both ways: a head 0.5 above its rest still reports only 0.12.
            return Mathf.Clamp(headHeight - rest, -MaxRide, MaxRide);
        }
    }
}
