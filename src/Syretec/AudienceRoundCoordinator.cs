using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;

namespace Syretec
{
    /// <summary>Host source of truth for the audience answer desk and its wire rendering.</summary>
    public sealed class AudienceRoundCoordinator
    {
        private readonly RoomService roomService;
        private readonly AudienceManager audienceManager;
        private readonly AudienceRoundDeps deps;

        /// <summary>Raw "audienceAnswers" subscription, stored for Unsubscribe.</summary>
        private Action<Dictionary<string, object>> submissionsHandler;

        private readonly AudienceAnswerDesk desk = new AudienceAnswerDesk();

        private const string SubmissionType = "audienceAnswers";

        /// <summary>
        /// Starts unequal to any real id, and to null when there are no players, so the first
        /// non-forced publish always goes out.
        /// </summary>
        private const string Unpublished = "";

        /// <summary>Last raw submissions map (host ingest source).</summary>
        private Dictionary<string, object> lastSubmissions;

        /// <summary>The audience host id last published.</summary>
        private string publishedHostId = Unpublished;

        public AudienceRoundCoordinator(RoomService roomService, AudienceManager audienceManager, AudienceRoundDeps deps)
        {
            this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
            this.audienceManager = audienceManager ?? throw new ArgumentNullException(nameof(audienceManager));
            this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
        }

        /// <summary>This room's answer desk: the staging surface between the wire and the ballot.</summary>
        public AudienceAnswerDesk Desk => desk;

        /// <summary>Shared room roster (players by id).</summary>
        private IReadOnlyDictionary<string, Player> Players => roomService.Players;

        /// <summary>
        /// Hands the allow/remove verdicts to the session's resolver and subscribes
        /// to submissions and roster changes once.
        /// </summary>
        public void BindToSession(SubmissionResolver submissionResolver)
        {
            if (submissionResolver == null) throw new ArgumentNullException(nameof(submissionResolver));
            submissionResolver.Configure(new AudienceDeps { Allow = TryAllow, Remove = TryRemove, VoteStands = VoteStands });
            // Configure runs on every bind, but the submissions and roster subscriptions are added
            // once.
            if (submissionsHandler != null) return; // already subscribed
            submissionsHandler = OnSubmissions;
            roomService.SubscribeSubmissions(SubmissionType, submissionsHandler);
            roomService.PlayersChanged += OnRosterChanged;
        }

        public void Stop()
        {
            audienceManager.StopHeartbeat();
            if (submissionsHandler == null) return;
            roomService.UnsubscribeSubmissions(SubmissionType, submissionsHandler);
            roomService.PlayersChanged -= OnRosterChanged;
            submissionsHandler = null;
        }

        /// <summary>Open a fresh answer desk + floor, or close it (Hidden).</summary>
        public void OpenRound(AudienceRoundMode mode, string prompt)
        {
            if (mode == AudienceRoundMode.Hidden) { CloseRound(); return; }
            // Closing first wipes the previous round's entries even when the new mode is Watch.
            desk.Close(); // the desk is per prompt round
            lastSubmissions = null;
            int? slots = mode == AudienceRoundMode.Open
                ? AudienceRoundPolicy.OpenSlots(Players.Count)
                : (int?)null; // Watch: floor only, no desk
            long round = audienceManager.OpenRound(prompt, slots);
            if (slots.HasValue) desk.Open(round, slots.Value);
            PublishAudienceHost(force: true);
        }

        /// <summary>
        /// Seat allowed audience cards in the ballot's free seats; cards that find no
        /// seat go back to waiting and the desk is republished.
        /// </summary>
        public void SeatAllowedAnswers(List<Answer> ballot)
        {
            if (ballot == null) return;
            ballot.AddRange(desk.Seat(FreeSeats(ballot), out int sentBack));
            // Nothing is republished when every allowed card found a seat.
            if (sentBack == 0) return;
            Debug.LogWarning($"[AudienceRoundCoordinator] {sentBack} allowed audience answer(s) found no seat on the ballot; back to waiting");
            PublishDesk();
        }

