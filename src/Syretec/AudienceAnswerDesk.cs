using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    /// <summary>
    /// One entry on the host's answer desk: a single audience submission.
    /// `Card` is the ballot-ready answer once the host allowed it (null = waiting);
    /// `Seated` is whether that card currently occupies one of the ballot's free seats.
    /// </summary>
    public sealed class AudienceAnswerEntry
    {
        public string Key { get; internal set; }
        public string Content { get; internal set; }
        public string Name { get; internal set; }
        public int Seq { get; internal set; }
        public Answer Card { get; internal set; }
        public bool Seated { get; internal set; }

        public bool Allowed => Card != null;
    }

    /// <summary>
    /// The host's answer desk for one prompt round: the staging area that accepted
    /// audience submissions wait in until the host allows some onto the ballot.
    /// Pure state and selection logic, no I/O.
    /// </summary>
    public sealed class AudienceAnswerDesk
    {
        /// <summary>
        /// Any run of CR/LF characters collapses to one space, so a multi-line submission becomes a
        /// single ballot line.
        /// </summary>
        private static readonly Regex LineBreaks = new Regex(@"[\r\n]+", RegexOptions.CultureInvariant);
        private readonly List<AudienceAnswerEntry> accepted = new List<AudienceAnswerEntry>();
        /// <summary>
        /// Keeps each key's seq across removals from `accepted`, so an entry that drops out and
        /// returns gets its old place back rather than a new number.
        /// </summary>
        private readonly Dictionary<string, int> firstSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Keys the host removed this round; ingest skips them until Close clears the set.
        /// </summary>
        private readonly HashSet<string> removedKeys = new HashSet<string>(StringComparer.Ordinal);
        private int lastSeq;

        /// <summary>Cap on the length of an author's name.</summary>
        public const int MaxNameLength = 32;

        public bool IsOpen { get; private set; }

        /// <summary>The round generation this desk is open for (0 while closed).</summary>
        public long Round { get; private set; }

        /// <summary>The desk's own cap on accepted entries.</summary>
        public int Slots { get; private set; }

        /// <summary>
        /// Reads 0 while closed, so no ingest can add entries; Shrink can leave accepted above
        /// Slots only when seated entries force it.
        /// </summary>
        public int RemainingSlots => IsOpen ? Math.Max(0, Slots - accepted.Count) : 0;

        public IReadOnlyList<AudienceAnswerEntry> Entries => accepted;

        public void Open(long round, int slots)
        {
            // Opening always starts from an empty desk, so entries, seqs and removals never carry
            // over between rounds.
            Close();
            IsOpen = true;
            Round = round;
            Slots = Math.Max(0, slots);
        }

        public void Close()
        {
            IsOpen = false;
            Round = 0;
            Slots = 0;
            accepted.Clear();
            firstSeen.Clear();
            removedKeys.Clear();
            lastSeq = 0;
        }

        /// <summary>
        /// Merge the raw submissions map into accepted entries, in stable
        /// first-seen order (`seq`). Unallowed entries whose submission is gone or
        /// whose author is now rostered leave the desk; an edited submission
        /// replaces the staged text. Malformed rows are skipped and new rows are
        /// accepted while slots remain. Returns true if the desk changed.
        /// </summary>
        public bool Ingest(Dictionary<string, object> submissions, Func<string, bool> isRostered)
        {
            if (!IsOpen)
            {
                return false;
            }

            bool changed = false;

            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = accepted.Count - 1; i >= 0; i--)
            {
                AudienceAnswerEntry entry = accepted[i];
                if (entry.Allowed)
                {
                    continue; // an allowed card keeps its text; the raw row no longer matters
                }
                object raw = null;
                // A waiter leaves when its row vanishes or its author has since joined as a
                // player; players answer on their own cards.
                if (submissions == null || !submissions.TryGetValue(entry.Key, out raw) || (isRostered != null && isRostered(entry.Key)))
                {
                    accepted.RemoveAt(i);
                    changed = true;
                    continue;
                }
                if (TryParse(raw, out string content, out string name) && (content != entry.Content || name != entry.Name))
                {
                    // An edited submission replaces the staged text but keeps its seq,
                    // so the row's place doesn't reshuffle.
                    entry.Content = content;
                    entry.Name = name;
                    changed = true;
                }
            }

            if (submissions == null)
            {
                return changed;
            }

            // Sorting the keys makes seq assignment deterministic when several new keys arrive in
            // one map.
            List<string> keys = new List<string>(submissions.Keys);
            keys.Sort(StringComparer.Ordinal);
            List<AudienceAnswerEntry> fresh = new List<AudienceAnswerEntry>();
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || Find(key) != null || removedKeys.Contains(key))
                {
                    continue; // already known, or the host removed this submission this round
                }
                if (isRostered != null && isRostered(key))
                {
                    continue;
                }
                if (submissions[key] == null || !TryParse(submissions[key], out string content, out string name))
                {
                    continue;
                }
                // A seq is minted only once per key; a key turned away for lack of slots keeps the
                // seq it got, so it keeps its place in line.
                if (!firstSeen.TryGetValue(key, out int seq))
                {
                    firstSeen[key] = seq = ++lastSeq;
                }
                fresh.Add(new AudienceAnswerEntry { Key = key, Content = content, Name = name, Seq = seq });
            }
            fresh.Sort(BySeq);
            foreach (AudienceAnswerEntry entry in fresh)
            {
                // Slots fill in seq order; the overflow is reconsidered on the next ingest.
                if (RemainingSlots == 0)
                {
                    break; // the rest waits for the next submission or a roster change
                }
                accepted.Add(entry);
                changed = true;
            }
            if (changed)
            {
                // Re-sorts everything because appended fresh entries can carry older seqs than
                // entries already accepted.
                accepted.Sort(BySeq);
            }
            return changed;
        }

        /// <summary>
        /// Lower the desk's slots to `liveSlots` (never below the seated count) and
        /// evict the newest entries over the cap: never-allowed waiters first, then
        /// unseated entries. Returns true if the desk changed.
        /// </summary>
        public bool Shrink(int liveSlots)
        {
            if (!IsOpen)
            {
                return false;
            }
            int seated = 0;
            foreach (AudienceAnswerEntry entry in accepted)
            {
                if (entry.Seated)
                {
                    seated++;
                }
            }
            // The new cap never rises above the current Slots and never drops below the seated
            // count, so a seated card is never evicted here. Example: Slots 5, 2 seated, liveSlots
            // 1 gives 2.
            int capped = Math.Max(seated, Math.Min(Slots, Math.Max(0, liveSlots)));
            bool changed = capped != Slots;
            Slots = capped;
            // Non-short-circuit `|` so both eviction passes always run: waiters go first, then
            // allowed-but-unseated cards.
            return changed | EvictNewest(entry => !entry.Allowed) | EvictNewest(entry => !entry.Seated);
        }

        /// <summary>
        /// The allow gate, pure so it's testable as-is: the sender must be the
        /// audience host, the phase must take allows and the desk be open, the entry
        /// must be accepted and not already allowed, the ballot must have a seat for
        /// another answer, the staged text must not duplicate a ballot card or an
        /// allowed-but-unseated card, and `admitsText` (optional) must accept it.
        /// `playerCount` = players in the room, `ballot` = the current ballot.
        /// </summary>
        public AudienceAllowVerdict EvaluateAllow(string key, string senderId, string audienceHostId, bool phaseAcceptsAllows, int playerCount, IReadOnlyList<Answer> ballot, Func<string, bool> admitsText = null)
        {
            if (string.IsNullOrEmpty(senderId) || senderId != audienceHostId)
            {
                return AudienceAllowVerdict.NotAudienceHost;
            }
            if (!phaseAcceptsAllows || !IsOpen)
            {
                return AudienceAllowVerdict.WrongPhase;
            }
            AudienceAnswerEntry entry = Find(key);
            if (entry == null)
            {
                return AudienceAllowVerdict.NotAccepted;
            }
            if (entry.Allowed)
            {
                return AudienceAllowVerdict.AlreadyAllowed;
            }
            // Only player cards are counted; audience cards come from the desk's allowed count, so
            // a seated card isn't counted twice.
            int playerAnswers = 0;
            if (ballot != null)
            {
                foreach (Answer answer in ballot)
                {
                    if (answer != null && !AudienceAnswerIds.IsAudienceAnswer(answer))
                    {
                        playerAnswers++;
                    }
                }
            }
            int allowedAudience = 0;
            foreach (AudienceAnswerEntry existing in accepted)
            {
                if (existing.Allowed)
                {
                    allowedAudience++;
                }
            }
            if (!AudienceRoundPolicy.HasSeatForAnotherAnswer(playerCount, playerAnswers, allowedAudience))
            {
                return AudienceAllowVerdict.BallotFull;
            }
            // Both ballot cards and allowed cards still waiting for a seat are checked, so two
            // identical audience texts can't both reach the ballot.
            if (AnswerMergeHelper.FindTextDuplicate(ballot, entry.Content, null) != null ||
                AnswerMergeHelper.FindTextDuplicate(UnseatedCards(), entry.Content, null) != null)
            {
                return AudienceAllowVerdict.Duplicate;
            }
            if (admitsText != null && !admitsText(entry.Content))
            {
                return AudienceAllowVerdict.BreaksRule;
            }
            return AudienceAllowVerdict.Allowed;
        }

        /// <summary>Allowed cards that currently hold no seat on the ballot.</summary>
        private IEnumerable<Answer> UnseatedCards()
        {
            foreach (AudienceAnswerEntry entry in accepted)
            {
                if (entry.Allowed && !entry.Seated)
                {
                    yield return entry.Card;
                }
            }
        }

        /// <summary>
        /// Allow an accepted, unallowed entry: mint its Answer under the audience id
        /// with the clamped d20 roll and the author's name written into both name
        /// fields. Returns the card (not yet seated), or null if no such waiter.
        /// </summary>
        public Answer Allow(string key, int diceRoll, int nowSeconds)
        {
            AudienceAnswerEntry entry = Find(key);
            if (entry == null || entry.Allowed)
            {
                return null;
            }
            entry.Card = new Answer(AudienceAnswerIds.ForKey(key), entry.Content)
            {
                PlayerName = entry.Name,
                AudienceName = entry.Name,
                DiceRoll = Math.Max(1, Math.Min(20, diceRoll)),
                Time = nowSeconds,
            };
            return entry.Card;
        }

        /// <summary>
        /// Seat at most `freeSeats` allowed, unseated cards in desk order and return
        /// them; the rest lose their card and go back to waiting, counted in
        /// `sentBack`. A card already seated is left alone.
        /// </summary>
        public List<Answer> Seat(int freeSeats, out int sentBack)
        {
            List<Answer> seated = new List<Answer>();
            sentBack = 0;
            foreach (AudienceAnswerEntry entry in accepted)
            {
                if (!entry.Allowed || entry.Seated)
                {
                    continue;
                }
                // Seats go in desk (seq) order, so older allowed cards win the free seats.
                if (seated.Count < freeSeats)
                {
                    entry.Seated = true;
                    seated.Add(entry.Card);
                }
                else
                {
                    // The entry stays on the desk with its seq; only the allow is undone.
                    entry.Card = null; // back to waiting; a new allow promotes it again
                    sentBack++;
                }
            }
            return seated;
        }

        /// <summary>
        /// The newest seated entry loses its card and goes back to waiting, keeping
        /// its `seq`. Returns the card that left the ballot, or null if no audience
        /// card was seated.
        /// </summary>
        public Answer UnseatNewest()
        {
            // Newest first, so the most recently seated audience card is the one that yields.
            for (int i = accepted.Count - 1; i >= 0; i--)
            {
                AudienceAnswerEntry entry = accepted[i];
                if (entry.Seated)
                {
                    Answer card = entry.Card;
                    entry.Card = null;
                    entry.Seated = false;
                    return card;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether `senderId` may remove this key right now: the sender must be the
        /// audience host, the phase must take host verdicts, the desk must be open,
        /// and the key must still be on the desk.
        /// </summary>
        public AudienceRemoveVerdict EvaluateRemove(string key, string senderId, string audienceHostId, bool phaseAcceptsRemoves)
        {
            if (string.IsNullOrEmpty(senderId) || senderId != audienceHostId)
            {
                return AudienceRemoveVerdict.NotAudienceHost;
            }
            if (!phaseAcceptsRemoves || !IsOpen)
            {
                return AudienceRemoveVerdict.WrongPhase;
            }
            return Find(key) != null ? AudienceRemoveVerdict.Removed : AudienceRemoveVerdict.NotTaken;
        }

        /// <summary>
        /// Drop the key from the desk and remember the removal for the round, so a
        /// later ingest doesn't bring it back. `seatedCard` is the ballot card the
        /// entry held if it was seated (null otherwise).
        /// </summary>
        public bool Remove(string key, out Answer seatedCard)
        {
            seatedCard = null;
            AudienceAnswerEntry entry = Find(key);
            if (entry == null)
            {
                return false;
            }
            accepted.Remove(entry);
            // Remembered so a later Ingest of the same submissions map doesn't re-accept the key.
            removedKeys.Add(key);
            if (entry.Seated)
            {
                seatedCard = entry.Card;
            }
            return true;
        }

        /// <summary>
        /// Wire projection: key -> { content, name, seq, allowed }. null means the
        /// desk is empty.
        /// </summary>
        public Dictionary<string, object> BuildSharedProjection()
        {
            if (accepted.Count == 0)
            {
                return null;
            }
            Dictionary<string, object> shared = new Dictionary<string, object>();
            foreach (AudienceAnswerEntry entry in accepted)
            {
                shared[entry.Key] = new Dictionary<string, object>
                {
                    { "content", entry.Content },
                    { "name", entry.Name },
                    { "seq", entry.Seq },
                    { "allowed", entry.Allowed },
                };
            }
            return shared;
        }

        /// <summary>
        /// The entry-status map: every key maps to "waiting" (accepted, not allowed),
        /// "allowed" or "removed" (the host dropped it). null means nothing to publish.
        /// </summary>
        public Dictionary<string, object> BuildEntryStatuses()
        {
            if (accepted.Count == 0 && removedKeys.Count == 0)
            {
                return null;
            }
            Dictionary<string, object> statuses = new Dictionary<string, object>();
            foreach (AudienceAnswerEntry entry in accepted)
            {
                statuses[entry.Key] = entry.Allowed ? "allowed" : "waiting";
            }
            // Removed keys are written after the accepted ones, so "removed" wins if a key ever
            // appears in both.
            foreach (string key in removedKeys)
            {
                statuses[key] = "removed";
            }
            return statuses;
        }

        private static int BySeq(AudienceAnswerEntry a, AudienceAnswerEntry b)
        {
            return a.Seq.CompareTo(b.Seq);
        }

        private static string OneLine(string text)
        {
            return text == null ? null : LineBreaks.Replace(text, " ").Trim();
        }

        private bool EvictNewest(Func<AudienceAnswerEntry, bool> evictable)
        {
            bool changed = false;
            for (int i = accepted.Count - 1; i >= 0 && accepted.Count > Slots; i--)
            {
                if (evictable(accepted[i]))
                {
                    accepted.RemoveAt(i);
                    changed = true;
                }
            }
            return changed;
        }

        private AudienceAnswerEntry Find(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (AudienceAnswerEntry entry in accepted)
            {
                if (entry.Key == key)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>Row shape check: matching round, non-empty one-line content of at most 200 characters.</summary>
        private bool TryParse(object raw, out string content, out string name)
        {
            content = null;
            name = null;
            if (!(raw is Dictionary<string, object> dict))
            {
                return false;
            }
            // A missing round reads as 0, which never matches an open desk's round unless the desk
            // was opened with round 0, so stale rows from an earlier round are rejected.
            if ((dict.TryGetValue("round", out object roundRaw) ? roundRaw.AsLong() : 0L) != Round)
            {
                return false;
            }
            string text = OneLine(dict.TryGetValue("content", out object contentRaw) ? contentRaw as string : null);
            if (string.IsNullOrEmpty(text) || text.Length > 200)
            {
                return false;
            }
            content = text;
            string author = OneLine(dict.TryGetValue("name", out object nameRaw) ? nameRaw as string : null) ?? string.Empty;
            // Clipped before the trailing trim, so a cut that ends on a space doesn't leave one
            // behind.
            name = author.ClipAt(MaxNameLength).TrimEnd();
            return true;
        }
    }
}
