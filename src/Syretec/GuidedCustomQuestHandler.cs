/*
 * Runs a multi-round guided setup for the quest whose id is "MakeYourOwn", driven by a private
 * Phase state machine. The winning answer to the opening goal vote goes to a remote classify
 * function. Its response starts one of two modes. In paired mode, each group of counted players
 * answers its own question, and then the groups' answers are voted on one ballot at a time. In
 * linear mode, a step-2 message is shown, followed by a stashed step-3 message. Both modes end in
 * FinalizeQuestBriefAndKickoffNarrator, which writes the quest brief, picks the starting
 * environment, pushes a summary to the room and requests quest-start narration. ResetAndBeginSetup
 * must run before any vote is processed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Orchestrates MakeYourOwn guided setup: narrator poll → classify → step-2 midpoint poll → step-3 finishing poll.
    /// </summary>
    public sealed class GuidedCustomQuestHandler
    {
        /// <summary>
        /// Per-group record built by TryBeginPairedCollect: GroupId is "guided_group_N" with N
        /// counting from 1, IsDraw comes from the question's kind, and IngredientSummary is filled
        /// in by RunPairedBallotsCoroutine and later read when the quest details text is built.
        /// </summary>
        private sealed class PairedGroupState
        {
            public string GroupId;
            public List<string> MemberIds;
            public GuidedQuestStepPayload Question;
            public bool IsDraw;
            public string IngredientSummary;
        }
        /// <summary>
        /// The linear path moves AwaitingGoalVote, Step2Showing, Step3Showing, Complete; the paired
        /// path moves AwaitingGoalVote, PairedCollecting, PairedBallots, Complete. Only Inactive
        /// and Complete make IsGuidedSetupActive false.
        /// </summary>
        private enum Phase
        {
            Inactive,
            AwaitingGoalVote,
            Step2Showing,
            Step3Showing,
            // Paired-round-mode phases:
            PairedCollecting,
            PairedBallots,
            Complete
        }

        private readonly GameManager gameManager;
        private Phase phase = Phase.Inactive;
        /// <summary>
        /// Step-3 question held from the classify response until step 2 is resolved; when null,
        /// InstallStep3MessageFromStash builds a localized text question and keeps it here.
        /// </summary>
        private GuidedQuestStepPayload cachedStep3Payload;
        /// <summary>
        /// Always holds a catalog id or "Tavern" once set, because it is assigned only through
        /// ValidateEnvironmentPick; ResetPairedState clears it back to null.
        /// </summary>
        private string pickedEnvironmentId; // transient; consumed at quest summary save
        private List<PairedGroupState> pairedGroups; // dynamic per-group questions
        /// <summary>
        /// Member lists in the same order as pairedGroups, exposed through PairedGroupMemberIds;
        /// null whenever no paired split is running.
        /// </summary>
        private List<IReadOnlyList<string>> pairedGroupMemberIds;
        /// <summary>
        /// Together with pendingBallotWinner this is the handshake between CompleteBallot and
        /// RunPairedBallotsCoroutine: the coroutine clears both before each ballot and waits until
        /// CompleteBallot sets the flag.
        /// </summary>
        private bool ballotComplete;
        private Answer pendingBallotWinner;
        /// <summary>
        /// These defaults match what ResetAndBeginSetup restores, and all four strings feed the
        /// localized details templates in FinalizeQuestBriefAndKickoffNarrator.
        /// </summary>
        private string goalText = "";
        private string goalType = "other";
        private string step2Summary = "";
        private string step3Summary = "";

        public GuidedCustomQuestHandler(GameManager gameManager)
        {
            this.gameManager = gameManager;
        }

        /// <summary>True when the classify + step pipeline handled winner handling this round.</summary>
        public bool LastRoundHandledByGuidedQuest { get; private set; }

        /// <summary>Narration round active in UI memory — not the persisted custom-quest flag.</summary>
        public bool IsGuidedSetupActive =>
            gameManager.currentQuest?.QuestId == "MakeYourOwn"
            && phase != Phase.Inactive
            && phase != Phase.Complete;

        /// <summary>True while players are answering the prompt of their own group.</summary>
        public bool IsPairedCollectActive =>
            gameManager.currentQuest?.QuestId == "MakeYourOwn"
            && phase == Phase.PairedCollecting;

        /// <summary>
        /// True only while RunPairedBallotsCoroutine is working through the group ballots of a
        /// MakeYourOwn quest.
        /// </summary>
        public bool IsPairedBallotActive =>
            gameManager.currentQuest?.QuestId == "MakeYourOwn"
            && phase == Phase.PairedBallots;

        /// <summary>
        /// Set before each ballot that needs a vote and left in place until every group is done;
        /// cleared at the end of the ballots or by ResetPairedState.
        /// </summary>
        public string ActiveBallotPrompt { get; private set; }
        /// <summary>
        /// Returns the live internal list rather than a copy, or null when no paired split is
        /// active.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<string>> PairedGroupMemberIds => pairedGroupMemberIds;

        /// <summary>Prevents the turn increment from running for the guided setup rounds.</summary>
        public bool ShouldSuppressTurnIncrementForReveal()
        {
            // Stays true from AwaitingGoalVote through PairedBallots, so every setup round,
            // including paired collect and ballots, is covered.
            return IsGuidedSetupActive;
        }

        /// <summary>
        /// Starts a fresh run at the goal vote and wipes the goal, both step summaries and the
        /// step-3 stash; the environment pick and all paired fields are cleared inside
        /// ResetPairedState.
        /// </summary>
        public void ResetAndBeginSetup()
        {
            phase = Phase.AwaitingGoalVote;
            goalText = "";
            goalType = "other";
            step2Summary = "";
            step3Summary = "";
            cachedStep3Payload = null;
            ResetPairedState();
        }

        /// <summary>Used when the quest id isn't guided custom and setup state must be cleared so the next run starts clean.</summary>
        public void ResetInactive()
        {
            phase = Phase.Inactive;
            cachedStep3Payload = null;
            ResetPairedState();
        }

        /// <summary>
        /// Clears every paired field, the environment pick and the game manager's matchupVoteActive
        /// flag. Room prompts are cleared only when groups existed, and the task is discarded, so
        /// the reset returns before the patch lands; ClearPlayerPromptsAsync logs its own errors.
        /// </summary>
        private void ResetPairedState()
        {
            bool hadGroups = pairedGroups != null;
            pairedGroups = null;
            pairedGroupMemberIds = null;
            ballotComplete = false;
            pendingBallotWinner = null;
            ActiveBallotPrompt = null;
            pickedEnvironmentId = null;
            gameManager.matchupVoteActive = false;
            if (hadGroups)
            {
                _ = ClearPlayerPromptsAsync();
            }
        }

        /// <summary>
        /// If the current round is a drawing round that skips the vote on drawings,
        /// advance the guided setup without a host poll.
        /// </summary>
        public bool TryHandleSkipVoteDrawingPhase()
        {
            // Only a MakeYourOwn drawing round whose message has VoteOnDrawings false is handled
            // here; every other round returns false and goes through the normal vote path.
            if (gameManager.currentQuest?.QuestId != "MakeYourOwn")
            {
                return false;
            }

            AIChatMessage current = gameManager.aiInteractor?.currentMessage;
            if (current == null || !current.PlayersDraw || current.VoteOnDrawings)
            {
                return false;
            }

            // With no vote there is no winner, so step2Summary is left as it was (empty after
            // ResetAndBeginSetup) and the step-3 question is shown directly.
            if (phase == Phase.Step2Showing)
            {
                InstallStep3MessageFromStash();
                phase = Phase.Step3Showing;
                return true;
            }

            // No drawing was picked, so step 3 is summarised with the generic drawing-submitted
            // text before the brief is finalized and the phase closed.
            if (phase == Phase.Step3Showing)
            {
                step3Summary = Localization.T("guidedCustomQuest.drawingSubmittedSummary");
                FinalizeQuestBriefAndKickoffNarrator();
                phase = Phase.Complete;
                return true;
            }

            return false;
        }

        /// <summary>Coroutine invoked after player dismissal has determined the winning answer.</summary>
        public IEnumerator ProcessFinishedVotingCoroutine(Answer topAnswer, bool isDrawingVote)
        {
            // Cleared first so that every early exit below reports the round as not handled by the
            // guided setup.
            LastRoundHandledByGuidedQuest = false;

            if (gameManager.currentQuest?.QuestId != "MakeYourOwn")
            {
                yield break;
            }

            // Nothing remains to advance before setup starts or after it finishes, so the vote is
            // left to the caller.
            if (phase == Phase.Inactive || phase == Phase.Complete)
            {
                yield break;
            }

            if (phase == Phase.AwaitingGoalVote)
            {
                LastRoundHandledByGuidedQuest = true;

                // A null answer or null content becomes an empty goal; an empty goal is kept out
                // of the AI history but is still sent to classify.
                string goal = topAnswer?.Content?.Trim() ?? "";
                goalText = goal;
                if (!string.IsNullOrEmpty(goal))
                {
                    gameManager.aiInteractor?.AddMessageToHistory(goal, AIRole.User);
                }

                // Paired mode needs the experiment setting plus at least four counted players. For
                // example, with five counted players it asks classify for QuestionCountFor(5)
                // questions; with three it stays linear and sends no questionCount at all.
                int groupQuestionCount = PlayerRosterManager.CountedPlayerCount(gameManager.players?.Values);
                bool nativeGroupSplitActive =
                    LocalExperimentSettings.Get_enableGuidedPairedFollowUps()
                    && groupQuestionCount >= 4;
                int? requestedQuestionCount = nativeGroupSplitActive
                    ? GuidedPairedRoundLogic.QuestionCountFor(groupQuestionCount)
                    : (int?)null;

                Task<GuidedQuestClassifyResponse> classifyTask = RequestClassifyAsync(goal, requestedQuestionCount);
                // WaitUntil re-checks each frame until the task ends; a faulted or cancelled task
                // yields a null response, which then takes the same fallback path as a failed
                // request.
                yield return new WaitUntil(() => classifyTask.IsCompleted);
                GuidedQuestClassifyResponse response = (classifyTask.Status == TaskStatus.RanToCompletion) ? classifyTask.Result : null;
                // Environment and goal type are recorded before the mode is chosen, so both paths
                // use them; a missing goalType becomes "other".
                pickedEnvironmentId = ValidateEnvironmentPick(response?.environmentId);
                goalType = string.IsNullOrEmpty(response?.goalType) ? "other" : response.goalType;

                // If partitioning yields fewer than two groups, TryBeginPairedCollect returns
                // false and the same response continues down the linear path below.
                if (nativeGroupSplitActive && TryBeginPairedCollect(response))
                {
                    phase = Phase.PairedCollecting;
                    yield break;
                }

                // The linear path needs both step2 and step3. A response with only a questions
                // list is normalized to two steps, and drawOnStep becomes 2 when the first is a
                // drawing, else 3. Anything else, including a null response or one with step2 but
                // no step3 and no questions, is replaced entirely by BuildFallbackResponse.
                if (response == null || response.step2 == null || response.step3 == null)
                {
                    if (response?.questions != null && response.questions.Count > 0)
                    {
                        List<GuidedQuestStepPayload> questions = GuidedQuestQuestionNormalizer.Normalize(
                            response,
                            2,
                            key => Localization.T(key));
                        // Indexing questions 0 and 1 relies on Normalize returning at least the
                        // two questions requested.
                        response.step2 = questions[0];
                        response.step3 = questions[1];
                        response.drawOnStep = string.Equals(questions[0].kind, "draw", StringComparison.OrdinalIgnoreCase)
                            ? 2
                            : 3;
                    }
                    else
                    {
                        response = BuildFallbackResponse(goal);
                    }
                }

                // Runs on every linear response, whether fetched, rebuilt from questions or
                // fallback, and before step3 is stashed, so the stash holds the enforced payload.
                GuidedQuestQuestionNormalizer.EnforceLegacySteps(response, key => Localization.T(key));

                // Step 3 is kept aside here and shown only after the step-2 vote or skip-vote
                // drawing round resolves.
                cachedStep3Payload = response.step3;

                // When the step-2 narrator line is empty the message is null and the current
                // message stays as it was, yet the phase still advances to Step2Showing.
                NarrativeMessage msg = BuildNarrativeFromStepPayload(
                    response.step2,
                    idSuffix: "guided_step2",
                    GameSettings.EnableDrawing);
                if (msg != null)
                {
                    gameManager.aiInteractor?.SetCurrentMessage(msg);
                    gameManager.aiInteractor?.AddMessageToHistory(msg.narrative, AIRole.Assistant);
                }

                phase = Phase.Step2Showing;
                yield break;
            }

            if (phase == Phase.Step2Showing)
            {
                LastRoundHandledByGuidedQuest = true;
                // The step-2 result must be captured before step 3 replaces the current message,
                // since the summary is read only when the brief is finalized.
                CaptureStep2Outcome(topAnswer, isDrawingVote);

                InstallStep3MessageFromStash();

                phase = Phase.Step3Showing;
                yield break;
            }

            if (phase == Phase.Step3Showing)
            {
                LastRoundHandledByGuidedQuest = true;
                // Captured before finalizing because the linear details template reads
                // step3Summary.
                CaptureStep3Outcome(topAnswer, isDrawingVote);

                FinalizeQuestBriefAndKickoffNarrator();

                phase = Phase.Complete;
                yield break;
            }
        }

        /// <summary>
        /// Partitions only players that pass CountsTowardRoundCompletion, using an unseeded Random
        /// so groups differ between runs. With fewer than two groups it returns false and touches
        /// no paired field. Otherwise group i receives questions[i] from Normalize, the per-player
        /// prompts are published without awaiting, and a fixed localized intro becomes the current
        /// message.
        /// </summary>
        private bool TryBeginPairedCollect(GuidedQuestClassifyResponse response)
        {
            // Only players that count toward round completion receive a group prompt.
            var trackedIds = new List<string>();
            foreach (Player player in gameManager.players.Values)
            {
                if (!PlayerRosterManager.CountsTowardRoundCompletion(player))
                {
                    continue;
                }

                trackedIds.Add(player.Id);
            }

            List<List<string>> partitioned = GuidedPairedRoundLogic.Partition(trackedIds, new System.Random());
            if (partitioned.Count < 2)
            {
                return false;
            }

            // Normalize is asked for exactly one question per group; the loop's questions[i]
            // depends on that count.
            List<GuidedQuestStepPayload> questions = GuidedQuestQuestionNormalizer.Normalize(
                response,
                partitioned.Count,
                key => Localization.T(key));
            pairedGroups = new List<PairedGroupState>();
            pairedGroupMemberIds = new List<IReadOnlyList<string>>();
            for (int i = 0; i < partitioned.Count; i++)
            {
                GuidedQuestStepPayload question = questions[i];
                pairedGroups.Add(new PairedGroupState
                {
                    GroupId = $"guided_group_{i + 1}",
                    MemberIds = partitioned[i],
                    Question = question,
                    IsDraw = string.Equals(question.kind, "draw", StringComparison.OrdinalIgnoreCase)
                });
                pairedGroupMemberIds.Add(partitioned[i]);
            }

            // Not awaited, so the collect phase begins even if the room write is slow or fails;
            // failures only reach the log.
            _ = PublishPlayerPromptsAsync();

            // The intro has no drawing options and passes the same flag arguments as the text-only
            // message built in BuildNarrativeFromStepPayload.
            var introMessage = new NarrativeMessage(
                new List<DialogueLine> {
                    new DialogueLine { text = Localization.T("guidedCustomQuest.pairedIntroPrompt"), speaker = null }
                },
                "guided_paired_intro",
                null,
                null,
                true,
                false,
                false,
                false,
                null,
                null,
                null);

            gameManager.aiInteractor?.SetCurrentMessage(introMessage);
            gameManager.aiInteractor?.AddMessageToHistory(introMessage.narrative, AIRole.Assistant);
            return true;
        }

        /// <summary>
        /// Valid only during PairedCollecting; any other call logs and returns. The phase moves to
        /// PairedBallots before the coroutine starts, so a second call is ignored, and a null
        /// answer list is treated as empty.
        /// </summary>
        public void BeginBallotSequence(List<Answer> collectedAnswers)
        {
            if (!IsPairedCollectActive)
            {
                Debug.LogWarning("[GuidedCustomQuestHandler] BeginBallotSequence outside paired collect; ignoring.");
                return;
            }

            phase = Phase.PairedBallots;
            gameManager.StartCoroutine(RunPairedBallotsCoroutine(collectedAnswers ?? new List<Answer>()));
        }

        /// <summary>
        /// Releases the wait in RunPairedBallotsCoroutine. It checks no phase, and a null winner is
        /// allowed; CaptureIngredient turns it into the unanswered text.
        /// </summary>
        public void CompleteBallot(Answer topAnswer)
        {
            pendingBallotWinner = topAnswer;
            ballotComplete = true;
        }

        /// <summary>
        /// Runs the group ballots strictly one after another, after first waiting for the room
        /// prompts to be cleared. A group with no ballot answers gets the unanswered text, a single
        /// answer is taken without a vote, and two or more start a host choice vote that waits for
        /// CompleteBallot. Once every group is done, the brief is finalized, the phase closes and
        /// the game moves to ReadingPrompt.
        /// </summary>
        private IEnumerator RunPairedBallotsCoroutine(List<Answer> collectedAnswers)
        {
            Task clearPromptsTask = ClearPlayerPromptsAsync();
            yield return new WaitUntil(() => clearPromptsTask.IsCompleted);

            foreach (PairedGroupState group in pairedGroups)
            {
                // Rebuilt from the current player keys for each group, so it reflects who is
                // present when that group's ballot starts.
                var expectedPlayerIds = new HashSet<string>(gameManager.players.Keys);

                List<Answer> ballotAnswers = GuidedPairedRoundLogic.BuildBallotAnswers(
                    group.MemberIds,
                    collectedAnswers,
                    expectedPlayerIds);
                if (ballotAnswers.Count == 0)
                {
                    group.IngredientSummary = Localization.T("guidedCustomQuest.unansweredIngredient");
                    continue;
                }

                if (ballotAnswers.Count == 1)
                {
                    group.IngredientSummary = CaptureIngredient(ballotAnswers[0], group.IsDraw);
                    if (group.IsDraw)
                    {
                        CacheWinningGroupDrawing(group, ballotAnswers[0]);
                    }

                    continue;
                }

                // Matchup framing is only used in games with 4+ counted players.
                gameManager.matchupVoteActive =
                    PlayerRosterManager.CountedPlayerCount(gameManager.players?.Values) > 3;
                // The prompt embeds the group's narrator line. Clearing the handshake just before
                // the vote starts means the wait below ends only on a CompleteBallot call made
                // after this point.
                ActiveBallotPrompt = Localization.T(
                    "guidedCustomQuest.ballotVotePrompt",
                    ("question", group.Question?.narratorLine ?? ""));
                ballotComplete = false;
                pendingBallotWinner = null;
                gameManager.UpdateFirebasePrompt(ActiveBallotPrompt);

                gameManager.BeginHostChoiceVote(ballotAnswers);
                // There is no timeout: the coroutine stays here until CompleteBallot is called.
                yield return new WaitUntil(() => ballotComplete);

                // Cleared after every voted ballot so single-answer or unanswered groups that
                // follow do not keep matchup framing.
                gameManager.matchupVoteActive = false;

                group.IngredientSummary = CaptureIngredient(pendingBallotWinner, group.IsDraw);
                if (group.IsDraw && pendingBallotWinner != null)
                {
                    CacheWinningGroupDrawing(group, pendingBallotWinner);
                }
            }

            // Cleared again in case the loop ran no vote at all, before the brief is built and the
            // game state changes.
            gameManager.matchupVoteActive = false;
            ActiveBallotPrompt = null;
            FinalizeQuestBriefAndKickoffNarrator();
            phase = Phase.Complete;
            // Set last, after the quest brief is written and the quest-start narration is
            // requested.
            gameManager.SetGameState(GameState.ReadingPrompt);
        }

        /// <summary>
        /// A drawing group whose winner holds a drawing gets the generic drawing-submitted text.
        /// Otherwise the trimmed content is used, so a drawing group's text-only answer still
        /// counts. A null answer or empty content gives the unanswered text.
        /// </summary>
        private string CaptureIngredient(Answer answer, bool isDraw)
        {
            if (isDraw && answer != null && answer.ContainsDrawing)
            {
                return Localization.T("guidedCustomQuest.drawingSubmittedSummary");
            }

            if (answer != null && !string.IsNullOrEmpty(answer.Content))
            {
                return answer.Content.Trim();
            }

            return Localization.T("guidedCustomQuest.unansweredIngredient");
        }

        /// <summary>
        /// Caches only sprites the drawing communicator already holds, keyed by the group
        /// question's drawing id. A missing communicator, cache or URL returns silently, and a
        /// missing sprite logs a warning.
        /// </summary>
        private void CacheWinningGroupDrawing(PairedGroupState group, Answer winner)
        {
            IDrawingCommunicator drawingCommunicator = gameManager.DrawingCommunicator;
            QuestDrawingCache questDrawingCache = gameManager.QuestDrawingCache;
            if (drawingCommunicator == null || questDrawingCache == null || string.IsNullOrEmpty(winner?.DrawingUrl))
            {
                return;
            }

            if (!drawingCommunicator.TryGetDrawingSprite(winner.DrawingUrl, out Sprite sprite))
            {
                Debug.LogWarning($"[GuidedCustomQuestHandler] No cached sprite for winning duel drawing: {winner.DrawingUrl}");
                return;
            }

            GuidedQuestDrawingPayload draw = group.Question.drawing;
            // optionType is matched case-insensitively against "Enemy"; any other value, null
            // included, is treated as Named.
            DrawingOptionType optionType = string.Equals(draw.optionType, DrawingOptionType.Enemy.ToString(), StringComparison.OrdinalIgnoreCase)
                ? DrawingOptionType.Enemy
                : DrawingOptionType.Named;
            if (optionType == DrawingOptionType.Enemy && draw.combatantIds != null && draw.combatantIds.Count > 0)
            {
                // Keep combatantIds so the drawing stays tied to its combatants.
                questDrawingCache.CacheDrawingFromQuestOption(
                    new QuestDrawingOption(optionType, draw.id, draw.promptForPlayers, draw.combatantIds),
                    sprite);
                return;
            }

            // Named drawings, and Enemy drawings without combatants, are cached by id with only
            // their option type.
            questDrawingCache.CacheDrawing(draw.id, sprite, optionType);
        }

        /// <summary>
        /// Publishes each grouped player's prompt to the room.
        /// </summary>
        private async Task PublishPlayerPromptsAsync()
        {
            // Skips silently when the room service is missing or disconnected, or no groups exist;
            // exceptions are logged rather than thrown because the caller discards this task.
            try
            {
                if (gameManager.RoomService == null || !gameManager.RoomService.IsConnected || pairedGroups == null)
                {
                    return;
                }

                // Keyed by player id, so each member gets their group's entry: drawing groups send
                // the drawing prompt, others the narrator line, and every entry carries the group
                // id. All prompts go out in one best-effort patch.
                var playerPrompts = new Dictionary<string, object>();
                foreach (PairedGroupState group in pairedGroups)
                {
                    foreach (string playerId in group.MemberIds)
                    {
                        string prompt = group.IsDraw
                            ? group.Question.drawing.promptForPlayers
                            : group.Question.narratorLine;
                        playerPrompts[playerId] = new Dictionary<string, object>
                        {
                            { "prompt", prompt },
                            { "draw", group.IsDraw },
                            { "groupId", group.GroupId }
                        };
                    }
                }

                await gameManager.RoomService.ApplyPatch(new Dictionary<string, object>
                {
                    { "playerPrompts", playerPrompts }
                }, WriteDelivery.BestEffort);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GuidedCustomQuestHandler] Failed to publish playerPrompts: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes null to playerPrompts in one best-effort patch and does nothing when the room is
        /// not connected. Exceptions are caught, so a task awaited through IsCompleted in
        /// RunPairedBallotsCoroutine always finishes.
        /// </summary>
        private async Task ClearPlayerPromptsAsync()
        {
            try
            {
                if (gameManager.RoomService == null || !gameManager.RoomService.IsConnected)
                {
                    return;
                }

                await gameManager.RoomService.ApplyPatch(new Dictionary<string, object>
                {
                    { "playerPrompts", null }
                }, WriteDelivery.BestEffort);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GuidedCustomQuestHandler] Failed to clear playerPrompts: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the catalog's own Id for a known pick, otherwise "Tavern". The warning is logged
        /// only for a non-blank unknown id, so a null or blank pick falls back silently.
        /// </summary>
        public static string ValidateEnvironmentPick(string environmentId)
        {
            if (EnvironmentCatalog.TryGet(environmentId, out EnvironmentCatalogEntry entry))
            {
                return entry.Id;
            }

            if (!string.IsNullOrWhiteSpace(environmentId))
            {
                Debug.LogWarning($"[GuidedCustomQuestHandler] Unknown environment pick '{environmentId}'; falling back to Tavern.");
            }

            return "Tavern";
        }

        /// <summary>
        /// Sets the first scene's environment id even when the id is not in the catalog; display
        /// name and description change only for catalog entries. A null quest, no first scene or an
        /// empty id leaves everything unchanged.
        /// </summary>
        public static void ApplyInitialEnvironmentPick(QuestData quest, string environmentId)
        {
            QuestScene scene = quest?.GetFirstScene();
            if (scene == null || string.IsNullOrEmpty(environmentId))
            {
                return;
            }

            scene.EnvironmentId = environmentId;
            if (EnvironmentCatalog.TryGet(environmentId, out EnvironmentCatalogEntry entry))
            {
                scene.DisplayName = entry.DisplayName;
                scene.Description = entry.Description;
            }
        }

        /// <summary>
        /// Same rules as CaptureIngredient, except that a missing answer or empty content stores an
        /// empty string instead of the unanswered text.
        /// </summary>
        private void CaptureStep2Outcome(Answer topAnswer, bool isDrawingVote)
        {
            if (isDrawingVote && topAnswer != null && topAnswer.ContainsDrawing)
            {
                step2Summary = Localization.T("guidedCustomQuest.drawingSubmittedSummary");
                return;
            }

            if (topAnswer != null && !string.IsNullOrEmpty(topAnswer.Content))
            {
                step2Summary = topAnswer.Content.Trim();
            }
            else
            {
                step2Summary = "";
            }
        }

        /// <summary>
        /// Mirrors CaptureStep2Outcome for step3Summary, with the same drawing, trimmed-content and
        /// empty-string cases.
        /// </summary>
        private void CaptureStep3Outcome(Answer topAnswer, bool isDrawingVote)
        {
            if (isDrawingVote && topAnswer != null && topAnswer.ContainsDrawing)
            {
                step3Summary = Localization.T("guidedCustomQuest.drawingSubmittedSummary");
                return;
            }

            if (topAnswer != null && !string.IsNullOrEmpty(topAnswer.Content))
            {
                step3Summary = topAnswer.Content.Trim();
            }
            else
            {
                step3Summary = "";
            }
        }

        /// <summary>
        /// The fallback text question is stored in the field, so a later call reuses it instead of
        /// building another.
        /// </summary>
        private void InstallStep3MessageFromStash()
        {
            if (cachedStep3Payload == null)
            {
                cachedStep3Payload = new GuidedQuestStepPayload
                {
                    narratorLine = Localization.T("guidedCustomQuest.fallbackStep3Prompt"),
                    kind = "text",
                    voteOnDrawings = false,
                    drawing = new GuidedQuestDrawingPayload
                    {
                        id = "",
                        optionType = "Named",
                        combatantIds = new List<string>(),
                        promptForPlayers = ""
                    }
                };
            }

            NarrativeMessage msg = BuildNarrativeFromStepPayload(
                cachedStep3Payload,
                idSuffix: "guided_step3",
                GameSettings.EnableDrawing);
            if (msg != null)
            {
                gameManager.aiInteractor?.SetCurrentMessage(msg);
                gameManager.aiInteractor?.AddMessageToHistory(msg.narrative, AIRole.Assistant);
            }
        }

        /// <summary>
        /// Returns null for a missing step or empty narrator line, so callers keep the current
        /// message. A drawing message is built only when drawing is enabled and kind is "draw" in
        /// any case; with drawing disabled, a draw step becomes plain text with the same narrator
        /// line.
        /// </summary>
        private static NarrativeMessage BuildNarrativeFromStepPayload(
            GuidedQuestStepPayload step,
            string idSuffix,
            bool drawingEnabled)
        {
            if (step == null || string.IsNullOrEmpty(step.narratorLine))
            {
                return null;
            }

            bool showDraw =
                drawingEnabled
                && string.Equals(step.kind, "draw", StringComparison.OrdinalIgnoreCase);

            if (!showDraw)
            {
                return new NarrativeMessage(
                    new List<DialogueLine> {
                        new DialogueLine { text = step.narratorLine, speaker = null }
                    },
                    idSuffix,
                    null,
                    null,
                    true,
                    false,
                    false,
                    false,
                    null,
                    null,
                    null);
            }

            GuidedQuestDrawingPayload d = step.drawing;
            DrawingOptionType optionType = string.Equals(
                d.optionType,
                DrawingOptionType.Enemy.ToString(),
                StringComparison.OrdinalIgnoreCase)
                ? DrawingOptionType.Enemy
                : DrawingOptionType.Named;

            QuestDrawingOption option;
            // A combatant pool is attached only for Enemy options with a non-empty combatantIds
            // list; every other option uses the three-argument constructor.
            bool hasPool = optionType == DrawingOptionType.Enemy && d.combatantIds != null && d.combatantIds.Count > 0;
            if (hasPool)
            {
                option = new QuestDrawingOption(optionType, d.id, d.promptForPlayers, d.combatantIds);
            }
            else
            {
                option = new QuestDrawingOption(optionType, d.id, d.promptForPlayers);
            }

            // The drawing message carries exactly one option and passes the step's voteOnDrawings,
            // which the text-only message never does.
            return new NarrativeMessage(
                new List<DialogueLine> {
                    new DialogueLine { text = step.narratorLine, speaker = null }
                },
                idSuffix,
                null,
                null,
                true,
                true,
                step.voteOnDrawings,
                false,
                new List<QuestDrawingOption> { option },
                null,
                null);
        }

        /// <summary>
        /// Returns null, which leads to the fallback plan, when local AI is configured, when the
        /// interactor is not remote or has no functions communicator, or when the call throws. The
        /// payload always holds goalText and model; questionCount and environmentOptions are added
        /// only when present.
        /// </summary>
        private async Task<GuidedQuestClassifyResponse> RequestClassifyAsync(string goal, int? questionCount = null)
        {
            if (GameSettings.UseLocalAI)
            {
                return null;
            }

            var remoteInteractor = gameManager.aiInteractor as RemoteAIInteractor;
            if (remoteInteractor?.FunctionsCommunicator == null)
            {
                Debug.LogWarning("[GuidedCustomQuestHandler] No functions communicator; using fallback.");
                return null;
            }

            try
            {
                var payload = new Dictionary<string, object>
                {
                    { "goalText", goal ?? "" },
                    { "model", GameSettings.RemoteAIModelId },
                };
                if (questionCount.HasValue)
                {
                    payload["questionCount"] = questionCount.Value;
                }

                // Backdrops are sent only when at least one exists; an empty list leaves
                // environmentOptions out of the payload.
                List<SceneBackdrop> backdrops = SceneSnapshotBuilder.Backdrops();
                if (backdrops.Count > 0)
                {
                    payload["environmentOptions"] = backdrops;
                }

                return await remoteInteractor.FunctionsCommunicator.CallFunction<GuidedQuestClassifyResponse>(
                    "guidedQuestClassify",
                    payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GuidedCustomQuestHandler] guidedQuestClassify failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A fixed two-step plan: step 2 is a voted drawing round whose player prompt is the goal,
        /// or the fallback draw text when the goal is empty, and step 3 is a text question.
        /// goalType is "other" and drawOnStep is 2.
        /// </summary>
        private static GuidedQuestClassifyResponse BuildFallbackResponse(string goal)
        {
            string drawRoundPromptFallback = Localization.T("guidedCustomQuest.fallbackDrawRoundPrompt");
            return new GuidedQuestClassifyResponse
            {
                goalType = "other",
                drawOnStep = 2,
                step2 = new GuidedQuestStepPayload
                {
                    narratorLine = drawRoundPromptFallback,
                    kind = "draw",
                    voteOnDrawings = true,
                    drawing = new GuidedQuestDrawingPayload
                    {
                        id = "guided_custom_quest_subject",
                        optionType = "Named",
                        combatantIds = new List<string>(),
                        promptForPlayers = string.IsNullOrEmpty(goal) ? drawRoundPromptFallback : goal
                    }
                },
                step3 = new GuidedQuestStepPayload
                {
                    narratorLine = Localization.T("guidedCustomQuest.fallbackStep3Prompt"),
                    kind = "text",
                    voteOnDrawings = false,
                    drawing = new GuidedQuestDrawingPayload
                    {
                        id = "",
                        optionType = "Named",
                        combatantIds = new List<string>(),
                        promptForPlayers = ""
                    }
                }
            };
        }

        private void FinalizeQuestBriefAndKickoffNarrator()
        {
            QuestData quest = gameManager.currentQuest;
            if (quest == null)
            {
                return;
            }

            // Goals longer than 48 characters are cut to 45 plus an ellipsis, so a 60-character
            // goal gives a 46-character title; a goal of 48 or fewer is kept whole, and a blank
            // one uses the localized flyer title.
            string titleCandidate = goalText.Length > 48 ? goalText.Substring(0, 45) + "…" : goalText;
            if (string.IsNullOrWhiteSpace(titleCandidate))
            {
                titleCandidate = Localization.T("guidedCustomQuest.flyerTitle");
            }

            string description = Localization.T(
                "guidedCustomQuest.dynamicDescription",
                ("goal", goalText));

            string details;
            // pairedGroups stays set after paired mode until the next reset, so this branch tells
            // the two modes apart. Paired mode gives a header plus one line per group numbered
            // from 1, with empty summaries shown as unanswered; linear mode fills a single
            // template with both step summaries.
            if (pairedGroups != null && pairedGroups.Count > 0)
            {
                StringBuilder detailsBuilder = new StringBuilder(Localization.T(
                    "guidedCustomQuest.fullDetailsHeader",
                    ("goal", goalText),
                    ("goalType", goalType)));
                for (int i = 0; i < pairedGroups.Count; i++)
                {
                    PairedGroupState groupState = pairedGroups[i];
                    detailsBuilder.Append('\n');
                    detailsBuilder.Append(Localization.T(
                        "guidedCustomQuest.ingredientLine",
                        ("index", (i + 1).ToString()),
                        ("question", groupState.Question?.narratorLine ?? ""),
                        ("answer", string.IsNullOrEmpty(groupState.IngredientSummary)
                            ? Localization.T("guidedCustomQuest.unansweredIngredient")
                            : groupState.IngredientSummary)));
                }

                details = detailsBuilder.ToString();
            }
            else
            {
                details = Localization.T(
                    "guidedCustomQuest.fullDetailsTemplate",
                    ("goal", goalText),
                    ("goalType", goalType),
                    ("step2", step2Summary),
                    ("step3", step3Summary));
            }

            quest.Title = titleCandidate;
            quest.Description = description;
            quest.FullDetails = details;

            // An empty pick becomes "Tavern" and is always written to the first scene; a
            // transition is queued only for a non-Tavern id, compared case-insensitively.
            string chosenEnvId = string.IsNullOrEmpty(pickedEnvironmentId) ? "Tavern" : pickedEnvironmentId;
            ApplyInitialEnvironmentPick(quest, chosenEnvId);
            if (!string.Equals(chosenEnvId, "Tavern", StringComparison.OrdinalIgnoreCase))
            {
                gameManager.QuestManager?.SetPendingInitialEnvironmentTransition(chosenEnvId);
            }

            // Pushed after title, description, details and environment are set so the summary
            // reflects them; the call is async void and is not awaited.
            PushQuestToFirebase(quest);

            // A fresh runtime state for the first scene replaces any existing one; this is skipped
            // when there is no first scene or no quest manager.
            QuestScene firstScene = quest.GetFirstScene();
            if (firstScene != null && gameManager.QuestManager != null)
            {
                var runtimeState = new SceneRuntimeState();
                runtimeState.InitializeForScene(firstScene);
                gameManager.QuestManager.SceneRuntimeState = runtimeState;
            }

            // The quest context must be set before narration is requested so the quest-start turn
            // sees the new brief; the hero name falls back to localized text.
            string heroName = gameManager.HeroName ?? Localization.T("common.adventurer");
            gameManager.aiInteractor?.SetQuestContext(NarratorQuestContext.For(quest, heroName, gameManager.turnLimit));
            gameManager.aiInteractor?.RequestNarration(NarratorTurn.QuestStart);
        }

        /// <summary>Writes the quest summary to the room.</summary>
        private async void PushQuestToFirebase(QuestData quest)
        {
            // As an async void method its failures cannot reach the caller, so every exception is
            // caught and logged; nothing is written without a game code and a connected room.
            try
            {
                if (string.IsNullOrEmpty(gameManager.GameCode) || gameManager.RoomService == null || !gameManager.RoomService.IsConnected)
                {
                    return;
                }

                await gameManager.RoomService.ApplyPatch(
                    RoomQuestSummary.Patch(quest),
                    WriteDelivery.BestEffort);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GuidedCustomQuestHandler] Firebase quest patch failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Shape of the guidedQuestClassify result. The linear path reads step2 and step3, rebuilding
    /// them from questions when either is missing, and paired mode normalizes it into one question
    /// per group; environmentId always passes through ValidateEnvironmentPick.
    /// </summary>
    [Serializable]
    public class GuidedQuestClassifyResponse
    {
        public string goalType;
        public int drawOnStep;
        public GuidedQuestStepPayload step2;
        public GuidedQuestStepPayload step3;
        public List<GuidedQuestStepPayload> questions;
        public int drawQuestionIndex = -1;
        public string environmentId;
    }

    /// <summary>
    /// kind "draw", in any case, makes a drawing step and any other value a text step;
    /// voteOnDrawings reaches the message only when a drawing message is built.
    /// </summary>
    [Serializable]
    public class GuidedQuestStepPayload
    {
        public string narratorLine;
        public string kind;
        public bool voteOnDrawings;
        public GuidedQuestDrawingPayload drawing;
    }

    /// <summary>
    /// optionType "Enemy", in any case, maps to Enemy and anything else to Named; combatantIds
    /// matter only for a non-empty Enemy pool, and id is the key under which a winning drawing is
    /// cached.
    /// </summary>
    [Serializable]
    public class GuidedQuestDrawingPayload
    {
        public string id;
        public string optionType;
        public List<string> combatantIds;
        public string promptForPlayers;
    }
}