        /// <summary>
        /// While the ballot holds more than 8 answers, the newest seated audience card
        /// goes back to waiting and leaves the vote. No-op without a ballot.
        /// </summary>
        public void KeepPlayerSeats()
        {
            List<Answer> ballot = deps.CurrentAnswers?.Invoke();
            if (ballot == null) return;
            bool unseated = false;
            // Eight is the ballot cap; a late player card takes a seat from the newest audience
            // card, one card at a time, until the ballot fits or no audience card is seated.
            while (ballot.Count > 8)
            {
                Answer left = desk.UnseatNewest();
                if (left == null) break; // no audience seats left
                unseated = true;
                Debug.Log($"[AudienceRoundCoordinator] A late player card takes {left.Id}'s seat; it goes back to waiting");
                // The card is taken off the desk before it leaves the vote, so the desk doesn't
                // still count it as seated.
                deps.RemoveAnswerFromVote?.Invoke(left.Id);
            }
            if (unseated) PublishDesk();
        }

        /// <summary>
        /// Close the desk and, if a round was open (or under `force`), clear the
        /// audience data.
        /// </summary>
        public Task CloseRound(bool force = false)
        {
            bool wasOpen = audienceManager.IsRoundOpen;
            desk.Close();
            lastSubmissions = null;
            // Without `force`, the audience data is cleared only if a round was actually open.
            if (!wasOpen && !force) return Task.CompletedTask;
            return audienceManager.ClearAudienceData();
        }

        /// <summary>
        /// Read the accumulated audience votes, close the round and fold the votes
        /// into the ballot with a gold pool capped at 10.
        /// </summary>
        public async Task TallyAudienceVotes(IReadOnlyList<Answer> answers)
        {
            Dictionary<string, object> voteCounts = null;
            if (audienceManager.IsRoundOpen)
            {
                voteCounts = await audienceManager.ReadVoteCounts();
                // The close isn't awaited; the counts were already read, so the tally doesn't wait
                // on the clear.
                _ = CloseRound(false);
            }
            // A null map still runs Apply, which resets the audience fields on every card to zero.
            int tallied = AudienceVoteTally.Apply(answers, voteCounts, 10);
            Debug.Log($"[AudienceRoundCoordinator] Tallied {tallied} audience votes");
        }

        /// <summary>
        /// Republish the audience host, then fit the desk to the roster's open slots
        /// and re-ingest the last submissions; publishes the desk if it changed.
        /// </summary>
        private void OnRosterChanged()
        {
            PublishAudienceHost(false);
            if (!desk.IsOpen) return;
            // Shrink runs before the re-ingest so a player's arrival frees or removes seats before
            // rows that are left over refill them.
            bool changed = desk.Shrink(AudienceRoundPolicy.OpenSlots(Players.Count));
            if (lastSubmissions != null) changed |= desk.Ingest(lastSubmissions, IsRostered);
            if (changed) PublishDesk();
        }

        /// <summary>
        /// Whether a vote for `answerId` stands: always outside voting, otherwise only
        /// if the ballot is empty or still holds that answer.
        /// </summary>
        private bool VoteStands(string answerId)
        {
            if (State() != GameState.Voting) return true;
            List<Answer> ballot = deps.CurrentAnswers?.Invoke();
            // An empty or missing ballot lets every vote stand; otherwise a vote for a card that
            // left the ballot is dropped.
            return ballot == null || ballot.Count == 0 || ballot.Exists(answer => answer?.Id == answerId);
        }

        /// <summary>Stores the new submissions map and ingests it into an open desk.</summary>
        private void OnSubmissions(Dictionary<string, object> submissions)
        {
            lastSubmissions = submissions;
            if (!desk.IsOpen) return;
            if (desk.Ingest(submissions, IsRostered)) PublishDesk();
        }

        private void PublishDesk()
        {
            audienceManager.PublishAnswerDesk(desk.BuildSharedProjection(), desk.RemainingSlots, desk.BuildEntryStatuses());
        }

