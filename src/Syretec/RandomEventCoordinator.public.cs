using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The single game-runner state machine for one armed event, from the turn-start die to the round
    /// clean-up. While the reveal is pending, this type holds the event's notice until the reveal can
    /// display it.
    ///
    /// It never reads scene state. AI-narrated and rule events use the same reveal coroutine: the
    /// narrator response is prepared off-screen, the die resolves, then that response is installed and
    /// the scene consequence begins.
    /// </summary>
    public sealed class RandomEventCoordinator
    {
        /// <summary>
        /// How long the reveal waits for the event's narration. After this the event resolves from its
        /// own line, so a network stall never freezes the story.
        /// </summary>
        public const float FollowUpWaitTimeoutSeconds = 45f;

        /// <summary>
        /// Held only between ScheduleFollowUp and the first narrator response, so the handler can
        /// be detached and the stage effects reached when that response arrives.
        /// </summary>
        private IAIInteractor followUpInteractor;
        private IRandomEventStageEffects followUpStage;
        private CancellationTokenSource followUpCancellation;
        /// <summary>
        /// Bumped by every abandon; an async request or a reveal that captured an older value sees
        /// the mismatch and drops its result instead of touching a newer event.
        /// </summary>
        private int generation;
        private PreparedNarration followUpNarration;

        public RandomEventCoordinator(IRandomEventStateHost stateHost = null)
        {
            Effects = new RandomEventEffects(stateHost);
        }

        /// <summary>
        /// The staged consequences of the current event. The coordinator owns when each stage begins
        /// and ends.
        /// </summary>
        public RandomEventEffects Effects { get; }

        /// <summary>
        /// The final player-visible result, published once per reveal.
        /// </summary>
        public RandomEventOutcome Outcome { get; private set; }

        /// <summary>
        /// Static, so it spans games within one session: only the first reveal of the session asks
        /// the view to resume the die music.
        /// </summary>
        public static bool HasPlayedDieIntroThisSession { get; set; }

        public RandomEventRoll Armed { get; private set; }
        public bool HasFiredThisGame { get; private set; }

        /// <summary>
        /// The armed result has been rolled but not yet displayed.
        /// </summary>
        public bool RevealPending { get; private set; }

        public AIChatMessage FollowUpMessage => followUpNarration?.Message;

        /// <summary>
        /// The follow-up request failed or returned nothing: the reveal stops waiting and the event
        /// resolves from its own line.
        /// </summary>
        public bool FollowUpFailed { get; private set; }

        /// <summary>
        /// Any armed event, revealed or not, keeps the quest from ending until round clean-up
        /// disarms it.
        /// </summary>
        public bool ShouldSuppressQuestEnd => Armed != null;

        /// <summary>
        /// Only events that change the scene, spawn characters or overlay the scene hold back a
        /// scene transition.
        /// </summary>
        public bool ShouldSuppressSceneTransition => Armed?.Definition.HoldsTheScene ?? false;

        /// <summary>
        /// True for AI-narrated events that do not hold the scene; those that do hold it fold the
        /// environment turn into their own narration instead.
        /// </summary>
        public bool FollowUpHasItsOwnEnvironmentTurn
        {
            get
            {
                RandomEventDefinition def = Armed?.Definition;
                return def != null && def.SendsToAI && !def.DefersEnvironmentTurn;
            }
        }

        /// <summary>
        /// Arms nothing; only reports whether in-game gates allow a turn-start event for this turn.
        /// </summary>
        public static bool ShouldArm(bool settingEnabled, bool sendsToNarrator, bool dlcPack, bool guidedSetupActive,
            int turnsTaken, int triggerTurn, int turnLimit, bool alreadyFired)
        {
            // Fires only when at least one more turn follows this one. Example: triggerTurn 3,
            // turnLimit 10 arms for turnsTaken 3 to 8, not for 9; a triggerTurn of zero or less
            // never arms.
            return settingEnabled
                && sendsToNarrator
                && !dlcPack
                && !guidedSetupActive
                && !alreadyFired
                && triggerTurn > 0
                && turnsTaken >= triggerTurn
                && turnsTaken + 1 < turnLimit;
        }

        /// <summary>
        /// Throws for a null roll or a roll without a definition. Arming clears any earlier
        /// follow-up, narration and outcome through SetArmed, and sets the once-per-game flag.
        /// </summary>
        public RandomEventRoll Arm(RandomEventRoll roll)
        {
            if (roll?.Definition == null)
            {
                throw new ArgumentNullException(nameof(roll));
            }

            SetArmed(roll);
            HasFiredThisGame = true;
            RevealPending = true;
            return Armed;
        }

        /// <summary>
        /// Waits for the first narrator response, then starts the event's own narration request.
        /// </summary>
        public void ScheduleFollowUp(IAIInteractor interactor, IRandomEventStageEffects stageEffects)
        {
            // Rule events without a directive never request narration, so nothing is subscribed
            // for them.
            if (interactor == null || Armed == null || !Armed.Definition.SendsToAI)
            {
                return;
            }

            // Cancels any earlier request and listener first, so at most one subscription and one
            // token source exist at a time.
            AbandonFollowUp();
            followUpCancellation = new CancellationTokenSource();
            followUpInteractor = interactor;
            followUpStage = stageEffects;
            interactor.OnNarratorMessageReceived += OnFirstNarratorResponse;
        }

        /// <summary>
        /// The first narrator response has arrived. The event's own request starts here, off-screen;
        /// its narration is installed only when the reveal shows it.
        /// </summary>
        private void OnFirstNarratorResponse(AIChatMessage firstResponse)
        {
            // Copied before the detach, which clears both fields.
            IAIInteractor interactor = followUpInteractor;
            IRandomEventStageEffects stageEffects = followUpStage;
            DetachFollowUpListener();
            // Armed can have been cleared between the subscription and this callback.
            if (interactor == null || Armed == null)
            {
                return; // abandoned before the first response arrived
            }

            // Commits the model side as soon as the request starts; the reveal commits again, and
            // TryCommit lets only the first attempt reach CommitModel.
            Commit(stageEffects);
            // Fire-and-forget: the current generation and token travel with the request so a stale
            // result can be recognised on completion.
            _ = RequestFollowUpAsync(interactor, generation, followUpCancellation.Token);
        }

        /// <summary>
        /// Effects.TryCommit is the gate, so the stage's CommitModel runs at most once per
        /// successful commit.
        /// </summary>
        private void Commit(IRandomEventStageEffects stageEffects)
        {
            if (Effects.TryCommit(Armed))
            {
                stageEffects.CommitModel(Armed);
            }
        }

        private async Task RequestFollowUpAsync(IAIInteractor interactor, int requestGeneration,
            CancellationToken cancellationToken)
        {
            try
            {
                string directive = BuildFollowUpDirective();
                Debug.Log($"[RandomEvents] Requesting event narration: {directive}");
                PreparedNarration narration = await interactor.RequestFollowUpNarrationAsync(directive, cancellationToken);
                // The event was abandoned or replaced while the request ran; its result must not
                // land on the new state.
                if (requestGeneration != generation || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // An empty narrative counts as failure, so the reveal stops waiting and falls back
                // to the roll's own line.
                if (narration == null || string.IsNullOrEmpty(narration.Message.narrative))
                {
                    FollowUpFailed = true;
                    return;
                }
                followUpNarration = narration;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Abandoned deliberately; nothing to report.
            }
            catch (Exception ex)
            {
                // A failure from an abandoned request is not logged and does not mark the current
                // event as failed.
                if (requestGeneration != generation || cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                Debug.LogError($"[RandomEvents] Follow-up narration failed: {ex.Message}");
                FollowUpFailed = true;
            }
        }

        /// <summary>
        /// The prompt instruction for this event's AI round: the roll plus its directive.
        /// </summary>
        public string BuildFollowUpDirective()
        {
            RandomEventRoll roll = Armed;
            // Empty when nothing is armed.
            return roll == null
                ? ""
                : AIPromptConfig.FormatRandomEventDirective(roll.Number, roll.Title, roll.AiDirective);
        }

        /// <summary>
        /// The one line an aiDirective-less rule shows as its narration, worded by its lifetime.
        /// </summary>
        public static string FormatRuleLine(RandomEventLifetime lifetime, string rule)
        {
            // Quest-long rules and next-round rules use different localized prefixes around the
            // same rule text.
            return Localization.T(lifetime == RandomEventLifetime.Quest ? "randomEvent.questRulePrefix" : "randomEvent.rulePrefix", ("rule", rule));
        }

        /// <summary>
        /// Round clean-up. A revealed event is disarmed here; one still awaiting its reveal stays armed.
        /// </summary>
        public bool TryConsumeRoundCleanup()
        {
            // A pending reveal keeps its roll across clean-up so the reveal can still show it.
            if (Armed != null && !RevealPending)
            {
                SetArmed(null);
            }

            return Effects.TryReleaseNotice();
        }

        /// <summary>
        /// Moves the armed roll and its effects from one player id to another.
        /// </summary>
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // The roll is replaced by its rekeyed copy rather than edited; a null roll stays null.
            Armed = Armed?.Rekeyed(oldPlayerId, newPlayerId);
            Effects.Rekey(oldPlayerId, newPlayerId);
        }

        public void ResetForNewGame()
        {
            SetArmed(null);
            HasFiredThisGame = false;
            RevealPending = false;
            Effects.Reset();
        }

        /// <summary>
        /// Plays the die, waits for the event's narration, installs it, applies the consequence and
        /// publishes the outcome. The text shown is the same text recorded as this event's narrator message.
        /// </summary>
        public IEnumerator Reveal(AIChatMessage firstMessage, IAIInteractor interactor, IRandomEventView view,
            IRandomEventStageEffects stageEffects, Action<RandomEventOutcome> publish,
            Func<float> deltaTime, Func<bool> isPaused, Func<RandomEventLifetime, string, string> formatRule = null)
        {
            RandomEventRoll roll = Armed;
            if (roll == null || !RevealPending)
            {
                yield break;
            }

            RandomEventDefinition def = roll.Definition;
            // Captured before narration is installed, because installing the follow-up replaces
            // the interactor's current message; the queued intro is restored afterwards.
            AIChatMessage queuedIntro = QuestSceneTransitionPlanner.ShouldReenterForQueuedMessage(interactor.currentMessage, firstMessage)
                ? interactor.currentMessage
                : null;
            // Any SetArmed or AbandonFollowUp during a yield bumps the generation, and the reveal
            // then stops without applying anything.
            int revealGeneration = generation;
            // Read before being set, so only the first reveal of the session passes true.
            bool resumeDieMusic = !HasPlayedDieIntroThisSession;
            HasPlayedDieIntroThisSession = true;
            yield return view.Play(roll, resumeDieMusic);
            if (revealGeneration != generation)
            {
                yield break;
            }

            // Wait for the event's narration, unless it failed or the wait times out.
            float waited = 0f;
            bool loadingShown = false;
            // Exits when narration arrives, the request fails, or the timeout is reached; rule
            // events skip the wait.
            while (def.SendsToAI && followUpNarration == null && !FollowUpFailed)
            {
                if (!isPaused())
                {
                    // Paused time is not counted, so a pause never burns the 45-second budget.
                    waited += deltaTime();
                }

                if (waited >= FollowUpWaitTimeoutSeconds)
                {
                    break; // give up on the AI text; the outcome resolves based on the roll alone
                }

                // A response within about two seconds never shows the loading card.
                if (waited >= 2f && !loadingShown)
                {
                    // Shown only for a genuine pause, so a quick response does not flash a loading card.
                    loadingShown = true;
                    view.ShowLoading();
                }

                yield return null;
                if (revealGeneration != generation)
                {
                    yield break;
                }
            }

            AIChatMessage message = firstMessage;
            bool spoken = false;
            string text;
            if (def.SendsToAI)
            {
                // Only real AI narration is read aloud; the fallback built from the roll's
                // description is shown as text.
                spoken = followUpNarration != null;
                PreparedNarration narration = followUpNarration ?? PreparedNarration.FromText(
                    roll.Description, BuildFollowUpDirective(), null);
                // Stops the in-flight request before the fallback is installed, so a late answer
                // cannot replace it.
                AbandonFollowUp();
                interactor.InstallFollowUpMessage(narration);
                message = narration.Message;
                text = message.narrative;
            }
            else // an aiDirective-less rule: its own line stands as the narration, instantly
            {
                var ruleLifetime = def.RuleLifetime;
                text = ruleLifetime != null
                    ? (formatRule ?? FormatRuleLine)(ruleLifetime.Value, roll.Description)
                    : roll.Description;
            }

            // Put back the message that was current before the follow-up was installed, without
            // speaking it again.
            if (queuedIntro != null)
            {
                interactor.SetCurrentMessage(queuedIntro, shouldPrepareTTSAudio: false);
            }

            // Only now does the consequence change the scene.
            Commit(stageEffects);
            Effects.Activate();
            // Cleared before Apply yields, so a clean-up during the staged consequence disarms the
            // event.
            RevealPending = false;
            yield return stageEffects.Apply(roll);

            Outcome = new RandomEventOutcome(roll, firstMessage, message, text, spoken);
            publish(Outcome);
            // Publishing the outcome lets the next round clean-up release the notice.
            Effects.MarkNoticePublished();

            if (Outcome.IsSpoken)
            {
                yield return view.ReadOutcome(Outcome.Message);
            }
            else
            {
                view.ShowOutcome(Outcome.Prompt);
            }
        }

        private void SetArmed(RandomEventRoll roll)
        {
            // Abandoning bumps the generation, which invalidates any running request or reveal for
            // the old roll.
            AbandonFollowUp();
            Armed = roll;
            followUpNarration = null;
            Outcome = null;
            FollowUpFailed = false;
        }

        private void AbandonFollowUp()
        {
            // Incremented even when nothing was pending, so any captured generation becomes stale.
            generation++;
            DetachFollowUpListener();
            followUpCancellation?.Cancel();
            followUpCancellation?.Dispose();
            followUpCancellation = null;
        }

        private void DetachFollowUpListener()
        {
            if (followUpInteractor != null)
            {
                followUpInteractor.OnNarratorMessageReceived -= OnFirstNarratorResponse;
                followUpInteractor = null;
            }
            followUpStage = null;
        }
    }
}
