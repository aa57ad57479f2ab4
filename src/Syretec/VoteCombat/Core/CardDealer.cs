using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Deals one player hand and one enemy hand per round.
    ///
    /// Decks are per side: the player ring holds cards whose pool is "base" or names a character
    /// class present in the party; the enemy ring holds cards whose pool is "base" or names an
    /// enemy (or enemy family) present in this combat.
    ///
    /// 1. <b>Once-per-X</b> — <c>oncePerQuest</c>/<c>oncePerCombat</c> cards leave the ring once played.
    /// 2. <b>Matchups</b> — chance-gated encounters that pin specific cards on either hand
    ///    (defined by <see cref="MatchupDefinition"/>).
    /// 3. <b>Targeting</b> — cards pick concrete targets at deal time (<see cref="TargetPreselector"/>);
    ///    a card with no legal target or actor this round is not dealt.
    ///
    /// All randomness derives from the combat seed, so the same request stream reproduces every hand.
    /// </summary>
    public sealed class CardDealer
    {
        /// <summary>At most three cards per side per round.</summary>
        public const int MaxHandSlots = 3;

        /// <summary>XOR salt applied to the combat seed before seeding the player ring.</summary>
        public const int PlayerRingSalt = 80;

        /// <summary>See <see cref="PlayerRingSalt"/>.</summary>
        public const int EnemyRingSalt = 224;

        /// <summary>Offset between consecutive rounds so each turn draws from its own shuffle.</summary>
        public const int TurnSeedStride = 31;

        /// <summary>At most two class cards per player hand.</summary>
        public const int MaxClassCardsPerHand = 2;

        /// <summary>Deck pool any party or enemy can draw.</summary>
        public const string BasePool = "base";

        /// <summary>Pool prefix naming a character class, e.g. <c>class:Warrior</c>.</summary>
        public const string ClassPoolPrefix = "class:";

        /// <summary>Pool prefix naming a specific enemy, e.g. <c>enemy:SlimeAcidic</c>.</summary>
        public const string EnemyPoolPrefix = "enemy:";

        /// <summary>Pool prefix naming an enemy family, e.g. <c>family:SkeletonBoss</c>.</summary>
        public const string FamilyPoolPrefix = "family:";

        /// <summary>Pool every companion card carries.</summary>
        public const string CompanionPool = "companion";

        /// <summary>
        /// Id prefix of a companion's dynamic card (<c>companion:&lt;companionId&gt;</c>).
        /// </summary>
        public const string CompanionCardIdPrefix = "companion:";

        /// <summary>Turn on which a funny card may be dealt.</summary>
        public const int FunnyTurn = 2;

        private readonly IReadOnlyList<VoteCardDefinition> catalog;
        private readonly Dictionary<string, VoteCardDefinition> byId = new Dictionary<string, VoteCardDefinition>(StringComparer.Ordinal);
        private readonly HashSet<string> oncePerCombatUsed = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> usedMatchupIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> disabledIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> previousPlayerHand = new List<string>();
        private readonly List<string> previousEnemyHand = new List<string>();

        private DeckRing playerRing;
        private DeckRing enemyRing;

        public CardDealer(IReadOnlyList<VoteCardDefinition> catalog, int combatSeed)
        {
            // A null catalog deals from an empty set.
            this.catalog = catalog ?? Array.Empty<VoteCardDefinition>();
            Seed = combatSeed;
            foreach (var card in this.catalog)
            {
                if (card == null || string.IsNullOrEmpty(card.Id))
                    continue;
                // With duplicate ids, the last definition wins the lookup. The ring filter still
                // iterates every catalog entry.
                byId[card.Id] = card;
                if (card.Disabled)
                    disabledIds.Add(card.Id);
            }
        }

        /// <summary>The combat seed every deck/rng in one combat is derived from.</summary>
        public int Seed { get; }

        /// <summary>Cards removed from play this combat by <c>oncePerCombat</c> (save-state view).</summary>
        public IReadOnlyCollection<string> OncePerCombatUsed => oncePerCombatUsed;

        /// <summary>Matchups consumed so far this combat (save-state view).</summary>
        public IReadOnlyCollection<string> UsedMatchupIds => usedMatchupIds;

        /// <summary>Catalog lookup by id.</summary>
        public bool TryGetDefinition(string cardId, out VoteCardDefinition def)
        {
            // A null id is looked up as the empty string.
            return byId.TryGetValue(cardId ?? string.Empty, out def);
        }

        /// <summary>Deals both hands for <see cref="DealRequest.Turn"/>. Mutates persistent deal state.</summary>
        public DealResult Deal(DealRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var table = new Table(request);
            EnsureDecks(table);

            // Rounds step the seed by 31, so combat seed 1000 on turn 3 gives turn seed 1093. The
            // fallback rng is then seeded 1110. A caller-supplied Rng replaces only that rng; the
            // rings still receive turnSeed.
            var turnSeed = Seed + request.Turn * TurnSeedStride;
            var rng = request.Rng ?? new SeededRandomSource(turnSeed + 17);

            var matchup = PickMatchup(request, rng);
            var funny = PickFunnyCard(table, rng);

            var onceQuest = new List<string>();
            var onceCombat = new List<string>();

            var playerEntries = BuildPlayerHand(table, matchup, funny != null && funny.Side == CombatSide.Player ? funny : null, turnSeed, onceQuest, onceCombat);
            var enemyEntries = BuildEnemyHand(table, matchup, funny != null && funny.Side == CombatSide.Enemy ? funny : null, turnSeed, onceQuest, onceCombat);

            var dealt = new List<DealtCard>(playerEntries.Count + enemyEntries.Count);

            for (var i = 0; i < playerEntries.Count; i++)
            {
                var entry = playerEntries[i];
                var pick = PickTargets(entry.Def, CombatSide.Player, entry.ActorId, table.All, rng);
                // Auto-activating cards are dealt with 0 required votes. Other player cards scale
                // from the activation base, while enemy cards below use the block base.
                var required = entry.Def.Activation.Kind == ActivationRuleKind.Auto
                    ? 0 // auto cards need no votes
                    : ActivationEvaluator.RequiredVotes(entry.Def.Activation, table.ActivationBase);
                dealt.Add(new DealtCard(
                    cardId: $"p{i}",
                    def: entry.Def,
                    actorId: entry.ActorId,
                    row: i,
                    number: ExecutionOrderBuilder.SlotNumber(CombatSide.Player, i, playerEntries.Count, enemyEntries.Count),
                    targetIds: pick.TargetIds,
                    sparedId: pick.SparedId,
                    minVotes: required));
            }

            var enemyDealt = new List<DealtCard>(enemyEntries.Count);
            // Pinned cards are tracked by their dealt ids ("e0", "e1" and so on), which the
            // ghost-cap predicate checks.
            var pinnedEnemyCardIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < enemyEntries.Count; i++)
            {
                var entry = enemyEntries[i];
                var pick = PickTargets(entry.Def, CombatSide.Enemy, entry.ActorId, table.All, rng);
                if (entry.MatchupFixed)
                    pinnedEnemyCardIds.Add($"e{i}");
                enemyDealt.Add(new DealtCard(
                    cardId: $"e{i}",
                    def: entry.Def,
                    actorId: entry.ActorId,
                    row: i,
                    number: ExecutionOrderBuilder.SlotNumber(CombatSide.Enemy, i, playerEntries.Count, enemyEntries.Count),
                    targetIds: pick.TargetIds,
                    sparedId: pick.SparedId,
                    minVotes: ActivationEvaluator.RequiredVotes(entry.Def.Activation, table.BlockBase)));
            }

            // Matchup-pinned enemy cards always show.
            EnemyHandGhostCap.Apply(
                enemyDealt,
                table.BlockBase,
                isPinned: c => pinnedEnemyCardIds.Contains(c.CardId));

            dealt.AddRange(enemyDealt);

            // The hands are recorded after dealing and passed to the rings on the next deal. Only
            // the most recent round is kept.
            previousPlayerHand.Clear();
            foreach (var entry in playerEntries)
                previousPlayerHand.Add(entry.Def.Id);
            previousEnemyHand.Clear();
            foreach (var entry in enemyEntries)
                previousEnemyHand.Add(entry.Def.Id);
            // The matchup is marked used only after both hands are dealt. A matchup whose pinned
            // cards all failed the checks still counts as used.
            if (matchup != null)
                usedMatchupIds.Add(matchup.Id);

            return new DealResult(dealt, matchup?.Id, onceQuest, onceCombat);
        }

        // ---------------------------------------------------------------- decks

        /// <summary>
        /// Builds both rings on first use. The player ring keeps "base" cards and cards of classes
        /// present in the party; the enemy ring keeps "base" cards and cards of present enemies and
        /// their families.
        /// </summary>
        private void EnsureDecks(Table table)
        {
            // Rings are built once, from the combatants in the first deal's request. Later rounds
            // reuse them unchanged, so a class or enemy that joins after the first deal adds no
            // cards to the rings.
            if (playerRing != null)
                return;

            var partyClasses = new HashSet<string>(StringComparer.Ordinal);
            var liveEnemyCatalogIds = new HashSet<string>(StringComparer.Ordinal);
            var liveFamilies = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in table.All)
            {
                if (c.IsHuman && !string.IsNullOrEmpty(c.CharacterId))
                    partyClasses.Add(c.CharacterId);
                if (c.Side != CombatSide.Enemy || string.IsNullOrEmpty(c.CatalogId))
                    continue;
                liveEnemyCatalogIds.Add(c.CatalogId);
                var family = table.FamilyOf(c.CatalogId);
                if (family != null)
                    liveFamilies.Add(family);
            }

            var playerCards = new List<VoteCardDefinition>();
            var enemyCards = new List<VoteCardDefinition>();
            foreach (var card in catalog)
            {
                // Companion cards are built per round, never drawn from a ring.
                if (card == null || card.Kind == CardKind.Companion || card.Disabled)
                    continue;
                var matches = false;
                foreach (var pool in card.Pools)
                {
                    if (pool == BasePool)
                    {
                        matches = true;
                        break;
                    }
                    if (card.Side == CombatSide.Player
                        && pool.StartsWith(ClassPoolPrefix, StringComparison.Ordinal)
                        && partyClasses.Contains(pool.Substring(ClassPoolPrefix.Length)))
                    {
                        matches = true;
                        break;
                    }
                    if (card.Side == CombatSide.Enemy
                        && pool.StartsWith(EnemyPoolPrefix, StringComparison.Ordinal)
                        && liveEnemyCatalogIds.Contains(pool.Substring(EnemyPoolPrefix.Length)))
                    {
                        matches = true;
                        break;
                    }
                    if (card.Side == CombatSide.Enemy
                        && pool.StartsWith(FamilyPoolPrefix, StringComparison.Ordinal)
                        && liveFamilies.Contains(pool.Substring(FamilyPoolPrefix.Length)))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                    continue;
                if (card.Side == CombatSide.Player)
                    playerCards.Add(card);
                else
                    enemyCards.Add(card);
            }

            // The two salts are XORed into the same combat seed so the player and enemy shuffles
            // differ while both stay reproducible from Seed alone.
            playerRing = new DeckRing(playerCards, Seed ^ PlayerRingSalt);
            enemyRing = new DeckRing(enemyCards, Seed ^ EnemyRingSalt);
        }

        // ---------------------------------------------------------------- picks

        private MatchupDefinition PickMatchup(DealRequest request, IRandomSource rng)
        {
            if (request.Matchups.Count == 0)
                return null;
            if (!MatchupSelector.IsMatchupTurn(request.Turn))
                return null;
            // Guaranteed matchup turns skip the chance roll.
            if (!MatchupSelector.IsGuaranteedMatchupTurn(request.Turn)
                && !MatchupSelector.RollMatchupChance(request.MatchupChancePercent, rng))
                return null;
            // A matchup counts as seen if this dealer recorded it or the request lists it. The
            // union covers matchups used before this dealer existed.
            var seenMatchups = new HashSet<string>(usedMatchupIds, StringComparer.Ordinal);
            foreach (var id in request.UsedMatchupIds)
                seenMatchups.Add(id);
            // A matchup naming a disabled or already spent card is ineligible.
            var blockedForMatchups = new HashSet<string>(disabledIds, StringComparer.Ordinal);
            foreach (var id in request.UsedQuestCardIds)
                blockedForMatchups.Add(id);
            return MatchupSelector.Pick(
                request.Turn,
                request.Roster.ActivationBase,
                request.LootPile.Gold,
                seenMatchups,
                request.Matchups,
                rng,
                blockedForMatchups,
                usedMatchupIds);
        }

        /// <summary>A random eligible funny card on <see cref="FunnyTurn"/>, if one is eligible.</summary>
        private VoteCardDefinition PickFunnyCard(Table table, IRandomSource rng)
        {
            if (table.Request.Turn != FunnyTurn)
                return null;
            var candidates = new List<VoteCardDefinition>();
            foreach (var card in catalog)
            {
                if (card == null || !card.Funny || card.Kind == CardKind.Companion || card.Disabled)
                    continue;
                // Only dealt to a hand that still has a second slot after the funny card.
                if (card.Side == CombatSide.Player)
                {
                    if (PlayerHandSize(table) < 2 || !IsAvailable(card, table, null))
                        continue;
                }
                else if (EnemyHandSize(table) < 2 || FindActor(card, table, 0) == null)
                {
                    continue;
                }
                candidates.Add(card);
            }
            // No eligible card means no funny card. Otherwise exactly one rng value picks
            // uniformly among the candidates.
            return candidates.Count == 0 ? null : candidates[rng.Next(candidates.Count)];
        }

        private static int PlayerHandSize(Table table)
        {
            // Living companions take slots first, up to two. With a requested size of 3 and one
            // living companion, this gives min(3, 3 - 1) = 2. The funny-card check uses this to
            // require room for a second card.
            return Math.Max(0, Math.Min(
                table.Request.PlayerHandSize,
                MaxHandSlots - Math.Min(table.AliveCompanions.Count, MaxClassCardsPerHand)));
        }

        private static int EnemyHandSize(Table table)
        {
            // Each living enemy allows up to two cards, and the total never exceeds three. With
            // one living enemy and a requested size of 3, this gives min(min(3, 2), 3) = 2. With
            // no living enemies it gives 0.
            return Math.Max(0, Math.Min(
                Math.Min(table.Request.EnemyHandSize, MaxClassCardsPerHand * table.AliveEnemies.Count),
                MaxHandSlots));
        }

        private List<HandEntry> BuildPlayerHand(
            Table table,
            MatchupDefinition matchup,
            VoteCardDefinition funny,
            int turnSeed,
            List<string> onceQuest,
            List<string> onceCombat)
        {
            var hand = new List<HandEntry>();
            var inHand = new HashSet<string>(StringComparer.Ordinal);

            // Companion cards take their slots first; the rest of the hand fills the remainder.
            var companionEntries = CompanionCards(table);
            // CompanionCards returns at most two entries, so at least one of the three slots
            // remains for other cards.
            var playerFill = MaxHandSlots - companionEntries.Count;

            var targetSize = Math.Max(0, Math.Min(table.Request.PlayerHandSize, playerFill));
            var classCount = 0;
            var fillRest = matchup == null || matchup.FillRest;

            if (matchup != null)
            {
                foreach (var id in matchup.PlayerCardIds)
                {
                    // Pinned matchup cards are capped by the slots left after companions, not by
                    // the requested hand size. A matchup can therefore fill more of the hand than
                    // PlayerHandSize asked for.
                    if (hand.Count >= playerFill)
                        break;
                    if (!byId.TryGetValue(id, out var def) || def.Side != CombatSide.Player || inHand.Contains(def.Id))
                        continue;
                    // Pinned cards skip only the loot-pile requirements. Every other availability
                    // rule, including once-per-X and targeting, still applies.
                    if (!IsAvailable(def, table, actor: null, ignorePile: true))
                        continue;
                    Add(hand, inHand, def, actorId: null, matchupFixed: true);
                    if (IsClassCard(def))
                        classCount++;
                }
            }

            // The funny card needs targetSize - 1 to exceed the current count, so at least one
            // slot stays free after it. With targetSize 2 and an empty hand, 0 < 1 lets it in.
            // With one pinned card already placed, it is skipped.
            if (funny != null && hand.Count < targetSize - 1 && !hand.Exists(e => e.Def.Id == funny.Id))
            {
                Add(hand, inHand, funny, actorId: null);
                // The funny card is taken out of the player ring here, after it is placed in the
                // hand.
                playerRing.Take(funny.Id);
            }

            if (fillRest && targetSize > 0)
            {
                playerRing.EnsureAtLeast(targetSize, turnSeed, previousPlayerHand);
                // The acceptance rule rejects duplicates in this hand and stops class cards at
                // two, counting pinned ones. The card must also pass the availability gate with no
                // actor.
                bool Accept(VoteCardDefinition c)
                    => !inHand.Contains(c.Id)
                       && (!IsClassCard(c) || classCount < MaxClassCardsPerHand)
                       && IsAvailable(c, table, null);

                // Make sure the hand holds a base attack card when one is eligible.
                if (hand.Count < targetSize && !HasBaseAttack(hand))
                {
                    var baseCard = playerRing.TryDraw(
                        c => c.Kind == CardKind.Attack && HasPool(c, BasePool) && Accept(c),
                        turnSeed, inHand, previousPlayerHand, Accept);
                    if (baseCard != null)
                        Add(hand, inHand, baseCard, actorId: null);
                }

                while (hand.Count < targetSize)
                {
                    var drawn = playerRing.TryDraw(Accept, turnSeed, inHand, previousPlayerHand);
                    // Running out of eligible cards leaves the hand short of targetSize rather
                    // than failing the deal.
                    if (drawn == null)
                        break; // nothing eligible left
                    Add(hand, inHand, drawn, actorId: null);
                    if (IsClassCard(drawn))
                        classCount++;
                }
            }

            // Once-per-X cards are spent for every card in the hand, including pinned and funny
            // ones. Companion entries are appended after this loop, so they are never spent.
            foreach (var entry in hand)
                SpendOncePer(entry.Def, playerRing, onceQuest, onceCombat);

            // Companion cards trail the rest before sorting.
            hand.AddRange(companionEntries);

            // Fixed matchup cards sit first; everything else keeps its column rank.
            StableSort(hand, e => e.MatchupFixed ? -1 : ColumnRank(e.Def.Kind));

            return hand;
        }

        /// <summary>
        /// One card per living companion, at most two, each built from the companion picker's
        /// chosen action. A companion with no action or no legal target this round gets no card.
        /// </summary>
        private static List<HandEntry> CompanionCards(Table table)
        {
            var result = new List<HandEntry>();
            if (table.Request.CompanionPicker == null)
                return result;
            foreach (var monk in table.AliveCompanions)
            {
                // At most two companion cards are built. Living companions beyond the first two
                // that produce a card get nothing this round.
                if (result.Count >= MaxClassCardsPerHand)
                    break;
                // The picker runs once for each companion considered. A null pick or an empty
                // action id skips that companion.
                var pick = table.Request.CompanionPicker.Invoke(monk);
                if (pick == null || string.IsNullOrEmpty(pick.ActionId))
                    continue;
                var def = CompanionCard(monk, pick.ActionId, pick.Target);
                // A companion card with no legal target is dropped instead of being dealt to no
                // one.
                if (!HasLegalTarget(def, CombatSide.Player, monk.Id, table.All))
                    continue;
                result.Add(new HandEntry(def, monk.Id, matchupFixed: false));
            }
            return result;
        }

        /// <summary>
        /// Column rank driving presentation order: buff/debuff first, heals second, attack and
        /// companion cards third, loot/utility fourth, flee last.
        /// </summary>
        public static int ColumnRank(CardKind kind)
        {
            switch (kind)
            {
                case CardKind.Buff:
                case CardKind.Debuff:
                    return 0;
                case CardKind.Heal:
                    return 1;
                case CardKind.Attack:
                case CardKind.Companion:
                    return 2;
                case CardKind.Loot:
                case CardKind.Utility:
                    return 3;
                case CardKind.Flee:
                    return 4;
                default:
                    // Unlisted kinds rank with loot and utility.
                    return 3;
            }
        }

        /// <summary>
        /// The generic companion card for one companion action: Companion kind, automatic
        /// activation, with the given target rule.
        /// </summary>
        public static VoteCardDefinition CompanionCard(CombatantSnapshot companion, string actionId, CardTargetRule target)
        {
            return new VoteCardDefinition(
                CompanionCardIdPrefix + companion.Id,
                CombatSide.Player,
                CardKind.Companion,
                actionId,
                MagnitudeSource.Authored,
                null,
                ActivationRule.Auto,
                0,
                false,
                null,
                VoterRestriction.None,
                false,
                false,
                false,
                target,
                CardAvailability.Always,
                0,
                new[] { CompanionPool },
                0,
                false,
                false);
        }

        private List<HandEntry> BuildEnemyHand(
            Table table,
            MatchupDefinition matchup,
            VoteCardDefinition funny,
            int turnSeed,
            List<string> onceQuest,
            List<string> onceCombat)
        {
            var hand = new List<HandEntry>();
            var aliveEnemies = table.AliveEnemies;
            if (aliveEnemies.Count == 0)
                return hand;

            var inHand = new HashSet<string>(StringComparer.Ordinal);
            var targetSize = EnemyHandSize(table);
            // The enemy cursor starts at Turn modulo the living enemy count, so a different enemy
            // gets first pick each round. With turn 4 and 3 living enemies, the walk starts at
            // roster position 1.
            var cursor = table.Request.Turn % aliveEnemies.Count;
            var fleeCount = 0;
            var lootCount = 0;
            var fillRest = matchup == null || matchup.FillRest;

            if (matchup != null)
            {
                foreach (var id in matchup.EnemyCardIds)
                {
                    // Pinned enemy cards are capped at MaxHandSlots rather than targetSize, so a
                    // matchup can exceed the requested enemy hand size.
                    if (hand.Count >= MaxHandSlots)
                        break;
                    if (!byId.TryGetValue(id, out var def) || def.Side != CombatSide.Enemy || inHand.Contains(def.Id))
                        continue;
                    // ignorePile exempts pinned enemy cards from the loot-pile requirements only.
                    var actor = FindActor(def, table, cursor, ignorePile: true);
                    if (actor == null)
                        continue;
                    Add(hand, inHand, def, actor.Id, matchupFixed: true);
                    Count(def, ref fleeCount, ref lootCount);
                    // The cursor advances after each placed card, so the next card starts its
                    // actor search at the next living enemy.
                    cursor = (cursor + 1) % aliveEnemies.Count;
                }
            }

            // This follows the same one-slot-to-spare rule as the player hand. The card is also
            // skipped when no living enemy can play it.
            if (funny != null && hand.Count < targetSize - 1 && !hand.Exists(e => e.Def.Id == funny.Id))
            {
                var actor = FindActor(funny, table, cursor);
                if (actor != null)
                {
                    Add(hand, inHand, funny, actor.Id);
                    Count(funny, ref fleeCount, ref lootCount);
                    // Removal happens only when an actor was found, because the card is dealt only
                    // in that case.
                    enemyRing.Take(funny.Id);
                    cursor = (cursor + 1) % aliveEnemies.Count;
                }
            }

            if (fillRest && targetSize > 0)
            {
                enemyRing.EnsureAtLeast(targetSize, turnSeed, previousEnemyHand);
                while (hand.Count < targetSize)
                {
                    // This captures the cursor for the current slot before the local Accept is
                    // created. The acceptance test and the actor lookup below then walk from the
                    // same starting enemy.
                    var slotCursor = cursor;
                    // At most one Flee card and one Loot card may be in an enemy hand. The card
                    // must also have some living enemy able to play it.
                    bool Accept(VoteCardDefinition c)
                        => !inHand.Contains(c.Id)
                           && (c.Kind != CardKind.Flee || fleeCount < 1)
                           && (c.Kind != CardKind.Loot || lootCount < 1)
                           && FindActor(c, table, slotCursor) != null;

                    var drawn = enemyRing.TryDraw(Accept, turnSeed, inHand, previousEnemyHand);
                    if (drawn == null)
                        break;
                    // This uses the same cursor and the same FindActor rules as Accept, which
                    // already returned an actor for the drawn card. That is why actor is
                    // dereferenced without a null check.
                    var actor = FindActor(drawn, table, cursor);
                    Add(hand, inHand, drawn, actor.Id);
                    Count(drawn, ref fleeCount, ref lootCount);
                    cursor = (cursor + 1) % aliveEnemies.Count;
                }
            }

            foreach (var entry in hand)
                SpendOncePer(entry.Def, enemyRing, onceQuest, onceCombat);

            // Matchup cards first, then enemy cards in roster order.
            StableSort(hand, e => e.MatchupFixed ? -1 : table.EnemyRosterIndex(e.ActorId));
            return hand;
        }

        /// <summary>
        /// First living enemy, walking from the cursor, whose pools match the card and for whom the
        /// card is available. <paramref name="ignorePile"/> skips the loot-pile requirements.
        /// </summary>
        private CombatantSnapshot FindActor(VoteCardDefinition def, Table table, int cursor, bool ignorePile = false)
        {
            var alive = table.AliveEnemies;
            for (var n = 0; n < alive.Count; n++)
            {
                var candidate = alive[(cursor + n) % alive.Count];
                if (ActorMatches(def, candidate, table) && IsAvailable(def, table, candidate, ignorePile))
                    return candidate;
            }
            return null;
        }

        private static bool ActorMatches(VoteCardDefinition def, CombatantSnapshot actor, Table table)
        {
            // A null tier counts as tier 1. MinTier values of 1 or less never exclude an actor.
            if (def.MinTier > 1 && ((int?)actor.Tier ?? 1) < def.MinTier)
                return false;
            var named = false;
            foreach (var pool in def.Pools)
            {
                // A base pool lets any enemy play the card, even when enemy or family pools are
                // also listed.
                if (pool == BasePool)
                    return true;
                if (pool.StartsWith(EnemyPoolPrefix, StringComparison.Ordinal))
                {
                    named = true;
                    if (string.Equals(pool.Substring(EnemyPoolPrefix.Length), actor.CatalogId, StringComparison.Ordinal))
                        return true;
                }
                else if (pool.StartsWith(FamilyPoolPrefix, StringComparison.Ordinal))
                {
                    named = true;
                    if (string.Equals(pool.Substring(FamilyPoolPrefix.Length), table.FamilyOf(actor.CatalogId), StringComparison.Ordinal))
                        return true;
                }
            }
            // No enemy pool tag at all ⇒ any enemy may play the card.
            return !named;
        }

        /// <summary>Live eligibility of a card for the given request and actor.</summary>
        public bool IsAvailable(VoteCardDefinition card, DealRequest request, CombatantSnapshot actor)
        {
            // Each call builds a fresh Table from the request, but it shares this dealer's
            // once-per-combat state.
            return IsAvailable(card, new Table(request), actor);
        }

        /// <summary>
        /// The availability gate: dead allies, loot pile, voters, opponents, side HP, turn,
        /// once-per-X, required character, enemy tier and a legal target. <paramref name="ignorePile"/>
        /// exempts the loot-pile requirements only.
        /// </summary>
        private bool IsAvailable(VoteCardDefinition card, Table table, CombatantSnapshot actor, bool ignorePile = false)
        {
            if (card == null)
                return false;
            var availability = card.Availability ?? CardAvailability.Always;
            var side = card.Side;

            // Dead allies count only combatants on the card's own side. Dead opponents do not
            // satisfy this.
            if (availability.NeedsDeadAlly && table.DeadOn(side).Count == 0)
                return false;
            if (!ignorePile && availability.NeedsLootPile && table.Request.LootPile.IsEmpty)
                return false;
            if (!ignorePile && availability.MinLootGold > table.Request.LootPile.Gold)
                return false;
            if (availability.MinAliveVoters > table.ActivationBase)
                return false;
            if (availability.MinAliveOpponents > table.AliveOn(Opposite(side)).Count)
                return false;
            if (availability.SideHpBelowPercent.HasValue
                && table.SideHpPercent(side) >= availability.SideHpBelowPercent.Value)
                return false;
            if (availability.MinTurn > table.Request.Turn)
                return false;
            if (card.OncePerQuest && Contains(table.Request.UsedQuestCardIds, card.Id))
                return false;
            if (card.OncePerCombat && oncePerCombatUsed.Contains(card.Id))
                return false;
            // The character enum is compared by its ToString name against the class ids of living
            // voters, so the two spellings must match exactly.
            if (card.RequiresCharacter.HasValue
                && !table.AliveVoterClasses.Contains(card.RequiresCharacter.Value.ToString()))
                return false;
            if (side == CombatSide.Enemy && actor != null && card.MinTier > 1
                && ((int?)actor.Tier ?? 1) < card.MinTier)
                return false;
            // A card with no legal target this round is not dealt.
            if (!HasLegalTarget(card, side, actor?.Id, table.All))
                return false;

            return true;
        }

        /// <summary>
        /// True when the card can apply to someone this round. <paramref name="actorId"/> is the
        /// acting enemy or companion, or null for a human seat's card.
        /// </summary>
        private static bool HasLegalTarget(VoteCardDefinition card, CombatSide side, string actorId, IReadOnlyList<CombatantSnapshot> all)
        {
            switch (card.Target)
            {
                case CardTargetRule.None:
                case CardTargetRule.Voters:
                    return true;
                case CardTargetRule.Self:
                    // Player cards may always target themselves. Enemy cards need an acting enemy
                    // to stand as the self target.
                    return side == CombatSide.Player || actorId != null;
                default:
                    // No rng is passed here, so the check draws no random values and leaves the
                    // seeded sequence untouched.
                    return TargetPreselector.PickFor(card, side, actorId, all, rng: null).TargetIds.Count > 0;
            }
        }

        /// <summary>
        /// Target computation at deal time. Actor-less player cards with a self, voter or no
        /// target stay neutral; everything else is resolved by the pre-selector.
        /// </summary>
        private static TargetPick PickTargets(
            VoteCardDefinition def,
            CombatSide side,
            string actorId,
            IReadOnlyList<CombatantSnapshot> all,
            IRandomSource rng)
        {
            // Actor-less player cards aiming at self, voters or no one get no concrete targets at
            // deal time.
            if (side == CombatSide.Player && actorId == null
                && (def.Target == CardTargetRule.Self || def.Target == CardTargetRule.Voters || def.Target == CardTargetRule.None))
                return TargetPick.None;
            return TargetPreselector.PickFor(def, side, actorId, all, rng);
        }

        private void SpendOncePer(VoteCardDefinition def, DeckRing ring, List<string> onceQuest, List<string> onceCombat)
        {
            if (def.OncePerQuest && !onceQuest.Contains(def.Id))
                onceQuest.Add(def.Id);
            // HashSet.Add returns false for a card already spent this combat. Only cards spent for
            // the first time reach the per-deal list.
            if (def.OncePerCombat
                && oncePerCombatUsed.Add(def.Id)
                && !onceCombat.Contains(def.Id))
                onceCombat.Add(def.Id);
            // A once-per-X card leaves its ring permanently once dealt, even if it is never
            // played.
            if (def.OncePerQuest || def.OncePerCombat)
                ring.RemoveForever(def.Id);
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>A card that requires a character or names a class pool.</summary>
        public static bool IsClassCard(VoteCardDefinition card)
        {
            if (card == null)
                return false;
            if (card.RequiresCharacter.HasValue)
                return true;
            foreach (var pool in card.Pools)
            {
                if (pool.StartsWith(ClassPoolPrefix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static bool HasPool(VoteCardDefinition card, string pool)
        {
            if (card == null)
                return false;
            foreach (var p in card.Pools)
            {
                if (string.Equals(p, pool, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static CombatSide Opposite(CombatSide side)
        {
            return side == CombatSide.Player ? CombatSide.Enemy : CombatSide.Player;
        }

        private static bool HasBaseAttack(List<HandEntry> hand)
        {
            foreach (var entry in hand)
            {
                if (entry.Def.Kind == CardKind.Attack && HasPool(entry.Def, BasePool))
                    return true;
            }
            return false;
        }

        private static void Count(VoteCardDefinition def, ref int flee, ref int loot)
        {
            if (def.Kind == CardKind.Flee)
                flee++;
            if (def.Kind == CardKind.Loot)
                loot++;
        }

        private static void Add(List<HandEntry> hand, HashSet<string> inHand, VoteCardDefinition def, string actorId, bool matchupFixed = false)
        {
            hand.Add(new HandEntry(def, actorId, matchupFixed));
            inHand.Add(def.Id);
        }

        private static bool Contains(IReadOnlyCollection<string> ids, string id)
        {
            if (ids == null)
                return false;
            foreach (var entry in ids)
            {
                if (string.Equals(entry, id, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>OrderBy-alike for a plain List without LINQ; ties keep hand order.</summary>
        private static void StableSort(List<HandEntry> hand, Func<HandEntry, int> key)
        {
            // Each entry is paired with its original position and ties are broken on it. List.Sort
            // alone does not keep tie order.
            var keyed = new List<KeyValuePair<int, HandEntry>>(hand.Count);
            for (var i = 0; i < hand.Count; i++)
                keyed.Add(new KeyValuePair<int, HandEntry>(i, hand[i]));
            keyed.Sort((a, b) =>
            {
                var compared = key(a.Value).CompareTo(key(b.Value));
                return compared != 0 ? compared : a.Key.CompareTo(b.Key);
            });
            hand.Clear();
            foreach (var entry in keyed)
                hand.Add(entry.Value);
        }

        private sealed class HandEntry
        {
            public HandEntry(VoteCardDefinition def, string actorId, bool matchupFixed)
            {
                Def = def;
                ActorId = actorId;
                MatchupFixed = matchupFixed;
            }

            public VoteCardDefinition Def { get; }
            public string ActorId { get; }
            public bool MatchupFixed { get; }
        }

        /// <summary>
        /// Snapshot-derived indexes for one deal.
        /// </summary>
        private sealed class Table
        {
            private readonly List<CombatantSnapshot> alivePlayers = new List<CombatantSnapshot>();
            private readonly List<CombatantSnapshot> deadPlayers = new List<CombatantSnapshot>();
            private readonly List<CombatantSnapshot> aliveEnemies = new List<CombatantSnapshot>();
            private readonly List<CombatantSnapshot> deadEnemies = new List<CombatantSnapshot>();
            private readonly List<CombatantSnapshot> aliveCompanions = new List<CombatantSnapshot>();
            private readonly Dictionary<string, int> enemyRosterIndex = new Dictionary<string, int>(StringComparer.Ordinal);

            public Table(DealRequest request)
            {
                Request = request;
                All = request.Combatants;
                AliveVoterClasses = new HashSet<string>(StringComparer.Ordinal);
                var index = 0;
                foreach (var c in All)
                {
                    if (c == null)
                        continue;
                    if (c.Side == CombatSide.Enemy)
                    {
                        // The index counts dead enemies too, so each roster position stays fixed
                        // as enemies die.
                        enemyRosterIndex[c.Id] = index++;
                        (c.IsAlive ? aliveEnemies : deadEnemies).Add(c);
                    }
                    else
                    {
                        (c.IsAlive ? alivePlayers : deadPlayers).Add(c);
                        if (c.IsCompanion && c.IsAlive)
                            aliveCompanions.Add(c);
                    }
                }
                foreach (var seat in request.Roster.Seats)
                {
                    if (seat.Role == VoterRole.Alive && !string.IsNullOrEmpty(seat.CharacterId))
                        AliveVoterClasses.Add(seat.CharacterId);
                }
            }

            public DealRequest Request { get; }
            public IReadOnlyList<CombatantSnapshot> All { get; }

            /// <summary>Living companions in roster order.</summary>
            public IReadOnlyList<CombatantSnapshot> AliveCompanions => aliveCompanions;

            /// <summary>Classes of living voters.</summary>
            public HashSet<string> AliveVoterClasses { get; }

            /// <summary>Living enemies in roster order (the cursor walk's source).</summary>
            public IReadOnlyList<CombatantSnapshot> AliveEnemies => aliveEnemies;

            /// <summary>The roster's activation base.</summary>
            public int ActivationBase => Request.Roster.ActivationBase;

            /// <summary>The roster's block base, used for enemy cards.</summary>
            public int BlockBase => Request.Roster.BlockBase;

            public IReadOnlyList<CombatantSnapshot> AliveOn(CombatSide side)
            {
                return side == CombatSide.Player ? alivePlayers : aliveEnemies;
            }

            public IReadOnlyList<CombatantSnapshot> DeadOn(CombatSide side)
            {
                return side == CombatSide.Player ? deadPlayers : deadEnemies;
            }

            public int EnemyRosterIndex(string id)
            {
                // Unknown or null ids sort after every real enemy.
                return id != null && enemyRosterIndex.TryGetValue(id, out var index) ? index : int.MaxValue;
            }

            public string FamilyOf(string catalogId)
            {
                return catalogId != null && Request.FamilyByCatalogId.TryGetValue(catalogId, out var family) ? family : null;
            }

            /// <summary>Side HP as a floored percentage; an empty side reads as healthy.</summary>
            public int SideHpPercent(CombatSide side)
            {
                long current = 0;
                long maximum = 0;
                foreach (var c in All)
                {
                    if (c == null || c.Side != side)
                        continue;
                    maximum += Math.Max(0, c.MaxHp);
                    if (c.IsAlive)
                        current += Math.Max(0, c.Hp);
                }
                // A side with no max HP reads as 100%, so a SideHpBelowPercent gate of 100 or less
                // never passes for it.
                if (maximum <= 0)
                    return 100;
                // The percentage is floored with long arithmetic, so 37 current of 120 maximum
                // gives 30. Dead combatants add to the maximum but not to current.
                return (int)(current * 100 / maximum);
            }
        }
    }
}
