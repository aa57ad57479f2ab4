using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    // Owns the committed and activated random event roll. Run participants
    // are told at activation, a completed standard round, a rekey, and
    // run end.
    public sealed class RandomEventEffects
    {
        private readonly List<IRandomEventRunParticipant> participants;
        private bool nextRoundOver;
        private bool noticePublished;
        private RandomEventRoundVerdict verdict = new RandomEventRoundVerdict();

        public RandomEventEffects(IRandomEventStateHost stateHost = null)
        {
            Answers = new RandomEventAnswerRules(this);
            Votes = new RandomEventVoteRules(this);
            Turns = new RandomEventTurnRules(this);
            State = new RandomEventStateEffects(stateHost);
            NarratorNotes = new RandomEventNarratorNotes(() => Roll);
            participants = new List<IRandomEventRunParticipant>
            {
                Answers,
                Turns,
                State,
                NarratorNotes
            };
        }

        public void Register(IRandomEventRunParticipant participant)
        {
            // Registered participants are told after the built-in ones, in the order they were
            // added.
            participants.Add(participant);
        }

        public RandomEventAnswerRules Answers { get; }

        public RandomEventVoteRules Votes { get; }
        public RandomEventTurnRules Turns { get; }
        public RandomEventStateEffects State { get; }
        public RandomEventNarratorNotes NarratorNotes { get; }

        // The roll that entered the run, fixed at commit.
        public RandomEventRoll Roll { get; private set; }

        public bool IsActivated { get; private set; }

        // Whether the open round is a standard round, per the round verdict.
        public bool IsStandardRound => verdict.IsStandardRound;

        public IEnumerable<RandomEventEffect> ActiveEffects
        {
            get
            {
                if (!IsActivated)
                {
                    return Enumerable.Empty<RandomEventEffect>();
                }

                // A one-round effect lapses once a standard round is complete.
                return Roll.Definition.Effects.Where(effect =>
                    effect.EffectiveLifetime != RandomEventLifetime.NextRound
                    || !nextRoundOver);
            }
        }

        // The roll is fixed at commit; its effects take hold on activation.
        public bool TryCommit(RandomEventRoll roll)
        {
            // Only one roll per run; a second commit is refused until Reset.
            if (roll == null || Roll != null)
            {
                return false;
            }
            Roll = roll;
            return true;
        }

        // Activates the committed roll once, telling every participant.
        public void Activate()
        {
            if (Roll == null || IsActivated)
            {
                return;
            }

            // Set before the participants are told, so one that reads ActiveEffects during
            // activation already sees the roll's effects.
            IsActivated = true;
            foreach (var participant in participants)
            {
                participant.Activate(Roll);
            }
        }

        // Opens a round; only a standard round can be completed.
        public void OpenRound(bool standardRound)
        {
            verdict.Open(standardRound);
        }

        public void CompleteStandardRound(Answer winner)
        {
            // TryComplete closes the round, so a second call for the same round does nothing.
            if (!verdict.TryComplete())
            {
                return;
            }

            // A round completed before activation still closes the round but is not counted toward
            // one-round effects.
            if (!IsActivated)
            {
                return;
            }

            foreach (var participant in participants)
            {
                participant.CompleteStandardRound(winner);
            }
            // Set after the participants are told, so during CompleteStandardRound they still see
            // one-round effects.
            nextRoundOver = true;
        }

        public void MarkNoticePublished()
        {
            noticePublished = true;
        }

        // The notice is released once published, and only when no active
        // effect is still a rule.
        public bool TryReleaseNotice()
        {
            // Held while any active effect is still a rule; once one-round rules lapse, the notice
            // can be released.
            if (!noticePublished
                || ActiveEffects.Any(effect => effect.IsRule))
            {
                return false;
            }

            noticePublished = false;
            return true;
        }

        // Moves the roll and every participant from an old player id to a
        // new one.
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // The roll is rekeyed before the participants, so they see the new id on the roll.
            Roll = Roll?.Rekeyed(oldPlayerId, newPlayerId);
            foreach (var participant in participants)
            {
                participant.Rekey(oldPlayerId, newPlayerId);
            }
        }

        public void Reset()
        {
            Roll = null;
            IsActivated = false;
            nextRoundOver = false;
            noticePublished = false;
            verdict = new RandomEventRoundVerdict();
            foreach (var participant in participants)
            {
                participant.Reset();
            }
        }
    }
    // The narrator's notes: the roll's quest clause and, until spent, the
    // line setting the language of the next reply.
    public sealed class RandomEventNarratorNotes : IRandomEventRunParticipant
    {
        // Narrator-facing words stay untranslated.
        private const string NoteHeader = "RANDOM EVENT IN EFFECT:";
        private const string LanguageLineTemplate = "Write your next reply's dialogue in {0}.";

        private readonly System.Func<RandomEventRoll> committedRoll;
        private bool languageSpent;
        private bool lastDeliverySpentLanguage;

        public RandomEventNarratorNotes(System.Func<RandomEventRoll> committedRoll)
        {
            this.committedRoll = committedRoll;
        }

        // The note for the AI request in hand; null when there is no
        // committed roll or nothing to say.
        public string Note()
        {
            var roll = committedRoll();
            if (roll == null)
            {
                return null;
            }
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(roll.QuestNote))
            {
                lines.Add(roll.QuestNote);
            }
            var languageLine = LanguageLine(roll);
            if (languageLine != null)
            {
                lines.Add(languageLine);
            }
            return lines.Count == 0
                ? null
                : NoteHeader + string.Concat(lines.Select(line => "\n- " + line));
        }

        // Marks the language line spent when the delivered note carried it.
        public void Delivered(string note)
        {
            // The line is rebuilt from current state, so once the language line is spent no later
            // note is taken to carry it.
            var languageLine = committedRoll() is { } roll ? LanguageLine(roll) : null;
            lastDeliverySpentLanguage =
                languageLine != null && note != null && note.Contains(languageLine);
            if (lastDeliverySpentLanguage)
            {
                languageSpent = true;
            }
        }

        public void Discarded()
        {
            // Only undoes a spend made by the last delivery; a second discard does nothing.
            if (!lastDeliverySpentLanguage)
            {
                return;
            }

            lastDeliverySpentLanguage = false;
            languageSpent = false;
        }

        // The narrator's language, or the alternate one when the first is
        // the host's own.
        public static LanguageCode ReplyLanguage(RandomEventEffect effect, LanguageCode host)
        {
            // An unknown primary code leaves first at its default value.
            Language.TryFromCode(effect.NarratorLanguage, out var first);
            // The alternate replaces the primary only when the primary matches the host and the
            // alternate parses.
            return first == host && Language.TryFromCode(effect.AlternateLanguage, out var alternate)
                ? alternate
                : first;
        }

        // Spent once its line has gone out with a request that carried it;
        // a discarded request re-arms it.
        private string LanguageLine(RandomEventRoll roll)
        {
            if (languageSpent
                || !roll.Params.TryGetValue("language", out var code)
                || !Language.TryFromCode(code, out var language))
            {
                return null;
            }
            return string.Format(LanguageLineTemplate, Language.ToEnglishName(language));
        }

        public void Activate(RandomEventRoll roll)
        {
            // Narrator notes use committed roll state directly.
        }

        public void CompleteStandardRound(Answer winner)
        {
            // Narrator notes keep no per-round state.
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // Narrator-facing facts carry no player identity.
        }

        public void Reset()
        {
            languageSpent = false;
            lastDeliverySpentLanguage = false;
        }
    }
    public sealed class RandomEventRoundVerdict
    {
        public bool IsStandardRound { get; private set; }

        public void Open(bool standardRound)
        {
            IsStandardRound = standardRound;
        }

        public bool TryComplete()
        {
            // Reading the verdict closes it: a round completes at most once.
            var complete = IsStandardRound;
            IsStandardRound = false;
            return complete;
        }
    }
    // The effects that change the run's state: scores, turns, a traitor
    // and renamed seats.
    public sealed class RandomEventStateEffects : IRandomEventRunParticipant
    {
        private readonly IRandomEventStateHost host;
        private readonly System.Random random;
        // The replacement name, held for the whole run so seats taken
        // later wear it too.
        private string replacementName;
        private readonly Dictionary<string, string> originalNames = new();
        private readonly HashSet<string> namedSeats = new();

        // The player picked as traitor, if any.
        public string TraitorId { get; private set; }

        // The name a player wore before renaming; null when none is on record.
        public string OriginalNameOf(string playerId)
        {
            return playerId != null && originalNames.TryGetValue(playerId, out var name)
                ? name
                : null;
        }

        // How many of the requested turns may be skipped, always leaving
        // the last turn to play.
        public static int SkippableTurns(int requested, int turnsTaken, int turnLimit)
        {
            // For example, requesting 5 with 7 of 10 turns taken gives min(5, 2) = 2; a negative
            // result is clamped to 0.
            return Math.Max(0, Math.Min(requested, turnLimit - 1 - turnsTaken));
        }

        // The points that put the traitor one point clear of the rest of
        // the party; zero when no one else is there or she already leads.
        public static int WinningPoints(Player traitor, System.Collections.Generic.IEnumerable<Player> party)
        {
            var points = party.Where(player => player != null && player.Id != traitor.Id).ToList();
            if (points.Count == 0)
            {
                return 0;
            }
            // For example, the best rival on 12 and the traitor on 9 give 12 - 9 + 1 = 4 points.
            return Math.Max(0, points.Max(player => player.Score) - traitor.Score + 1);
        }

        public RandomEventStateEffects(IRandomEventStateHost host, System.Random random = null)
        {
            this.host = host;
            this.random = random ?? new System.Random();
        }

        // Announces the traitor's win and lifts her clear of the field.
        public System.Collections.IEnumerator PlayTraitorVerdict()
        {
            if (host == null || TraitorId == null)
            {
                yield break;
            }
            // Only a failed or timed-out quest is the traitor's win.
            if (host.QuestState != QuestState.Failed && host.QuestState != QuestState.TimedOut)
            {
                yield break;
            }
            var traitor = host.Party.FirstOrDefault(player => player.Id == TraitorId);
            if (traitor == null)
            {
                yield break;
            }

            // The line is prefetched before the podium beat.
            var line = Localization.T("randomEvent.traitorWon");
            // Prefetching before the wait gives the speech time to load during the podium beat.
            host.PrepareLine(line);
            yield return host.WaitForPodium();
            yield return host.SpeakLine(line);

            // Computed after the speech, from scores as they stand then.
            var winningPoints = WinningPoints(traitor, host.Party);
            if (winningPoints == 0)
            {
                yield break;
            }

            host.AddPoints(traitor.Id, winningPoints);
            host.ReplayPodium();
        }

        public void Activate(RandomEventRoll roll)
        {
            // Without a host the state effects do nothing, which is also why PlayTraitorVerdict
            // and Reset rely on it.
            if (host == null)
            {
                return;
            }

            foreach (var effect in roll.Definition.Effects)
            {
                switch (effect.Type)
                {
                    case RandomEventEffectType.ResetScores:
                        ResetScores();
                        break;
                    case RandomEventEffectType.SkipTurns:
                        SkipTurns(effect.Count ?? 0);
                        break;
                    case RandomEventEffectType.Traitor:
                        PickTraitor();
                        break;
                    case RandomEventEffectType.RenameEveryone:
                        // Reads the lexicon's replacement, the same text RequireWord swaps in.
                        BeginRenaming(roll.Lexicon.Replacement);
                        break;
                }
            }
        }

        public void CompleteStandardRound(Answer winner)
        {
            // State effects retain their committed result through the run.
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // Only the traitor id, original names and seen seats carry identity here.
            if (TraitorId == oldPlayerId)
            {
                TraitorId = newPlayerId;
            }
            if (originalNames.Remove(oldPlayerId, out var name))
            {
                originalNames[newPlayerId] = name;
            }
            if (namedSeats.Remove(oldPlayerId))
            {
                namedSeats.Add(newPlayerId);
            }
        }

        public void Reset()
        {
            // Only a run that began renaming watches seat changes.
            if (replacementName != null)
            {
                // Unsubscribes only what BeginRenaming subscribed, keyed on replacementName being
                // set.
                host.SeatsChanged -= RenameArrivals;
            }
            replacementName = null;
            TraitorId = null;
            originalNames.Clear();
            namedSeats.Clear();
        }

        private void ResetScores()
        {
            var patch = new System.Collections.Generic.Dictionary<string, object>();
            // Copied to a list first, since scores and inventories change inside the loop.
            foreach (var player in host.Party.ToList())
            {
                player.Score = 0;
                patch["players/" + player.Id + "/score"] = 0;
                // Gold is removed (each removal mirrors that player's inventory), and the score
                // patch below is sent once for all players.
                host.Inventories.Remove(player.Id, "Gold", host.Inventories.GetCount(player.Id, "Gold"));
            }
            Patch(patch);
            host.RefreshPlayerGrid();
        }

        private void SkipTurns(int requested)
        {
            var turns = SkippableTurns(requested, host.TurnsTaken, host.TurnLimit);
            if (turns > 0)
            {
                host.SkipTurns(turns);
            }
        }

        // Draws the traitor from the party and records the flag in the room.
        private void PickTraitor()
        {
            var party = host.Party.ToList();
            if (party.Count == 0)
            {
                return;
            }
            // One draw per activation; a later activation in the same run would replace the pick.
            TraitorId = party[random.Next(party.Count)].Id;
            Patch(new System.Collections.Generic.Dictionary<string, object>
            {
                ["playerGameData/" + TraitorId + "/traitor"] = true
            });
        }

        // Renames every seat now, then watches seat changes for players who
        // join or resync later.
        private void BeginRenaming(string replacement)
        {
            // Renaming begins at most once per run; an empty replacement never begins it.
            if (string.IsNullOrEmpty(replacement) || replacementName != null)
            {
                return;
            }
            replacementName = replacement;
            host.SeatsChanged += RenameArrivals;
            RenameArrivals();
        }

        // Renames the seats not seen before that don't already wear the
        // replacement name, recording each original name first.
        private void RenameArrivals()
        {
            var seats = host.Seats
                .Where(player => !string.IsNullOrEmpty(player?.Id))
                .ToList();
            var arrivals = seats
                .Where(player => !namedSeats.Contains(player.Id)
                    && player.Name != replacementName)
                .ToList();
            // The seen set is replaced with the current seats, so a player who leaves and returns
            // counts as a new arrival.
            namedSeats.Clear();
            namedSeats.UnionWith(seats.Select(player => player.Id));
            if (arrivals.Count == 0)
            {
                return;
            }
            foreach (var player in arrivals)
            {
                // Overwrites any earlier record, so a returning player's recorded name is whatever
                // they wear on return.
                originalNames[player.Id] = player.Name;
            }
            RoomPlayerRename.RenameAll(host.Room, arrivals, replacementName);
            host.RefreshPlayerGrid();
        }

        // Sends the patch to the room when it is connected.
        private void Patch(System.Collections.Generic.Dictionary<string, object> patch)
        {
            var service = host.Room;
            // Writes made while disconnected are dropped, not queued.
            if (patch.Count == 0 || service == null || !service.IsConnected)
            {
                return;
            }
            service.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }
    }
}
