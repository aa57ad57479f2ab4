/*
 * Bundles the services, callbacks and catalogs a vote-combat controller needs into one object that
 * is checked once, when it is built. Required collaborators throw ArgumentNullException when null.
 * A few optional ones get fallbacks: normal speed, empty catalogs, identity localization and a
 * default text provider. The remaining hooks are stored exactly as passed and may be null when
 * read. Every property is get-only, so the set of dependencies cannot change after construction.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using Syretec.VoteCombat.Wire;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatControllerDeps
    {
        public VoteCombatControllerDeps(
            StatsService stats,
            ICombatEconomy economy,
            IVoteCombatWirePublisher wire,
            Func<IBallotSink, Func<string, bool>, VoteCombatBallotReceiver> receiverFactory,
            IVoteCombatStage stage,
            IVoteCombatHostView view,
            IVoteCombatSfx sfx,
            ICoroutineRunner runner,
            Func<float> deltaTime,
            Func<float> combatSpeed,
            IReadOnlyList<VoteCardDefinition> cardCatalog,
            Func<string, ActionDefinition> actionLookup,
            IReadOnlyList<MatchupDefinition> matchups = null,
            IDiceRoller diceRoller = null,
            IRandomSource random = null,
            Func<DealRequest, DealResult> deal = null,
            Func<CombatantSnapshot, CompanionPick> companionPicker = null,
            Func<string, string, string, int, bool> grantQuestKillXp = null,
            Func<string, int> extraVotesFromItems = null,
            Func<string, bool> isAwaitingCustomization = null,
            Func<string, bool> isPendingJoiner = null,
            Func<string, int> lootableItemCount = null,
            Func<string, ItemFacts> itemFactsOf = null,
            Func<string, string> playerDisplayName = null,
            Func<string, int> playerSlotIndex = null,
            Func<string, string> localize = null,
            IVoteCombatText text = null,
            Action<string, string> renamePlayer = null)
        {
            // Stats, Economy, Wire, ReceiverFactory, Stage, View, DeltaTime and ActionLookup are
            // all required, so a missing one fails here at construction rather than on first use.
            Stats = stats ?? throw new ArgumentNullException(nameof(stats));
            Economy = economy ?? throw new ArgumentNullException(nameof(economy));
            Wire = wire ?? throw new ArgumentNullException(nameof(wire));
            ReceiverFactory = receiverFactory ?? throw new ArgumentNullException(nameof(receiverFactory));
            Stage = stage ?? throw new ArgumentNullException(nameof(stage));
            View = view ?? throw new ArgumentNullException(nameof(view));
            // Sfx and Runner have no default value but also no null check, so they may be null
            // even though they sit among the required parameters.
            Sfx = sfx;
            Runner = runner;
            // DeltaTime is read through a delegate, so each call can return a fresh value instead
            // of one fixed at construction.
            DeltaTime = deltaTime ?? throw new ArgumentNullException(nameof(deltaTime));
            // With no speed source, every read of CombatSpeed yields 1.
            CombatSpeed = combatSpeed ?? (() => 1f);
            // An empty array stands in for a null catalog so readers can enumerate or count
            // without a null test; Matchups below follows the same rule.
            CardCatalog = cardCatalog ?? Array.Empty<VoteCardDefinition>();
            ActionLookup = actionLookup ?? throw new ArgumentNullException(nameof(actionLookup));
            Matchups = matchups ?? Array.Empty<MatchupDefinition>();
            // From DiceRoller down to RenamePlayer, every hook except Localize and Text keeps null
            // when omitted.
            DiceRoller = diceRoller;
            Random = random;
            Deal = deal;
            CompanionPicker = companionPicker;
            GrantQuestKillXp = grantQuestKillXp;
            ExtraVotesFromItems = extraVotesFromItems;
            IsAwaitingCustomization = isAwaitingCustomization;
            IsPendingJoiner = isPendingJoiner;
            LootableItemCount = lootableItemCount;
            ItemFactsOf = itemFactsOf;
            PlayerDisplayName = playerDisplayName;
            PlayerSlotIndex = playerSlotIndex;
            // The identity fallback returns any key unchanged as its own display text.
            Localize = localize ?? (key => key);
            // Each deps instance built without a text provider gets its own new
            // LocalizationVoteCombatText.
            Text = text ?? new LocalizationVoteCombatText();
            RenamePlayer = renamePlayer;
        }

        public StatsService Stats { get; }
        public ICombatEconomy Economy { get; }
        public IVoteCombatWirePublisher Wire { get; }
        public Func<IBallotSink, Func<string, bool>, VoteCombatBallotReceiver> ReceiverFactory { get; }
        public IVoteCombatStage Stage { get; }
        public IVoteCombatHostView View { get; }
        public IVoteCombatSfx Sfx { get; }
        public ICoroutineRunner Runner { get; }
        public Func<float> DeltaTime { get; }
        public Func<float> CombatSpeed { get; }
        public IReadOnlyList<VoteCardDefinition> CardCatalog { get; }
        public Func<string, ActionDefinition> ActionLookup { get; }
        public IReadOnlyList<MatchupDefinition> Matchups { get; }
        public IDiceRoller DiceRoller { get; }
        public IRandomSource Random { get; }
        public Func<DealRequest, DealResult> Deal { get; }
        public Func<CombatantSnapshot, CompanionPick> CompanionPicker { get; }
        public Func<string, string, string, int, bool> GrantQuestKillXp { get; }
        public Func<string, int> ExtraVotesFromItems { get; }
        public Func<string, bool> IsAwaitingCustomization { get; }
        public Func<string, bool> IsPendingJoiner { get; }
        public Func<string, int> LootableItemCount { get; }
        public Func<string, ItemFacts> ItemFactsOf { get; }
        public Func<string, string> PlayerDisplayName { get; }
        public Func<string, int> PlayerSlotIndex { get; }
        public Func<string, string> Localize { get; }
        public IVoteCombatText Text { get; }
        public Action<string, string> RenamePlayer { get; }
    }
}
