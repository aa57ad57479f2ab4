using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    public sealed class CpuAnswerDeps
    {
        public Func<IReadOnlyList<Player>> Cpus;
        public Func<EnvironmentAIResponse> EnvironmentResponse;
        public Func<StructuredAIResponse> InterpretedNarration;
        public Func<AIChatMessage> Prompt;
        public Func<bool> StoryTurn;
        public Func<int> Round;
        /// <summary>
        /// Defaults let the dealer run with real dice, clock and randomness; tests can replace
        /// them.
        /// </summary>
        public Func<int> RollD20 = () => SkillCheckUtils.RollD20(false);
        public Func<float> AnswerSeconds;
        public ISystemClock Clock = new SystemClock();
        public Func<float> Random01 = () => UnityEngine.Random.value;

        public static CpuAnswerDeps ForGame(GameManager game) => new()
        {
            Cpus = () => CpuPlayers.In(game.RoomService?.Players),
            EnvironmentResponse = () => game.QuestManager?.LastEnvironmentResponse,
            InterpretedNarration = () => (game.aiInteractor as RemoteAIInteractor)?.LastStructuredResponse,
            Prompt = () => game.aiInteractor?.currentMessage,
            // A story turn is one whose answer round is open and not being collected as a group.
            StoryTurn = () => (game.AnswerAbilities?.RoundOpen ?? false) && !game.GroupAnswer.IsCollecting,
            Round = () => game.turnsTaken,
            AnswerSeconds = () => game.AnswerTimeLimit,
        };
    }

    /// <summary>
    /// Lets the CPU seats answer mini-game rounds.
    ///
    /// <para>
    /// The CPU seats share the environment node's pool of answer options and are
    /// picked deterministically, rotated by seat and round, so every client picks
    /// the same answers without any consensus.
    /// </para>
    /// </summary>
    public sealed class CpuAnswerDealer
    {
        private readonly RoomService roomService;
        private readonly CpuAnswerDeps deps;

        /// <summary>The environment response already dealt, so the same pool is never dealt twice.</summary>
        private EnvironmentAIResponse dealt;

        public CpuAnswerDealer(RoomService roomService, CpuAnswerDeps deps)
        {
            this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
            this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
        }

        /// <summary>
        /// True when the interpreted narration answers the current prompt: both end on the same dialogue line.
        /// </summary>
        public static bool Answers(StructuredAIResponse interpreted, AIChatMessage prompt)
        {
            var lines = interpreted?.dialogueLines;
            var contract = prompt?.DialogueLines;
            // Compared by reference, so the narration must hold the very same line object as the
            // prompt, not an equal string.
            return lines != null && contract != null && lines.Count > 0 && contract.Count > 0
                && ReferenceEquals(lines[lines.Count - 1], contract[contract.Count - 1]);
        }

        /// <summary>
        /// The CPU seat's answer: every seat deals a different option, and it turns as the rounds go by, so
        /// one CPU never answers the same thing every time.
        /// </summary>
        public static string AnswerFor(IReadOnlyList<string> botAnswers, int seat, int round)
        {
            if (botAnswers == null || botAnswers.Count == 0) return null;
            // Seat and round are added so seats differ and each seat rotates per round. Example: 3
            // options, seat 1, round 4 gives index 2; a negative round counts as 0.
            var index = (seat + Math.Max(0, round)) % botAnswers.Count;
            var answer = SpeechText.Sanitize(botAnswers[index]);
            // Sanitizing may yield null; the answer is cut at 200 characters.
            return answer?.ClipAt(200);
        }

        /// <summary>
        /// Deals every CPU seat an answer from the environment node's pool, once per environment response.
        /// </summary>
        public void Deal()
        {
            var environment = deps.EnvironmentResponse();
            // The same response object is dealt only once, however often Deal is called.
            if (environment?.botAnswers == null || ReferenceEquals(environment, dealt)) return;
            if (!deps.StoryTurn() || !Answers(deps.InterpretedNarration(), deps.Prompt())) return;
            // Marked dealt before the CPU check, so a response seen with no CPUs is not dealt
            // later either.
            dealt = environment;

            var cpus = deps.Cpus();
            if (cpus == null || cpus.Count == 0) return;

            var round = deps.Round();
            // Answer times are whole Unix seconds.
            var now = (int)deps.Clock.UtcNow.ToUnixTimeSeconds();
            // CPU answers land within the first half of the answer time; a negative limit gives a
            // zero window.
            var window = Math.Max(0f, deps.AnswerSeconds()) * 0.5f;
            var patch = new Dictionary<string, object>();
            for (var seat = 0; seat < cpus.Count; seat++)
            {
                var text = AnswerFor(environment.botAnswers, seat, round);
                if (text == null) continue;

                // SubmissionRound is what every valid-round check reads, so leaving it 0 would reject the answer.
                var answer = new Answer(cpus[seat].Id, text)
                {
                    PlayerName = cpus[seat].Name,
                    DiceRoll = deps.RollD20(),
                    Time = now + (int)(deps.Random01() * window),
                    SubmissionRound = round,
                };
                // One key per CPU, so a repeated write overwrites rather than duplicates its
                // answer.
                patch["submissions/answers/" + answer.Id] = answer.ToFirebaseDictionary();
            }

            // All CPU answers go out as a single best-effort patch.
            if (patch.Count > 0) roomService.ApplyPatch(patch, WriteDelivery.BestEffort);
        }
    }
}
