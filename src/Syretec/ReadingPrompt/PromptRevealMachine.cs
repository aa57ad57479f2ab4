using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt {
    /// <summary>
    /// Reveals a message's lines. A spoken line whose speaker is on stage pops as a bubble over the
    /// speaker. When the line ends, the bubble flies to the page, or it stays standing when there is no
    /// page. A speaker missing past <see cref="LeaveGrace"/> sends the line to the page. Other lines
    /// type straight on the page.
    /// </summary>
    public sealed class PromptRevealMachine {
        sealed class Line {
            public LineStage Stage;
            public float? Clip;
            public BubblePlacement? Bubble;
            public BubbleFlight? Flight;
            public float Tau;
            public bool SlotOpen;
            public bool Landed;
            public bool OnPage;
            public float Missing;
            public Vector2 Shift;
        }

        public enum LineStage { Waiting, Bubble, Page, Flight, Standing, Done }

        public const float LeaveGrace = 0.12f;

        readonly IPromptPage page;
        readonly IPromptBubbles bubbles;
        readonly Action<bool>? showPage;
        IPromptStageSource? stage;
        Func<IReadOnlyList<Rect>>? keepClear;
        PromptMessagePlan? message;
        Line[] lines = Array.Empty<Line>();

        public bool PageShown { get; private set; } = true;

        public PromptRevealMachine(IPromptPage page, IPromptBubbles bubbles, Action<bool>? showPage = null) {
            this.page = page;
            this.bubbles = bubbles;
            this.showPage = showPage;
        }

        /// <summary>The laid-out message the stages read page indices from.</summary>
        public PromptMessagePlan? Message => message;

        public bool IsTypingAny {
            get {
                for (int i = 0; i < lines.Length; i++) if (IsTyping(i)) return true;
                return false;
            }
        }

        /// <summary>The line's current stage; Waiting for an invalid line.</summary>
        public LineStage StageOf(int line) => Valid(line) ? lines[line].Stage : LineStage.Waiting;

        /// <summary>The bubble placement of a line; null for a page line or an invalid line.</summary>
        public BubblePlacement? BubbleOf(int line) => Valid(line) ? lines[line].Bubble : null;

        /// <summary>
        /// Starts a message. <paramref name="doneThrough"/> marks an already-revealed prefix: those lines
        /// go straight to Done and count as on the page.
        /// </summary>
        public void Begin(PromptMessagePlan plan, IPromptStageSource? onStage, int doneThrough = -1) {
            message = plan;
            stage = onStage;
            keepClear = onStage != null ? onStage.KeepClear : null;
            lines = new Line[plan?.Lines.Count ?? 0];
            for (int i = 0; i < lines.Length; i++) {
                bool done = i <= doneThrough;
                lines[i] = new Line { Stage = done ? LineStage.Done : LineStage.Waiting, OnPage = done };
            }
            bubbles.Prepare(plan!);
            bool wasShown = PageShown;
            PageShown = true;
            // Only a pageless message may start with its page hidden; every other message always
            // shows the page.
            if (!Pageless) {
                if (!wasShown) showPage?.Invoke(true);
                return;
            }
            PageShown = plan!.ShowsPage;
            showPage?.Invoke(PageShown);
        }

        /// <summary>
        /// The page rebuild: flights land, bubble lines move to the page unless the message is pageless,
        /// then the new plan takes over.
        /// </summary>
        public void Relaid(PromptMessagePlan plan) {
            Settle();
            // In a pageless message, bubbles stay where they are and keep their state across a
            // relayout.
            for (int i = 0; i < lines.Length && !Pageless; i++) {
                if (lines[i].Stage == LineStage.Bubble) MoveToPage(i);
            }
            message = plan;
        }

        /// <summary>A line begins: a bubble over its speaker when possible, else typing on the page.</summary>
        public void LineBegan(int line, float? clip) {
            if (!Valid(line)) return;
            EndOthers(line);
            var state = lines[line];
            state.Clip = clip;
            var planned = message!.Lines[line];
            // A line only becomes a bubble when its speaker is on stage and a placement resolves;
            // otherwise it types on the page and logs a warning.
            if (planned.Role is PromptLineRole.OnStage or PromptLineRole.Fallback && OnStage(planned.SpeakerId)) {
                state.Bubble = message.Resolve(line, stage!.Read());
                if (state.Bubble != null) {
                    state.Stage = LineStage.Bubble;
                    state.Missing = 0;
                    bubbles.Pop(line, state.Bubble, planned, clip);
                    return;
                }
                Debug.LogWarning(PromptMessagePlanner.FallbackLog(planned, message!.Page));
            }
            // Fall back: the line types on the page.
            StartOnPage(line, 0);
        }

        /// <summary>Shows a line on the page at once, fully written.</summary>
        public void ShowLine(int line) {
            if (!Valid(line)) return;
            EndOthers(line);
            EnsurePage();
            var state = lines[line];
            state.OnPage = true;
            page.OpenSlot(line);
            if (!message!.Lines[line].IsNarration) page.ShowCapsule(line, false);
            page.Finish(line);
            state.Stage = LineStage.Done;
        }

        /// <summary>A line ends: a bubble stands (pageless) or starts its flight; a page line finishes.</summary>
        public void LineEnded(int line) {
            if (!Valid(line)) return;
            var state = lines[line];
            switch (state.Stage) {
                case LineStage.Bubble:
                    if (Pageless) {
                        if (bubbles.IsTyping(line)) bubbles.Finish(line);
                        state.Stage = LineStage.Standing;
                        state.Missing = 0;
                        return;
                    }
                    bubbles.Finish(line);
                    // The flight is taken from the bubble's placement, so a line that ends in
                    // Bubble must already have one.
                    state.Flight = message!.FlightOf(state.Bubble!, state.Clip.HasValue);
                    state.Tau = 0;
                    state.Stage = LineStage.Flight;
                    Advance(line);
                    return;
                case LineStage.Page:
                    page.Finish(line);
                    state.Stage = LineStage.Done;
                    return;
            }
            // Every other stage: nothing to do.
        }

        /// <summary>Whether this line's text is still typing, in its bubble or on the page.</summary>
        public bool IsTyping(int line) {
            if (!Valid(line)) return false;
            switch (lines[line].Stage) {
                case LineStage.Bubble: return bubbles.IsTyping(line);
                case LineStage.Page: return page.IsTyping(line);
            }
            return false;
        }

        /// <summary>
        /// The hold after a line: 0.65 for a page line, else the bubble's own hold plus 0.6.
        /// </summary>
        public float HoldAfter(int line) {
            if (!Valid(line)) return 0.65f;
            var state = lines[line];
            if (state.Bubble == null || state.OnPage) return 0.65f;
            // The extra 0.6 gives time for the flight after the bubble's own hold.
            return state.Bubble.Hold(state.Clip.HasValue) + 0.6f;
        }

        public void Tick(float seconds) {
            for (int i = 0; i < lines.Length; i++) {
                EndIfTypedIn(i);
                var state = lines[i];
                if (state.Stage == LineStage.Bubble || state.Stage == LineStage.Standing) {
                    // While pageless, the bubble must be able to follow the speaker's head;
                    // otherwise the speaker only needs to be on stage.
                    if (Pageless ? Follow(i) : OnStage(message!.Lines[i].SpeakerId)) state.Missing = 0;
                    else {
                        state.Missing += seconds;
                        // A speaker absent for LeaveGrace in a row moves a typing bubble to the
                        // page or lands a standing one; any frame with the speaker present resets
                        // the count.
                        if (state.Missing >= LeaveGrace) {
                            if (state.Stage == LineStage.Bubble) MoveToPage(i);
                            else Land(i);
                        }
                    }
                    continue;
                }
                if (state.Stage != LineStage.Flight) continue;
                // A zero or negative tick leaves a flight where it is.
                if (seconds > 0) {
                    state.Tau += seconds;
                    Advance(i);
                }
            }
        }

        public void Settle() {
            for (int i = 0; i < lines.Length; i++) if (lines[i].Stage == LineStage.Flight) Land(i);
        }

        /// <summary>The reveal hides: settle, then — pageless — every bubble still up lands and the page is hidden.</summary>
        public void Hidden() {
            Settle();
            if (!Pageless) return;
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Stage == LineStage.Bubble || lines[i].Stage == LineStage.Standing) Land(i);
            }
            PageShown = false;
        }

        /// <summary>Pageless only: shows the page, moves typing bubbles to it and flies standing bubbles onto it.</summary>
        public void Dock() {
            if (!Pageless) return;
            EnsurePage();
            for (int i = 0; i < lines.Length; i++) {
                EndIfTypedIn(i);
                var state = lines[i];
                if (state.Stage == LineStage.Bubble) MoveToPage(i);
                else if (state.Stage == LineStage.Standing) {
                    bubbles.Finish(i);
                    if (state.Shift != Vector2.zero) bubbles.Follow(i, state.Shift = Vector2.zero);
                    state.Flight = message!.FlightOf(state.Bubble!, state.Clip.HasValue);
                    // Standing bubbles start their flight at the hold, so the slot opens on the
                    // first step instead of waiting again.
                    state.Tau = state.Flight.Curve.Hold;
                    state.Stage = LineStage.Flight;
                    Advance(i);
                }
            }
        }

        /// <summary>Completes everything at once: bubbles released, page complete, every line Done.</summary>
        public void CompleteAll() {
            if (message == null) return;
            bubbles.ReleaseAll();
            page.CompleteAll();
            foreach (var state in lines) state.Stage = LineStage.Done;
        }

        void EndOthers(int line) {
            for (int i = 0; i < lines.Length; i++) {
                // Beginning a line ends every other active line, lands any flights, and lands
                // standing bubbles, so only one line is active at a time.
                if (i != line && lines[i].Stage is LineStage.Bubble or LineStage.Page) LineEnded(i);
            }
            Settle();
            for (int i = 0; i < lines.Length; i++) {
                if (i != line && lines[i].Stage == LineStage.Standing) Land(i);
            }
        }

        // Pageless: a bubble that finished typing ends its line.
        void EndIfTypedIn(int line) {
            if (!Pageless || lines[line].Stage != LineStage.Bubble || bubbles.IsTyping(line)) return;
            LineEnded(line);
        }

        /// <summary>
        /// Types a line on the page, continuing after the <paramref name="shown"/> characters already written.
        /// </summary>
        void StartOnPage(int line, int shown) {
            EnsurePage();
            var state = lines[line];
            state.OnPage = true;
            state.Stage = LineStage.Page;
            page.OpenSlot(line);
            if (!message!.Lines[line].IsNarration) page.ShowCapsule(line, true);
            page.Type(line, state.Clip, shown);
        }

        void MoveToPage(int line) {
            // The characters the bubble has already typed carry over, so page typing resumes
            // instead of starting from the start.
            int shown = bubbles.Shown(line);
            bubbles.Release(line);
            StartOnPage(line, shown);
        }

        /// <summary>
        /// The one clock: the slot opens at the hold, the landing fires once on arrival, and the bubble
        /// is released when the flight is done.
        /// </summary>
        void Advance(int line) {
            var state = lines[line];
            var frame = state.Flight!.Sample(state.Tau);
            // SlotOpen and Landed make the slot opening and the landing happen once each, even if
            // Land is called later.
            if (!state.SlotOpen && state.Tau >= state.Flight.Curve.Hold) {
                state.SlotOpen = true;
                page.OpenSlot(line);
            }
            if (!state.Landed && frame.Landed) {
                state.Landed = true;
                page.Land(line);
            }
            if (frame.Done) {
                bubbles.Release(line);
                state.Stage = LineStage.Done;
                return;
            }
            bubbles.Fly(line, frame);
        }

        /// <summary>Opens the page slot, lands the line and releases the bubble at once.</summary>
        void Land(int line) {
            var state = lines[line];
            if (!state.SlotOpen) {
                state.SlotOpen = true;
                page.OpenSlot(line);
            }
            if (!state.Landed) {
                state.Landed = true;
                page.Land(line);
            }
            bubbles.Release(line);
            state.Stage = LineStage.Done;
        }

        bool Follow(int line) {
            var state = lines[line];
            var speaker = message!.Lines[line].SpeakerId;
            if (stage == null || string.IsNullOrEmpty(speaker) || !stage.TryHead(speaker, out var head)) return false;
            var bounds = PromptGeometry.SafeArea(message!.CanvasHeight);
            // Only a Shift step changes the offset; the speaker still counts as present whatever
            // the step.
            switch (BubbleFollow.Next(state.Bubble!, state.Shift, head, bounds, keepClear, out var next)) {
                case BubbleFollowStep.Shift:
                    state.Shift = next;
                    bubbles.Follow(line, next);
                    break;
            }
            return true;
        }

        void EnsurePage() {
            if (!Pageless || PageShown) return;
            PageShown = true;
            showPage?.Invoke(true);
        }

        bool Pageless => message != null && message.Pageless;

        bool OnStage(string speakerId) => stage != null && !string.IsNullOrEmpty(speakerId) && stage.IsOnStage(speakerId);

        /// <summary>
        /// The unsigned cast rejects negative indices in the same test as the upper bound.
        /// </summary>
        bool Valid(int line) => message != null && (uint)line < (uint)lines.Length;
    }
}
