using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// The pure arithmetic of a group-answer round: typed segments joined in writer order, each
    /// clipped to the shared budget, filed under one leader chosen from the writers who submitted.
    ///
    /// Each contributor's segment is clipped before it is joined, so an over-long line cannot
    /// crowd out the other writers' words.
    /// </summary>
    public static class GroupAnswerComposer
    {
        /// <summary>
        /// One writer's clipped, single-line segment: the submitted answer when there is one, else
        /// the live draft, cut to the shared budget. Newlines are folded into spaces before clipping,
        /// so a segment never breaks the joined line (<see cref="Compose"/> uses the same text, so
        /// the live card and the committed answer agree).
        /// </summary>
        public static string PartText(string submitted, string draft, int segmentLength)
        {
            string raw = submitted ?? draft ?? string.Empty;
            // Folding "\r\n" first turns a Windows line break into one space rather than two; each
            // remaining lone '\r' or '\n' then becomes one space, so the length before clipping
            // changes only by that pair.
            raw = raw.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            // A non-positive budget means no clipping at all, so 0 (the inactive round's length)
            // passes the whole text through.
            return segmentLength <= 0 ? raw : raw.ClipAt(segmentLength);
        }

        /// <summary>
        /// Writers are visited in the order given, and that order is both the text order and the
        /// contributor order. A blank segment is still appended, but it adds no contributor and
        /// attaches no ability or item.
        /// </summary>
        public static GroupAnswerComposition Compose(
            IReadOnlyList<string> writerIds,
            IReadOnlyDictionary<string, Answer> submitted,
            IReadOnlyDictionary<string, string> drafts,
            int segmentLength,
            int submissionRound,
            Func<string, string> nameFor,
            int fallbackDiceRoll)
        {
            var text = new System.Text.StringBuilder();
            var contributors = new List<string>();
            var abilities = new List<AttachedAnswerAbility>();
            var items = new Dictionary<string, string>();
            var presented = new List<Answer>();

            // A null writer list or null lookups behave as empty, so the result is Empty rather
            // than an exception.
            foreach (string id in writerIds ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(id)) continue;
                Answer submission = null;
                submitted?.TryGetValue(id, out submission);
                string draft = null;
                drafts?.TryGetValue(id, out draft);

                string segment = PartText(submission?.Content, draft, segmentLength);
                // Segments are appended with no separator, so any spacing between writers' words
                // must come from the text itself.
                text.Append(segment);
                // Whitespace-only text is still appended above, but it never makes its writer a
                // contributor.
                if (string.IsNullOrWhiteSpace(segment)) continue;

                contributors.Add(id);
                if (submission != null)
                {
                    presented.Add(submission);
                    if (!string.IsNullOrEmpty(submission.Ability))
                        abilities.Add(new AttachedAnswerAbility(id, submission.Ability));
                    if (!string.IsNullOrEmpty(submission.ClaimedItem))
                        items[id] = submission.ClaimedItem;
                }
            }

            // Trimming drops only the outer spaces; the inner spacing between segments stays as
            // typed.
            string joined = text.ToString().Trim();
            // Both checks are needed: text may be non-empty after trimming only because of spaces,
            // and contributors may be empty even when drafts exist.
            if (joined.Length == 0 || contributors.Count == 0) return GroupAnswerComposition.Empty;

            // The leader's dice roll and time carry the composed answer, so they come from one of
            // the writers who submitted rather than a fresh roll.
            Answer leader = presented.Count > 0 ? AnswerMergeHelper.SelectLeaderAnswer(presented) : null;
            // When nobody submitted, the first contributor in writer order files the answer, and
            // the fallback roll with time 0 is used below.
            string leaderId = leader?.PlayerId ?? contributors[0];

            var answer = new Answer(leaderId, joined)
            {
                PlayerName = Localization.JoinList(contributors.Select(id =>
                    nameFor?.Invoke(id) ?? id)),
                DiceRoll = leader != null ? leader.DiceRoll : fallbackDiceRoll,
                Time = leader != null ? leader.Time : 0,
                SubmissionRound = submissionRound,
                GroupAbilities = abilities.Count > 0 ? abilities : null,
                GroupDice = items.Count > 0 ? items : null,
            };

            return new GroupAnswerComposition(answer, contributors);
        }
    }

    public sealed class GroupAnswerComposition
    {
        /// <summary>
        /// This shared instance has a null Answer, so callers must check Answer before using it.
        /// </summary>
        public static readonly GroupAnswerComposition Empty =
            new GroupAnswerComposition(null, Array.Empty<string>());

        /// <summary>The one composed answer — null when nobody wrote anything at all.</summary>
        public Answer Answer { get; }

        /// <summary>
        /// Everyone whose words are part of that answer, in writer order. The answer itself is
        /// filed under the leader (<see cref="Answer.PlayerId"/>), and the whole group still lands
        /// together when it is guessed.
        /// </summary>
        public IReadOnlyList<string> MemberIds { get; }

        public GroupAnswerComposition(Answer answer, IReadOnlyList<string> memberIds)
        {
            Answer = answer;
            MemberIds = memberIds;
        }

        /// <summary>
        /// The composed answer shaped as the shared <c>pairedSubmitters</c> record (filer id -> the
        /// writers under them), so the guess result can land the whole group, not only the writer who
        /// was filed here.
        /// </summary>
        public Dictionary<string, string[]> ToPairedSubmitters()
        {
            var pairs = new Dictionary<string, string[]>();
            // With no answer the record stays empty, and no filer is published.
            if (Answer != null) pairs[Answer.PlayerId] = MemberIds.ToArray();
            return pairs;
        }
    }
}
