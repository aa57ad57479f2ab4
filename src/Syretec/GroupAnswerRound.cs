using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One writer in a group-answer round — who types a segment, in slot order.
    /// Everyone here is at the table as a real player: players who do not count and companions are
    /// excluded by the caller, so nobody is asked to write and then skipped.
    /// </summary>
    public readonly struct GroupAnswerWriter
    {
        public readonly string PlayerId;
        public readonly string Name;
        public readonly Color Color;

        public GroupAnswerWriter(string playerId, string name, Color color)
        {
            PlayerId = playerId;
            Name = name;
            Color = color;
        }
    }

    /// <summary>One row of the live card: a writer and the text currently on their pad.</summary>
    public readonly struct GroupAnswerCardEntry
    {
        public readonly GroupAnswerWriter Writer;
        public readonly string Text;

        public GroupAnswerCardEntry(GroupAnswerWriter writer, string text)
        {
            Writer = writer;
            Text = text;
        }
    }

    /// <summary>
    /// A group-answer round: the writers, their live drafts and the per-writer budget. It feeds the
    /// shared card as segments arrive and composes the one joined answer once every segment is in,
    /// which the caller then puts to the vote.
    /// </summary>
    public class GroupAnswerRound
    {
        /// <summary>
        /// Whether the full intro has already been spoken this session. Consumed by
        /// <see cref="TakeIntroLines"/>.
        /// </summary>
        public static bool HasPlayedFullIntroThisSession { get; set; }

        private readonly System.Action<Dictionary<string, object>> draftsHandler;

        public GroupAnswerRound()
        {
            // The delegate is created once and kept so that Unsubscribe receives the same instance
            // that Subscribe got; a fresh method-group conversion might not match it.
            draftsHandler = ApplyDrafts;
        }

        public bool IsActive { get; private set; }

        /// <summary>
        /// False once the round has been completed and handed off to the vote.
        /// </summary>
        public bool IsCollecting { get; private set; }

        /// <summary>The per-writer character budget for this round (0 when inactive).</summary>
        public int SegmentLength { get; private set; }

        private readonly Dictionary<string, string> drafts =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> Drafts => drafts;

        /// <summary>
        /// The narrator lines before a group-answer round: the full explanation the first time this
        /// session, only the intro line on every later round.
        /// </summary>
        public static IReadOnlyList<NarratorDialogue> TakeIntroLines()
        {
            // The first call flips the flag, so only that one call in the session returns the
            // three lines.
            bool firstRead = !HasPlayedFullIntroThisSession;
            HasPlayedFullIntroThisSession = true;
            return firstRead
                ? new[]
                {
                    NarratorDialogue.GroupAnswerIntro,
                    NarratorDialogue.GroupAnswerExplain,
                    NarratorDialogue.GroupAnswerEncourage,
                }
                : new[] { NarratorDialogue.GroupAnswerIntro };
        }

        /// <summary>
        /// Open a round with the given segment budget and start listening to the writers' drafts
        /// in the room, when there is one.
        /// </summary>
        public void Begin(RoomService room, int segmentLength)
        {
            // Reset also unsubscribes any earlier room before the new one is stored.
            Reset();
            // The budget is at least 1, so an active round never reaches PartText's no-clip path
            // at 0.
            SegmentLength = Math.Max(1, segmentLength);
            IsActive = true;
            IsCollecting = true;
            roomService = room;
            roomService?.SubscribeSubmissions("answerDrafts", draftsHandler);
            Debug.Log($"[GroupAnswerRound] Round opened: {SegmentLength} characters per part");
        }

        /// <summary>
        /// Write the round's fields into a state update: the group-answer flag and segment length
        /// while collecting answers, the flag cleared otherwise.
        /// </summary>
        public void WriteStateFields(GameState state, IDictionary<string, object> updates)
        {
            bool live = state == GameState.SubmittingAnswers && IsCollecting;
            // The flag is written as null rather than false, so the field is removed from the
            // update when the round is not live.
            updates["groupAnswer"] = live ? (object)true : null;
            if (live) updates["answerLength"] = SegmentLength;
        }

        /// <summary>
        /// Apply a drafts snapshot: the writers' latest unsent text, replacing what we had. A missing
        /// or null slice clears everything.
        /// </summary>
        public void ApplyDrafts(Dictionary<string, object> slice)
        {
            // Each snapshot replaces the drafts completely: a writer missing from it loses their
            // draft, and non-string values are dropped.
            drafts.Clear();
            if (slice == null) return;
            foreach (var entry in slice)
            {
                if (entry.Value is string text) drafts[entry.Key] = text;
            }
        }

        /// <summary>
        /// The round's writers, in slot order: every occupied seat whose player counts toward round
        /// completion, companions excluded.
        /// </summary>
        public static List<GroupAnswerWriter> Writers(
            IEnumerable<(string id, bool isCompanion, Color color)> slotsInOrder,
            IReadOnlyDictionary<string, Player> players)
        {
            var writers = new List<GroupAnswerWriter>();
            if (slotsInOrder == null || players == null) return writers;
            foreach (var slot in slotsInOrder)
            {
                if (slot.isCompanion || string.IsNullOrEmpty(slot.id)) continue;
                // Seats whose player is not in the roster are skipped rather than added with empty
                // details.
                if (!players.TryGetValue(slot.id, out Player player)) continue;
                if (!PlayerRosterManager.CountsTowardRoundCompletion(player)) continue;
                writers.Add(new GroupAnswerWriter(player.Id, player.Name, slot.color));
            }
            return writers;
        }

        /// <summary>
        /// The live card as drawn right now: each writer with the text on their pad. Submitted parts
        /// are clipped like drafts so the projector and the pads never disagree about the picture.
        /// </summary>
        public List<GroupAnswerCardEntry> CardEntries(
            IReadOnlyList<GroupAnswerWriter> writers, IReadOnlyList<Answer> answers)
        {
            var byPlayer = ByPlayer(answers);
            var entries = new List<GroupAnswerCardEntry>();
            foreach (var writer in writers)
            {
                byPlayer.TryGetValue(writer.PlayerId, out Answer submitted);
                // A writer who has submitted shows the submitted text; the draft is used only as a
                // fallback inside PartText.
                drafts.TryGetValue(writer.PlayerId, out string draft);
                entries.Add(new GroupAnswerCardEntry(
                    writer,
                    GroupAnswerComposer.PartText(submitted?.Content, draft, SegmentLength)));
            }
            return entries;
        }

        /// <summary>
        /// True when nobody is still typing: every writer has either submitted or has nothing typed.
        /// </summary>
        public bool AllTypedPartsSubmitted(
            IReadOnlyList<GroupAnswerWriter> writers, IReadOnlyList<Answer> answers)
        {
            var byPlayer = ByPlayer(answers);
            foreach (var writer in writers)
            {
                // A submitted answer counts as done even when its content is blank.
                if (byPlayer.ContainsKey(writer.PlayerId)) continue;
                // A writer with nothing typed yet counts as done for the round.
                if (drafts.TryGetValue(writer.PlayerId, out string draft)
                    && !string.IsNullOrWhiteSpace(draft)) return false;
            }
            return true;
        }

        /// <summary>
        /// The one composed answer once the cards are in: segments joined in slot order, each
        /// clipped to the shared budget, with dice and time taken from the leading writer's answer
        /// (or the fallback roll when nobody submitted).
        ///
        /// Side effect: stops listening to drafts and ends collecting for this round.
        /// </summary>
        public GroupAnswerComposition Complete(
            IReadOnlyList<GroupAnswerWriter> writers, IReadOnlyList<Answer> answers,
            int submissionRound, int fallbackDiceRoll)
        {
            var memberIds = new List<string>();
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var writer in writers)
            {
                memberIds.Add(writer.PlayerId);
                names[writer.PlayerId] = writer.Name;
            }

            // The drafts are passed to Compose before StopListening, so a writer who never
            // submitted is still included through their last draft.
            var composition = GroupAnswerComposer.Compose(
                memberIds, ByPlayer(answers), drafts, SegmentLength, submissionRound,
                id => names.TryGetValue(id, out string n) ? n : id, fallbackDiceRoll);

            StopListening();
            IsCollecting = false;
            Debug.Log($"[GroupAnswerRound] Round closed: {composition.MemberIds.Count} of "
                + $"{writers.Count} writers wrote \"{composition.Answer?.Content}\"");
            return composition;
        }

        public void Reset()
        {
            StopListening();
            drafts.Clear();
            IsActive = false;
            IsCollecting = false;
            SegmentLength = 0;
        }

        private void StopListening()
        {
            roomService?.UnsubscribeSubmissions("answerDrafts", draftsHandler);
            roomService = null;
        }

        private RoomService roomService;

        private static Dictionary<string, Answer> ByPlayer(IReadOnlyList<Answer> answers)
        {
            var byPlayer = new Dictionary<string, Answer>(StringComparer.Ordinal);
            if (answers == null) return byPlayer;
            foreach (var answer in answers)
            {
                if (answer != null && !string.IsNullOrEmpty(answer.PlayerId))
                    byPlayer[answer.PlayerId] = answer;
            }
            return byPlayer;
        }
    }
}
