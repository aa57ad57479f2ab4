/*
 * Filters and merges the answers used in the voting phase. Static helpers limit answers to the
 * current round and seated roster, reset votes into a path-keyed patch, and move answers to a new
 * author id. IngestLateAnswers compares a fresh snapshot with the answers already in play: it
 * refreshes attachments on known ids, skips non-leaders of merged groups, and folds text
 * duplicates into groups of paired submitters. It then returns what to add.
 * BuildPendingRevealOrder picks the unrevealed cards, one per group, in time order, and every
 * leader lookup goes through the injected PartyLeaderManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

public class VotingAnswerProcessor
{
    /// <summary>
    /// PairedSubmitters can be the same dictionary the caller passed in, changed in place by
    /// merges, so PairedSubmittersChanged is the signal to act on it.
    /// </summary>
    public readonly struct LateAnswerIngestResult
    {
        public readonly IReadOnlyList<Answer> AnswersToAdd;
        public readonly Dictionary<string, string[]> PairedSubmitters;
        public readonly bool PairedSubmittersChanged;
        public readonly bool AttachmentsChanged;

        public LateAnswerIngestResult(
            IReadOnlyList<Answer> answersToAdd,
            Dictionary<string, string[]> pairedSubmitters,
            bool pairedSubmittersChanged,
            bool attachmentsChanged = false)
        {
            AnswersToAdd = answersToAdd;
            PairedSubmitters = pairedSubmitters;
            PairedSubmittersChanged = pairedSubmittersChanged;
            AttachmentsChanged = attachmentsChanged;
        }
    }

    private readonly PartyLeaderManager partyLeaderManager;

    public VotingAnswerProcessor(PartyLeaderManager partyLeaderManager)
    {
        this.partyLeaderManager = partyLeaderManager;
    }

    /// <summary>
    /// Lazy filter that keeps non-null answers of the given round whose author id is a key in
    /// players; a null input yields an empty sequence instead of throwing.
    /// </summary>
    public static IEnumerable<Answer> RosteredRoundAnswers(
        IEnumerable<Answer> answers,
        IReadOnlyDictionary<string, Player> players,
        int round)
    {
        if (answers == null || players == null)
        {
            return Enumerable.Empty<Answer>();
        }

        return answers.Where(answer =>
            answer != null &&
            answer.SubmissionRound == round &&
            !string.IsNullOrEmpty(answer.PlayerId) &&
            players.ContainsKey(answer.PlayerId));
    }

    /// <summary>
    /// Clears each voter's vote in memory and records matching patch entries; voters with no id are
    /// skipped so no path is built from an empty id.
    /// </summary>
    public static void ResetVotes(
        IEnumerable<Player> voters,
        Dictionary<string, object> patch,
        bool clearSubmissions)
    {
        if (voters == null)
        {
            return;
        }

        foreach (Player voter in voters)
        {
            if (voter == null || string.IsNullOrEmpty(voter.Id))
            {
                continue;
            }

            voter.HasVoted = false;
            voter.Vote = null;
            AddVoteReset(patch, voter.Id, clearSubmissions);
        }
    }

    /// <summary>
    /// The entries are written as null so they clear the stored values; with clearSubmission the
    /// voter's entry under submissions/vote is cleared too. patch must not be null.
    /// </summary>
    public static void AddVoteReset(
        Dictionary<string, object> patch,
        string voterId,
        bool clearSubmission)
    {
        patch["players/" + voterId + "/hasVoted"] = false;
        patch["players/" + voterId + "/vote"] = null;
        if (clearSubmission)
        {
            patch["submissions/vote/" + voterId] = null;
        }
    }

    /// <summary>
    /// Moves every answer authored by oldPlayerId to newPlayerId. While collecting, an answer whose
    /// Id equals the old player id is renamed as well, so it keeps matching its author.
    /// </summary>
    public static void RekeyAuthor(
        IEnumerable<Answer> answers,
        string oldPlayerId,
        string newPlayerId,
        bool collecting)
    {
        if (answers == null || string.IsNullOrEmpty(oldPlayerId) ||
            string.IsNullOrEmpty(newPlayerId))
        {
            return;
        }

        foreach (Answer answer in answers)
        {
            if (answer == null || answer.PlayerId != oldPlayerId)
            {
                continue;
            }

            answer.PlayerId = newPlayerId;
            if (collecting && answer.Id == oldPlayerId)
            {
                answer.Id = newPlayerId;
            }
        }
    }

    public LateAnswerIngestResult IngestLateAnswers(
        IEnumerable<Answer> snapshotAnswers,
        IReadOnlyList<Answer> currentAnswers,
        Dictionary<string, string[]> pairedSubmitters,
        HashSet<string> revealedIds,
        int currentRound)
    {
        List<Answer> answersToAdd = new List<Answer>();
        if (snapshotAnswers == null)
        {
            return new LateAnswerIngestResult(answersToAdd, pairedSubmitters, false);
        }

        // allIngested starts as a copy of the current answers and grows with each accepted
        // snapshot answer, so duplicates within a single snapshot are caught too.
        IReadOnlyList<Answer> snapshotList = currentAnswers ?? Array.Empty<Answer>();
        List<Answer> allIngested = new List<Answer>(snapshotList);
        Dictionary<string, string[]> updatedPairs = pairedSubmitters;
        Dictionary<string, string[]> originalPairs = pairedSubmitters;
        bool pairedChanged = false;
        bool alsoAttachmentsChanged = false;

        foreach (Answer snap in snapshotAnswers)
        {
            if (snap == null || string.IsNullOrEmpty(snap.Id))
            {
                continue;
            }

            if (snap.SubmissionRound != currentRound)
            {
                continue;
            }

            // Cards already revealed are never updated or re-added.
            if (revealedIds != null && revealedIds.Contains(snap.Id))
            {
                continue;
            }

            // A known id only refreshes its fields: ClaimedItem is always copied, and an Ability
            // or Item change sets the attachments flag so the caller republishes.
            Answer existing = allIngested.FirstOrDefault(a => a.Id == snap.Id);
            if (existing != null)
            {
                existing.ClaimedItem = snap.ClaimedItem;
                if (existing.Ability != snap.Ability || existing.Item != snap.Item)
                {
                    existing.Ability = snap.Ability;
                    existing.Item = snap.Item;
                    alsoAttachmentsChanged = true;
                }
                continue;
            }

            // Only a group leader's answer may enter as a new card. When the map was passed in
            // non-null, merges made earlier in this pass are seen here, because it is the same
            // dictionary.
            if (originalPairs != null && originalPairs.Count > 0)
            {
                string leaderForSnap = FindLeaderId(originalPairs, snap.PlayerId);
                if (leaderForSnap != snap.PlayerId)
                {
                    continue;
                }
            }

            // Drawings skip duplicate detection. Text is matched only against non-audience
            // answers, and a match joins the duplicate's group instead of becoming a new card.
            if (!snap.ContainsDrawing)
            {
                IEnumerable<Answer> textPool = allIngested.Where(a => !AudienceAnswerIds.IsAudienceAnswer(a));
                Answer dup = AnswerMergeHelper.FindTextDuplicate(
                    textPool,
                    AnswerMergeHelper.SubmittedText(snap),
                    snap.Ability,
                    snap.ClaimedItem);
                if (dup != null)
                {
                    updatedPairs = MergeDuplicateIntoGroup(dup, snap, updatedPairs);
                    pairedChanged = true;
                    continue;
                }
            }

            answersToAdd.Add(snap);
            allIngested.Add(snap);
        }

        return new LateAnswerIngestResult(answersToAdd, updatedPairs, pairedChanged, alsoAttachmentsChanged);
    }

    /// <summary>
    /// Returns unrevealed answers sorted by Time. When groups exist, the descending pass keeps each
    /// leader's latest answer, and the survivors are returned oldest first. For example, if group A
    /// has times 5 and 9 and B leads itself at 7, the result is B(7), A(9).
    /// </summary>
    public List<Answer> BuildPendingRevealOrder(
        IReadOnlyList<Answer> currentAnswers,
        HashSet<string> revealedIds,
        Dictionary<string, string[]> pairedSubmitters)
    {
        IReadOnlyList<Answer> answers = currentAnswers ?? Array.Empty<Answer>();
        List<Answer> pending = answers
            .Where(a => a != null && !string.IsNullOrEmpty(a.Id) && (revealedIds == null || !revealedIds.Contains(a.Id)))
            .OrderBy(a => a.Time)
            .ToList();

        if (pairedSubmitters != null && pairedSubmitters.Count > 0)
        {
            Dictionary<string, Answer> bestByLeader = new Dictionary<string, Answer>();
            foreach (Answer candidate in pending.OrderByDescending(a => a.Time))
            {
                string leader = FindLeaderId(pairedSubmitters, candidate.PlayerId);
                if (!bestByLeader.ContainsKey(leader))
                {
                    bestByLeader[leader] = candidate;
                }
            }
            return bestByLeader.Values.OrderBy(a => a.Time).ToList();
        }
        return pending;
    }

    /// <summary>
    /// Puts both authors and the old group's members into one set under the leader chosen by
    /// SelectLeaderAnswer, and drops the old key if leadership moved. A null map yields a new
    /// dictionary; otherwise the given one is changed in place and returned.
    /// </summary>
    private Dictionary<string, string[]> MergeDuplicateIntoGroup(
        Answer existing,
        Answer duplicate,
        Dictionary<string, string[]> pairedSubmitters)
    {
        Dictionary<string, string[]> pairs = pairedSubmitters ?? new Dictionary<string, string[]>();
        string previousLeaderId = FindLeaderId(pairs, existing.PlayerId);

        Answer new_leader = AnswerMergeHelper.SelectLeaderAnswer(new[] { existing, duplicate });
        string newLeaderId = new_leader.PlayerId;

        HashSet<string> combined = new HashSet<string> { existing.PlayerId, duplicate.PlayerId };
        if (pairs.TryGetValue(previousLeaderId, out string[] previous) && previous != null)
        {
            foreach (string pid in previous) combined.Add(pid);
        }

        if (previousLeaderId != newLeaderId && pairs.ContainsKey(previousLeaderId))
        {
            pairs.Remove(previousLeaderId);
        }
        pairs[newLeaderId] = combined.ToArray();
        return pairs;
    }

    /// <summary>
    /// Falls back to the player's own id when there is no manager or it returns null, so an
    /// ungrouped player acts as their own leader.
    /// </summary>
    private string FindLeaderId(Dictionary<string, string[]> pairedSubmitters, string playerId)
        => partyLeaderManager?.FindLeaderId(pairedSubmitters, playerId) ?? playerId;
}
