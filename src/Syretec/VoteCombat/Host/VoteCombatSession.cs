using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using Syretec.VoteCombat.Wire;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    // One session per fight. Owns the roster and engine, and carries the
    // beat queue the playback loop drains (deaths are recorded the moment the
    // engine reports them and played -- or discarded -- later).
    internal sealed class VoteCombatSession : IDisposable
    {
        // Chance that a fallen enemy drops a healing potion into the pile.
        public static readonly int PotionChancePercent = (int)Math.Round(20.0);

        private readonly HashSet<string> bosses = new HashSet<string>(StringComparer.Ordinal);
        private VoteCombatFrozenTable frozenTable;
        private readonly Dictionary<string, CardTally> renderedTallies =
            new Dictionary<string, CardTally>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> voteCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, CardWire> publishedCards = new Dictionary<string, CardWire>(StringComparer.Ordinal);
        private readonly List<PendingBeat> pendingBeats = new List<PendingBeat>();
        // Quest kill XP credited to each player during this fight.
        private readonly Dictionary<string, int> killXp = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly IRandomSource productionRandom;
        private readonly IDiceRoller productionDice;
        // A relaunch hands over its own Ids; this maps each old Id to the
        // one it lives on as today.
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly VoteCombatPhoneCards phoneCards;
        private LootPileSnapshot stagePile;
        private VoteCountdown countdown;
        private bool disposed;

        public VoteCombatSession(VoteCombatControllerDeps deps, VoteCombatEncounterSetup setup)
        {
            Deps = deps ?? throw new ArgumentNullException(nameof(deps));
            Setup = setup ?? throw new ArgumentNullException(nameof(setup));
            productionRandom = deps.Random ?? new SeededRandomSource(setup.Seed);
            // The dice get their own seed, derived from the fight seed, so rolls and other random
            // draws don't consume one shared sequence.
            productionDice = deps.DiceRoller ?? new SeededDiceRoller(new SeededRandomSource(setup.Seed * 31 + 53710));
            Random = productionRandom;
            Dice = productionDice;
            phoneCards = new VoteCombatPhoneCards(deps.Text);
            Roster = new VoteCombatRoster(setup.Combatants, deps.PlayerSlotIndex);
            foreach (VoteCombatRoster.Entry fighter in Roster.Fighters)
            {
                // Boss ids are gathered before the mutator is built, since the mutator asks this
                // set.
                if (fighter.Source.IsBoss) bosses.Add(fighter.Id);
                // Brings each enemy's purse up or down to its planned amount.
                if (fighter.Source.Side != CombatSide.Enemy) continue;
                // Negative planned purses count as zero. Example: a planned 30 against a stored 45
                // gives a delta of -15.
                int delta = Math.Max(0, fighter.Source.Purse) - deps.Economy.GetEnemyPurse(fighter.Id);
                if (delta != 0) deps.Economy.AddEnemyPurse(fighter.Id, delta);
            }
            Mutator = new StatsServiceCombatantMutator(deps.Stats, id => id != null && bosses.Contains(id));

            // Combatants are supplied right after construction, from the roster and economy.
            Engine = new VoteCombatEngine(null, null);
            Engine.UpdateCombatants(Roster.BuildSnapshots(deps.Economy, deps.LootableItemCount));
            // The stage starts in step with the engine's pile, so the first SyncStagePile only
            // pushes real changes.
            stagePile = Engine.Pile.ToSnapshot();
            BallotSink = new VoteCombatBallotSink(() => Engine, PublishLockedIn);
            Receiver = deps.ReceiverFactory(BallotSink, IsKnownVoter);
            SideBeats = new VoteCombatSideBeats(deps.Runner);
            Engine.TalliesChanged += OnTalliesChanged;
        }

        public Dictionary<string, CardExecutionView> Execution { get; } =
            new Dictionary<string, CardExecutionView>(StringComparer.Ordinal);
        public VoteCombatControllerDeps Deps { get; }
        public VoteCombatEncounterSetup Setup { get; }

        // Swappable sources; passing null falls back to the production ones.
        public IRandomSource Random { get; private set; }
        public IDiceRoller Dice { get; private set; }
        public VoteCombatEngine Engine { get; }
        public VoteCombatRoster Roster { get; }
        public ICombatantMutator Mutator { get; }
        public VoteCombatBallotSink BallotSink { get; }
        public VoteCombatBallotReceiver Receiver { get; }
        public VoteCombatSideBeats SideBeats { get; }
        public VoteCountdown Countdown { get => countdown; set => countdown = value; }
        public VoteCombatFrozenTable FrozenTable { get => frozenTable; set => frozenTable = value; }
        public ExecutionPlan CurrentPlan { get; set; }
        public string ExecutingCardId { get; set; }
        public CardContext CurrentCard { get; set; }
        public bool AbandonWaits { get; set; }
        public bool Aborted { get; set; }
        public bool SuppressTallyEvents { get; set; }
        public IReadOnlyDictionary<string, int> KillXp => killXp;
        public bool HasPendingBeats => pendingBeats.Count > 0;

        // What was -- and still should be -- visible on each player's phone.
        public IReadOnlyDictionary<string, CardWire> PublishedCards => publishedCards;

        // Typed views of the host's members.
        public IVoteCombatStage Stage => Deps.Stage;
        public IVoteCombatHostView View => Deps.View;
        public IVoteCombatWirePublisher Wire => Deps.Wire;
        public void SetDiceRoller(IDiceRoller roller) => Dice = roller ?? productionDice;
        public void SetRandomSource(IRandomSource random) => Random = random ?? productionRandom;

        /// <summary>
        /// Only seated voters count; before the first turn exists nobody does.
        /// </summary>
        public bool IsKnownVoter(string pid) => Engine.Turn != null && Engine.Turn.TryGetSeat(pid, out _);

        public void Cue(VoteCombatSfxCue cue)
        {
            if (Deps.Sfx == null) return;
            Deps.Sfx.PlayCue(cue);
        }

        public void StopCue(VoteCombatSfxCue cue)
        {
            Deps.Sfx?.StopCue(cue);
        }

        public string T(string key) => Deps.Localize(key);

        public void RenamePlayer(string playerId, string nameKey)
        {
            string name = T(nameKey);
            // The name is localised first, so a key that localises to empty renames nobody.
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(name)) return;
            Deps.RenamePlayer?.Invoke(playerId, name);
            Roster.Rename(playerId, name);
        }
        public float Speed => Deps.CombatSpeed();

        private ActionTimelineEvaluator evaluator;

        /// <summary>
        /// Plays a card's action for the card now executing (<see cref="CurrentCard"/>): each step
        /// aims at the card's surviving targets, or the live pools around the actor.
        /// </summary>
        public ActionTimelineEvaluator Evaluator =>
            evaluator ??= new ActionTimelineEvaluator(Mutator, Roster.ModelOf, Deps.ActionLookup, StepTargetsFor);

        private List<List<string>> StepTargetsFor(ActionDefinition action, string actorId)
        {
            DealtCard card = null;
            if (CurrentCard != null && CurrentPlan != null)
                foreach (ExecutionEntry entry in CurrentPlan.Entries)
                    if (entry?.Card != null && entry.Card.CardId == CurrentCard.CardId) { card = entry.Card; break; }
            CardTargetRule rule = card?.Def.Target ?? CardTargetRule.Self;
            var targets = new List<string>();
            if (rule == CardTargetRule.Voters)
            {
                foreach (string voter in CurrentCard?.VoterIds ?? Array.Empty<string>())
                    if (IsAlive(voter)) targets.Add(voter);
            }
            else if (card != null)
            {
                foreach (string id in card.TargetIds)
                {
                    string current = CurrentId(id);
                    if (IsAlive(current)) targets.Add(current);
                }
            }
            CombatSide side = card?.Side ?? SnapshotOf(actorId)?.Side ?? CombatSide.Player;
            return VoteCombatStepTargets.Build(action, rule, actorId, targets,
                opponents => LiveSide(actorId, opponents, side), Random);
        }

        public CombatantSnapshot SnapshotOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (CombatantSnapshot snapshot in Engine.Combatants)
                if (snapshot != null && string.Equals(snapshot.Id, id, StringComparison.Ordinal)) return snapshot;
            return null;
        }

        public bool IsAlive(string id) => SnapshotOf(id)?.IsAlive ?? false;
        // Covers late folk the roster never knew about, as well as dead human fighters.
        public bool IsGhost(string pid)
        {
            // A late ghost counts even with no snapshot; a roster human counts only once the
            // engine has them dead.
            return Roster.FindLateGhost(pid) != null
                || SnapshotOf(pid) is { IsHuman: true, IsAlive: false };
        }

        // The role a voter's body currently gives them.
        public VoterRole BodyRoleOf(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return VoterRole.None;
            VoteCombatRoster.Entry entry = Roster.Find(pid);
            if (entry != null)
                return !entry.Source.IsHuman ? VoterRole.None
                     : !IsAlive(pid) ? VoterRole.Ghost : VoterRole.Alive;
            return Roster.FindLateGhost(pid) != null ? VoterRole.Ghost : VoterRole.None;
        }

        public bool IsDeadHumanFighter(string pid)
        {
            VoteCombatRoster.Entry entry = Roster.Find(pid);
            // Needs a snapshot, so a human not yet in the engine is not reported as dead.
            return entry != null && entry.Source.IsHuman && SnapshotOf(pid) != null && !IsAlive(pid);
        }

        // Remembers that newId now means what oldId used to. Earlier aliases
        // that pointed at oldId follow along, so a second relaunch still
        // lands where it belongs.
        public void AddAlias(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId) return;

            // The keys are copied first because assigning through the dictionary while enumerating
            // it would invalidate the enumerator.
            var retarget = new List<string>(aliases.Keys);
            foreach (string launched in retarget)
                if (aliases[launched] == oldId) aliases[launched] = newId;
            // Drops an entry for newId itself, so an Id never aliases to some other Id while also
            // being the current one. Example: after A→B, adding B→C leaves A→C and B→C.
            aliases.Remove(newId);
            aliases[oldId] = newId;
        }

        // The Id a fighter goes by now, following any relaunch.
        public string CurrentId(string id) => id != null && aliases.TryGetValue(id, out string current) ? current : id;

        public void ClearAliases() => aliases.Clear();

        // Cached ballots are keyed off the entity Id, so a relaunch's fresh one
        // needs them carried across.
        public void RekeyCachedBallots(string oldId, string newId)
        {
            if (disposed || Receiver == null || string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)) return;
            Receiver.RekeyCached(oldId, newId);
        }

        public void RekeyKillXp(string oldId, string newId)
        {
            if (oldId == null || newId == null || !killXp.TryGetValue(oldId, out int xp)) return;
            killXp.Remove(oldId);
            killXp[newId] = xp;
        }

        // Every fighter still standing on the other side of the line -- the
        // opponents to strike, or allies to heal or buff.
        public IReadOnlyList<string> LiveSide(string actorId, bool opponents, CombatSide fallbackSide)
        {
            // An actor unknown to the engine falls back to the given side.
            CombatSide side = SnapshotOf(actorId)?.Side ?? fallbackSide;
            var ids = new List<string>();
            foreach (CombatantSnapshot c in Engine.Combatants)
                if (c != null && c.IsAlive && (c.Side != side) == opponents) ids.Add(c.Id);
            return ids;
        }

        // Folds the roster's dynamic state back into the core without rebuilding
        // (a rebuild would undo hits and resurrections).
        public void Sync(bool creditCurrentCard)
        {
            // After disposal the roster is no longer folded in, and no beats are queued.
            if (disposed) return;
            var incoming = Roster.BuildSnapshots(Deps.Economy, Deps.LootableItemCount);
            var reconciled = new List<CombatantSnapshot>(incoming.Count);
            var deaths = new List<string>();
            var revivals = new List<CombatantSnapshot>();
            foreach (CombatantSnapshot snapshot in incoming)
            {
                CombatantSnapshot current = SnapshotOf(snapshot.Id);
                if (current is { IsAlive: true } && !snapshot.IsAlive)
                {
                    deaths.Add(snapshot.Id);
                    // The core still sees the fighter as alive with 1 HP, so the engine's MarkDead
                    // below reports the change and the death is handled once through HandleDeath
                    // instead of being applied silently.
                    reconciled.Add(snapshot.With(true, 1));
                }
                else if (current is { IsAlive: false } && snapshot.IsAlive)
                {
                    revivals.Add(snapshot);
                    // The reverse case: the fighter stays dead with 0 HP until MarkAlive restores
                    // the roster's HP, so the revival beat is queued only when the engine accepts
                    // it.
                    reconciled.Add(snapshot.With(false, 0));
                }
                else
                {
                    reconciled.Add(snapshot);
                }
            }
            // Combatants must be updated before the deaths and revivals are marked, or MarkDead
            // and MarkAlive would act on the old snapshots.
            Engine.UpdateCombatants(reconciled);

            foreach (string id in deaths)
                HandleDeath(Engine.MarkDead(id), creditCurrentCard);
            foreach (CombatantSnapshot snapshot in revivals)
                if (Engine.MarkAlive(snapshot.Id, snapshot.Hp)) pendingBeats.Add(PendingBeat.Revive(snapshot.Id));
        }

        private void HandleDeath(DeathNotice notice, bool credit)
        {
            if (notice == null || !notice.Changed) return;
            string id = notice.CombatantId;
            VoteCombatRoster.Entry entry = Roster.Find(id);
            CardContext card = CurrentCard;

            int drop = notice.GoldToPile;
            if (notice.IsHuman)
            {
                // Empties the player's purse; the pile is squared with what
                // actually came out.
                int delta = Deps.Economy.RemoveGold(id, 0);
                if (delta > drop) Engine.Pile.AddGold(delta - drop);
                else if (delta < drop) Engine.Pile.TakeGold(drop - delta);
                // From here on the death beat shows the amount that actually moved, not the one
                // the engine guessed.
                drop = delta;
            }
            else if (entry != null && entry.Source.Side == CombatSide.Enemy)
            {
                int stash = Deps.Economy.GetEnemyPurse(id);
                // The enemy's purse is emptied by adding its negative, so a second death notice
                // for the same id finds nothing to pay out.
                if (stash > 0) Deps.Economy.AddEnemyPurse(id, -stash);
                // Next(100) gives 0 to 99, so with 20 percent a roll of 0 to 19 drops a potion.
                if (Random.Next(100) < PotionChancePercent) Engine.Pile.AddItem("HealthPotion", 1);
                if (credit && card != null && Deps.GrantQuestKillXp != null)
                    foreach (string voterId in card.VoterIds)
                    {
                        // Voter Ids may predate a relaunch, so XP is credited to the Id the player
                        // goes by now.
                        string playerId = CurrentId(voterId);
                        // Only voters the quest service accepts for this kill get an entry; a
                        // refused grant leaves killXp untouched.
                        if (!Deps.GrantQuestKillXp(playerId, Setup.EncounterId, id, entry.Source.XpValue)) continue;
                        killXp.TryGetValue(playerId, out int already);
                        killXp[playerId] = already + PartyProgression.QuestKillXpFor(entry.Source.XpValue);
                    }
            }

            // A fighter who turns ghost mid-vote keeps a seat, so the phones are told its new
            // state and whether it already locked in.
            if (notice.BecameGhost && Engine.AcceptingBallots && Engine.Turn.TryGetSeat(id, out VoterSeat seat))
            {
                VoterWire wire = VoterWire.From(seat, Engine.Turn.IsLockedIn(id));
                if (wire != null) Observe(Wire.PublishVoterSeat(wire));
            }

            var beat = new DeathBeat(
                id,
                notice.IsHuman,
                drop,
                notice.IsHuman ? Roster.GhostColorOf(id) : null,
                Engine.Pile.ToSnapshot(),
                drop > 0 ? "+" + drop : null);
            pendingBeats.Add(PendingBeat.Death(beat));
        }

        private void PublishLockedIn(string playerId)
        {
            // Locks from voters without a seat in the current turn are ignored.
            if (disposed || Engine.Turn == null || !Engine.Turn.TryGetSeat(playerId, out VoterSeat seat)) return;
            VoterWire wire = VoterWire.From(seat, true);
            if (wire != null) Observe(Wire.PublishVoterSeat(wire));
            Deps.Sfx?.Play(SoundEffectCommon.UI_Latches_Quick_1.ToSoundEffectKey(), 0.6f, 1f);

            // A quip plays only when an enum member named after the character exists; other
            // characters stay silent.
            if (Roster.Find(playerId)?.Model is { } model && Enum.TryParse($"Character_{model.Character}_Quip", out SoundEffectCommon quip))
                Deps.Sfx?.Play(quip.ToSoundEffectKey(), 0.6f, 1f);
        }

        // Playback loop for the queue: beats play one at a time, then the
        // stage pile is squared and the table rendered.
        public IEnumerator PlayPendingBeats()
        {
            // An abort stops playback between beats, and the remaining beats stay queued.
            while (pendingBeats.Count > 0 && !Aborted)
            {
                // Beats play in the order they were queued. Beats queued during playback join the
                // same loop.
                PendingBeat beat = pendingBeats[0];
                pendingBeats.RemoveAt(0);
                if (beat.DeathBeat != null)
                {
                    yield return Stage.PlayDeath(beat.DeathBeat);
                    // Keeping the stage pile from the beat stops the final SyncStagePile from
                    // re-sending a pile the death already showed.
                    if (beat.DeathBeat.PileAfter != null) stagePile = beat.DeathBeat.PileAfter;
                }
                else if (beat.ReviveId != null)
                {
                    yield return ReviveBeat(beat.ReviveId);
                }
                else if (beat.Spawn != null)
                {
                    yield return Stage.SpawnCombatant(beat.Spawn);
                }
            }
            // Runs even when the queue was empty or aborted, so the stage ends up matching the
            // engine's pile.
            SyncStagePile();
            Render();
        }

        private IEnumerator ReviveBeat(string id)
        {
            VoteCombatRoster.Entry entry = Roster.Find(id);
            CombatantSnapshot snapshot = SnapshotOf(id);
            if (entry != null && !entry.Source.IsHuman && snapshot is { IsAlive: true })
            {
                // A non-human body is put back on its slot before it rises.
                yield return Stage.SpawnCombatant(StageCombatant.FromSnapshot(snapshot, entry.Slot, null,
                    entry.Source.EquipmentByPlacement,
                    entry.Source.AllowQuestDrawing));
            }
            yield return Stage.PlayRevive(id);
        }

        // Queues a revival to play with the other beats.
        public void QueueRevive(string id)
        {
            if (!string.IsNullOrEmpty(id))
                pendingBeats.Add(PendingBeat.Revive(id));
        }

        // Queues a fresh body; it carries its own depiction data rather than
        // an id the stage would have to look up.
        public void QueueSpawn(StageCombatant combatant)
        {
            if (combatant != null)
                pendingBeats.Add(PendingBeat.SpawnOf(combatant));
        }

        // The stage frame for a late ghost, posed on its slot.
        public static StageCombatant StageCombatantOf(VoteCombatRoster.LateGhost ghost) =>
            new StageCombatant(ghost.Id, CombatSide.Player, ghost.CharacterId, null, false,
                ghost.Slot, true, ghost.GhostColor, null, false);

        /// <summary>
        /// Queued deaths are dropped without playing; pile changes they carried stay in the engine.
        /// </summary>
        public void ClearPendingBeats() => pendingBeats.Clear();

        public void ClearEnemyPurses()
        {
            foreach (VoteCombatRoster.Entry fighter in Roster.Fighters)
            {
                if (fighter.Source.Side != CombatSide.Enemy) continue;
                int stash = Deps.Economy.GetEnemyPurse(fighter.Id);
                if (stash != 0) Deps.Economy.AddEnemyPurse(fighter.Id, -stash);
            }
        }

        public void SyncStagePile()
        {
            LootPileSnapshot pile = Engine.Pile.ToSnapshot();
            // Snapshots are compared by content, so a fresh but equal snapshot causes no stage
            // update.
            if (Signature(pile) == Signature(stagePile)) return;
            stagePile = pile;
            Stage.SetLootPile(pile);
        }

        // A failed phone write is logged rather than lost.
        public static void Observe(Task task)
        {
            if (task == null) return;
            // Tasks that have already finished are checked right away, so no continuation is
            // scheduled for them.
            if (task.IsCompleted)
            {
                if (task.IsFaulted) Debug.LogWarning("[VoteCombat] wire write failed: " + task.Exception?.GetBaseException().Message);
                return;
            }
            task.ContinueWith(t => Debug.LogWarning("[VoteCombat] wire write failed: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public IReadOnlyList<CardWire> TurnCards()
        {
            IReadOnlyList<CardWire> cards = disposed ? Array.Empty<CardWire>() : phoneCards.Build(BuildViewState());
            // The full set just built becomes the baseline that later diffs are measured against;
            // after disposal the baseline is empty.
            publishedCards.Clear();
            foreach (CardWire card in cards) publishedCards[card.CardId] = card;
            return cards;
        }

        // Sends only the cards that differ from what the phones already hold.
        private void PublishChangedCards(VoteCombatHostViewState state)
        {
            if (state == null || state.Cards.Count == 0) return;

            List<CardWire> changed = null;
            foreach (CardWire card in phoneCards.Build(state))
            {
                // A card is skipped only when an equal copy was already sent; new card Ids are
                // always sent.
                if (publishedCards.TryGetValue(card.CardId, out CardWire previous) && previous.Equals(card))
                    continue;
                publishedCards[card.CardId] = card;
                (changed ??= new List<CardWire>()).Add(card);
            }

            if (changed != null) Observe(Wire.PublishCards(changed));
        }

        private void OnTalliesChanged(IReadOnlyList<CardTally> tallies)
        {
            if (SuppressTallyEvents || disposed || tallies == null) return;
            
            // Outside voting, tally changes are ignored and baselines stay as they were.
            if (!Engine.AcceptingBallots) return;
            
            bool anyChanged = false;
            var voteDeltas = new List<(string cardId, int delta)>();
            foreach (CardTally tally in tallies)
            {
                if (tally == null) continue;
                // Changes are noticed only by comparing with the last rendered tally; the count
                // diff drives the vote animation. Example: 2 votes to 5 gives +3.
                if (renderedTallies.TryGetValue(tally.CardId, out CardTally previous)
                    && TallyEvaluator.SameAs(previous, tally))
                    continue;
                renderedTallies[tally.CardId] = tally;
                anyChanged = true;

                voteCounts.TryGetValue(tally.CardId, out int previousCount);
                if (tally.Count != previousCount)
                    voteDeltas.Add((tally.CardId, tally.Count - previousCount));
                voteCounts[tally.CardId] = tally.Count;
            }

            if (!anyChanged) return;

            // Rendering comes before the vote-changed calls, so the animation plays over cards
            // already showing the new counts.
            Render();

            foreach (var delta in voteDeltas)
                View.OnVoteChanged(delta.cardId, delta.delta);
        }

        // Carry-over plans arrive with tallies already set; without this, the
        // first reconcile would fire a vote-changed animation for each one.
        public void ResetTallyBaseline()
        {
            renderedTallies.Clear();
            voteCounts.Clear();
            foreach (CardTally tally in Engine.Tallies)
            {
                // Null tallies are skipped here, just as they are when tallies are reconciled.
                if (tally != null) { renderedTallies[tally.CardId] = tally; voteCounts[tally.CardId] = tally.Count; }
            }
        }

        // Looks back across the tallies already on the table.
        public void Reevaluate()
        {
            if (disposed) return;
            if (!Engine.AcceptingBallots) return;
            Receiver?.Reevaluate();
        }

        public void Render()
        {
            if (disposed) return;
            VoteCombatHostViewState state = BuildViewState();
            View.Render(state);
            PublishChangedCards(state);
        }

        // What the card renderers are owed this frame: deck, tallies, rosters,
        // pile and portraits.
        public VoteCombatHostViewState BuildViewState() => VoteCombatViewStateBuilder.Build(
            Engine, Countdown, ExecutingCardId, Execution, WithAliases(Roster.GhostColors()), WithAliases(Roster.DisplayNames()), WithAliases(PortraitKeys()),
            Engine.AcceptingBallots ? null : frozenTable,
            Setup.DamageBonus);

        private Dictionary<string, string> WithAliases(Dictionary<string, string> map)
        {
            // Everyone who followed a relaunch to its new Id needs the same
            // colour and the same portrait their original card drew from.
            foreach (KeyValuePair<string, string> a in aliases)
                if (!map.ContainsKey(a.Key) && map.TryGetValue(a.Value, out string value)) map[a.Key] = value;
            return map;
        }

        // The portrait key for every fighter and late ghost.
        public Dictionary<string, string> PortraitKeys()
        {
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (VoteCombatRoster.Entry fighter in Roster.Fighters)
            {
                CombatantSnapshot snapshot = SnapshotOf(fighter.Id);
                bool deadHuman = fighter.Source.IsHuman && snapshot is { IsAlive: false };
                keys[fighter.Id] = VoteCombatViewStateBuilder.PortraitKeyFor(fighter.Id, Stage.HasDrawnSprite(fighter.Id),
                    deadHuman, VoteCombatSeatBuilder.CharacterIdOrNull(fighter.Model.Character), fighter.GhostColor);
            }
            // Late folk always show as ghosts.
            foreach (VoteCombatRoster.LateGhost ghost in Roster.LateGhosts)
                keys[ghost.Id] = VoteCombatPortraitKey.Ghost(ghost.GhostColor);
            return keys;
        }

        // Gold plus every item count in key order -- any change is worth a render.
        private static string Signature(LootPileSnapshot pile)
        {
            // A null pile and a pile with zero gold and no items give the same signature.
            if (pile == null) return "0";
            var keys = new List<string>(pile.Items.Keys);
            // Keys are sorted so that the dictionary's enumeration order can't make equal piles
            // look different.
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.Append(pile.Gold);
            foreach (string key in keys) sb.Append('|').Append(key).Append(':').Append(pile.Items[key]);
            return sb.ToString();
        }

        // A wait driven by the host's delta time that ends early once waits
        // are abandoned.
        public IEnumerator Wait(float seconds)
        {
            float waited = 0f;
            while (waited < seconds && !AbandonWaits)
            {
                yield return null;
                // A negative delta is clamped so the wait can never run backwards.
                waited += Math.Max(0f, Deps.DeltaTime());
            }
        }

        public bool IsDisposed => disposed;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The handler is detached first so no tally event renders after the rest is torn down.
            Engine.TalliesChanged -= OnTalliesChanged;
            Receiver?.Dispose();
            SideBeats.StopAll();
            pendingBeats.Clear();
        }

        // A beat the loop plays: a death (pose + pile), a revival, or a fresh
        // body. The Spawn beat carries the body itself; the id-keyed beats are
        // resolved against the current roster when they play.
        private sealed class PendingBeat
        {
            private PendingBeat(DeathBeat death, string reviveId, StageCombatant spawn)
            {
                DeathBeat = death;
                ReviveId = reviveId;
                Spawn = spawn;
            }

            public DeathBeat DeathBeat { get; }
            public string ReviveId { get; }
            public StageCombatant Spawn { get; }

            public static PendingBeat Death(DeathBeat beat) => new PendingBeat(beat, null, null);
            public static PendingBeat Revive(string id) => new PendingBeat(null, id, null);
            public static PendingBeat SpawnOf(StageCombatant combatant) =>
                new PendingBeat(null, null, combatant);
        }

    }
}