        /// <summary>Publishes the derived audience host when it changed, or always under `force`.</summary>
        private void PublishAudienceHost(bool force)
        {
            string hostId = AudienceHostSelector.Select(Players.Values);
            if (!force && hostId == publishedHostId) return;
            publishedHostId = hostId;
            audienceManager.PublishAudienceHost(hostId);
        }

        private GameState State()
        {
            return deps.State?.Invoke() ?? GameState.PreGame;
        }

        /// <summary>
        /// The host's allow verdict: on success the card is minted, rewritten, seated
        /// during voting, and the desk is republished.
        /// </summary>
        public bool TryAllow(string senderId, string audienceKey)
        {
            GameState state = State();
            // An empty list stands in when there is no ballot, so the seat check counts zero
            // player answers.
            List<Answer> ballot = deps.CurrentAnswers?.Invoke() ?? new List<Answer>();
            // The host is re-derived from the live roster on every verdict, not read from the
            // value last published.
            AudienceAllowVerdict verdict = desk.EvaluateAllow(audienceKey, senderId, AudienceHostSelector.Select(Players.Values), AcceptsHostVerdicts(state), Players.Count, ballot, deps.AdmitsText);
            if (verdict != AudienceAllowVerdict.Allowed)
            {
                Debug.Log($"[AudienceRoundCoordinator] audienceAllow '{audienceKey}' from {senderId} refused: {verdict}");
                return false;
            }
            Answer card = desk.Allow(audienceKey, deps.RollD20(), (int)deps.Clock.UtcNow.ToUnixTimeSeconds());
            if (card != null) deps.RewriteCard(card);
            Debug.Log($"[AudienceRoundCoordinator] Allowed audience answer {card?.Id} in {state}");
            // Outside voting the allowed card waits unseated; SeatAllowedAnswers places it when
            // the ballot is built.
            if (state == GameState.Voting)
            {
                foreach (Answer seated in desk.Seat(FreeSeats(ballot), out _))
                {
                    deps.SeatAnswerInVote?.Invoke(seated);
                }
            }
            PublishDesk();
            return true;
        }

        /// <summary>
        /// The host's remove verdict: on success the entry leaves the desk, the last
        /// submissions are re-ingested, the desk is republished and a seated card
        /// leaves the vote.
        /// </summary>
        public bool TryRemove(string senderId, string audienceKey)
        {
            GameState state = State();
            AudienceRemoveVerdict verdict = desk.EvaluateRemove(audienceKey, senderId, AudienceHostSelector.Select(Players.Values), AcceptsHostVerdicts(state));
            if (verdict != AudienceRemoveVerdict.Removed)
            {
                Debug.Log($"[AudienceRoundCoordinator] audienceRemove '{audienceKey}' from {senderId} refused: {verdict}");
                return false;
            }
            desk.Remove(audienceKey, out Answer seatedCard);
            // Re-ingesting lets a row that was held back for lack of slots take the freed slot.
            if (lastSubmissions != null) desk.Ingest(lastSubmissions, IsRostered);
            Debug.Log($"[AudienceRoundCoordinator] Removed audience answer '{audienceKey}'{(seatedCard != null ? " from the ballot" : "")} in {state}");
            PublishDesk();
            // The card leaves the vote after the desk is published, so it is already off the desk.
            if (seatedCard != null) deps.RemoveAnswerFromVote?.Invoke(seatedCard.Id);
            return true;
        }

        /// <summary>Host verdicts are taken while answers are submitted and during voting.</summary>
        private static bool AcceptsHostVerdicts(GameState state)
        {
            return state == GameState.SubmittingAnswers || state == GameState.Voting;
        }

        /// <summary>Free seats on a ballot of at most 8 answers.</summary>
        private static int FreeSeats(List<Answer> ballot)
        {
            return Math.Max(0, 8 - ballot.Count);
        }

        /// <summary>Whether the key belongs to a player in the room.</summary>
        private bool IsRostered(string key)
        {
            return !string.IsNullOrEmpty(key) && Players.ContainsKey(key);
        }
    }
}
