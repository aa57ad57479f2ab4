/*
 * Turns a voted card's effect specs into state changes. Apply builds a Context with the actor, the
 * actor's team, the voters and the targets, then walks the card's effects in order. Each effect's
 * amount comes from its dice pool, the picked magnitude or its authored amount, and Resolve turns
 * the spec's recipients into combatant ids through the lookup and roster delegates. Combat effects
 * go to EffectApplier through a CombatEffectSink. Gold and items move through the economy and the
 * room's loot pile: enemies use purses, and players without a companion id use economy gold.
 * Transfers that are reported raise Payout, and every die rolled is returned in roll order.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The outcome a voted card resolved to: which card, who acted, who voted
    /// it, and the payouts it produced.
    /// </summary>
    internal sealed class CardContext
    {
        public CardContext(string cardId, string actorId, IReadOnlyList<string> voterIds)
        {
            CardId = cardId;
            ActorId = actorId;
            // Null voters become an empty list, so VoterIds is never null.
            VoterIds = voterIds ?? Array.Empty<string>();
        }

        public string CardId { get; }
        public string ActorId { get; }
        public IReadOnlyList<string> VoterIds { get; }
        public List<CardPayout> Payouts { get; } = new List<CardPayout>();
    }

    /// <summary>
    /// Writes a resolved card's effects as real state, through the same paths
    /// a scripted event uses (EffectApplier, the combatant mutator and the
    /// combat economy).
    /// </summary>
    public sealed class CardEffectDispatcher
    {
        private readonly ICombatantMutator mutator;
        private readonly Func<string, CombatantModel> lookup;
        private readonly Func<IReadOnlyList<CombatantModel>> roster;
        private readonly ICombatEconomy economy;
        private readonly Action<CombatEvent> onEvent;
        private readonly Action<EndCombatResult> requestEnd;
        private readonly Action<string, string> rename;
        private readonly IRandomSource rng;
        private readonly IDiceRoller dice;

        /// <summary>
        /// A gold or item gain a card produced, raised only when something
        /// actually changed hands.
        /// </summary>
        public event Action<CardPayout> Payout;

        public CardEffectDispatcher(
            ICombatantMutator mutator,
            Func<string, CombatantModel> lookup,
            Func<IReadOnlyList<CombatantModel>> roster,
            ICombatEconomy economy,
            Action<CombatEvent> onEvent = null,
            Action<EndCombatResult> requestEnd = null,
            IRandomSource rng = null,
            IDiceRoller dice = null,
            Action<string, string> rename = null)
        {
            // The four required dependencies throw when null. The other dependencies are optional,
            // and callers check them before use, either with ?. or with an explicit null test.
            this.mutator = mutator ?? throw new ArgumentNullException(nameof(mutator));
            this.lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.roster = roster ?? throw new ArgumentNullException(nameof(roster));
            this.economy = economy ?? throw new ArgumentNullException(nameof(economy));
            this.onEvent = onEvent;
            this.requestEnd = requestEnd;
            this.rename = rename;
            this.rng = rng;
            // Without a roller, dice draw from the given random source, or a fresh seeded one.
            this.dice = dice ?? new SeededDiceRoller(rng ?? new SeededRandomSource(Environment.TickCount));
        }

        /// <summary>
        /// Apply every effect of a resolved card. <paramref name="magnitude"/>
        /// is the picked number, used by effects that ask for it; effects with
        /// a dice pool roll it instead, others keep their authored amount.
        /// <paramref name="pile"/> is where the room's loot collects. Returns
        /// every die rolled, in order.
        /// </summary>
        public IReadOnlyList<DiceRoll> Apply(
            DealtCard card,
            string actorId,
            IReadOnlyList<string> voters,
            IReadOnlyList<string> targets,
            int? magnitude,
            LootPile pile)
        {
            var rolls = new List<DiceRoll>();
            // With no card, definition, effect list or pile, nothing is applied and an empty roll
            // list comes back.
            if (card?.Def?.Effects == null || pile == null)
            {
                return rolls;
            }
            // Context is built once per card. When the actor is unknown, its team comes from the
            // card's side.
            Context ctx = new Context(
                actorId,
                ActorTeam(actorId, card.Side),
                voters ?? Array.Empty<string>(),
                targets ?? Array.Empty<string>());
            CombatEffectSink sink = new CombatEffectSink(mutator, lookup, onEvent, null, actorId);

            foreach (CardEffectSpec spec in card.Def.Effects)
            {
                if (spec == null)
                {
                    continue;
                }
                // A dice pool wins. Without one, the magnitude is used only when the spec asks for
                // it and a value was given; otherwise the authored Amount is used. For example, no
                // dice, UseMagnitude set and magnitude null gives spec.Amount.
                int amount = spec.Dice.Count > 0
                    ? RollPool(spec.Dice, rolls)
                    : spec.UseMagnitude && magnitude.HasValue ? magnitude.Value : spec.Amount;
                switch (spec.Effect)
                {
                    case EventEffectKind.Damage:
                    case EventEffectKind.Heal:
                    case EventEffectKind.ApplyStatus:
                    case EventEffectKind.StatBuff:
                    case EventEffectKind.GrantSkillProficiency:
                    case EventEffectKind.Kill:
                        EffectApplier.ApplyToTargets(ToEventEffect(spec, amount), Resolve(spec.To, ctx), sink, actorId);
                        break;

                    case EventEffectKind.GiveGold:
                        // Gold sent to the loot pile raises no payout. Otherwise each resolved
                        // gold holder is granted the amount and gets its own GoldGain.
                        if (spec.To == EffectRecipient.LootPile)
                        {
                            pile.AddGold(amount);
                        }
                        else
                        {
                            GrantGoldEach(Resolve(spec.To, ctx), amount,
                                (id, granted) => CardPayout.GoldGain(id, granted));
                        }
                        break;

                    case EventEffectKind.GiveItem:
                        // Only players receive items. The count is clamped to at least one, so an
                        // amount of 0 still gives one item.
                        economy.GiveItem(Players(Resolve(spec.To, ctx)), spec.ItemId, Math.Max(1, amount));
                        break;

                    case EventEffectKind.StealGold:
                        // Gold taken from the actor's own side is not reported as stolen.
                        int stolen = 0;
                        int taken = TakeGoldFromEach(Resolve(spec.From, ctx), amount,
                            (id, n) =>
                            {
                                if (lookup(id)?.team == ctx.ActorTeam)
                                {
                                    return null;
                                }
                                stolen += n;
                                return CardPayout.Loot(actorId);
                            });
                        Deposit(spec.To, ctx, pile, taken, stolen);
                        break;

                    case EventEffectKind.SpendGold:
                        // Spent gold goes into the loot pile.
                        pile.AddGold(TakeGoldFromEach(Resolve(spec.From, ctx), amount, null));
                        break;

                    case EventEffectKind.TakeFromLootPile:
                        TakeFromPile(Resolve(spec.To, ctx), amount, pile);
                        break;

                    case EventEffectKind.LootBody:
                        // Both the looted bodies and the receivers are filtered down to players.
                        LootBodies(Players(Resolve(spec.From, ctx)), Players(Resolve(spec.To, ctx)));
                        break;

                    case EventEffectKind.EndCombat:
                        // An unset Result passes the default EndCombatResult. Nothing happens when
                        // no end callback was given.
                        requestEnd?.Invoke(spec.Result.GetValueOrDefault());
                        break;

                    case EventEffectKind.Rename:
                        // An unset name key changes nothing.
                        if (!string.IsNullOrEmpty(spec.NameKey))
                        {
                            foreach (string id in Players(Resolve(spec.To, ctx)))
                            {
                                rename?.Invoke(id, spec.NameKey);
                            }
                        }
                        break;
                }
            }
            return rolls;
        }

        // Rolls every die of the pool, records each roll and returns the sum.
        private int RollPool(IReadOnlyList<DiceSpec> pool, List<DiceRoll> rolls)
        {
            // Each die in the pool is rolled Count times. For example, two d6 and one d4 give
            // three Roll calls, three recorded rolls and their sum.
            int total = 0;
            foreach (DiceSpec d in pool)
            {
                for (int i = 0; i < d.Count; i++)
                {
                    int value = dice.Roll(d.Type);
                    rolls.Add(new DiceRoll(d.Type, value));
                    total += value;
                }
            }
            return total;
        }

        internal IReadOnlyList<string> Resolve(EffectRecipient who, Context ctx)
        {
            // Target, Voters and Actor go through Known, which drops unknown ids. Group recipients
            // are filtered from the current roster by team and alive state. Any other recipient,
            // LootPile included, resolves to no one.
            switch (who)
            {
                case EffectRecipient.Target: return Known(ctx.Targets);
                case EffectRecipient.Voters: return Known(ctx.Voters);
                // An empty or unknown actor yields an empty list.
                case EffectRecipient.Actor: return Known(new[] { ctx.ActorId });
                case EffectRecipient.Allies:
                    return Where(m => m.team == ctx.ActorTeam && m.IsAlive);
                case EffectRecipient.Opponents:
                    return Where(m => m.team != ctx.ActorTeam && m.IsAlive);
                case EffectRecipient.DeadAllies:
                    return Where(m => m.team == ctx.ActorTeam && !m.IsAlive);
                case EffectRecipient.Everyone:
                    return Where(m => m.IsAlive);
                case EffectRecipient.PoorestAlly:
                    // Gold-holding allies only.
                    return PoorestOf(Where(m => m.team == ctx.ActorTeam && m.IsAlive && CanHoldGold(m.Id)));
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Keeps the non-empty ids the lookup still knows, each only once, so
        /// no recipient is hit twice by the same effect.
        /// </summary>
        private IReadOnlyList<string> Known(IReadOnlyList<string> ids)
        {
            List<string> known = new List<string>();
            foreach (string id in ids)
            {
                // The Contains check keeps the first occurrence, so ["a","a","b"] yields
                // ["a","b"].
                if (!string.IsNullOrEmpty(id) && lookup(id) != null && !known.Contains(id))
                {
                    known.Add(id);
                }
            }
            return known;
        }

        private IReadOnlyList<string> Where(Func<CombatantModel, bool> predicate)
        {
            List<string> ids = new List<string>();
            // The roster delegate is called each time, so filters see current state. Null entries
            // are skipped.
            foreach (CombatantModel model in roster())
            {
                if (model != null && predicate(model))
                {
                    ids.Add(model.Id);
                }
            }
            return ids;
        }

        private IReadOnlyList<string> PoorestOf(IReadOnlyList<string> ids)
        {
            string pick = null;
            int held = int.MaxValue;
            foreach (string id in ids)
            {
                int amount = GoldOf(id);
                // The strict comparison keeps the earliest lowest holder on ties. Gold of 30, 10,
                // 10 picks the second id. An empty input yields no one.
                if (amount < held)
                {
                    held = amount;
                    pick = id;
                }
            }
            return pick != null ? new[] { pick } : Array.Empty<string>();
        }

        private IReadOnlyList<string> Players(IReadOnlyList<string> ids)
        {
            List<string> players = new List<string>();
            foreach (string id in ids)
            {
                if (IsPlayer(id))
                {
                    players.Add(id);
                }
            }
            return players;
        }

        private Team ActorTeam(string actorId, CombatSide cardSide)
        {
            CombatantModel model = string.IsNullOrEmpty(actorId) ? null : lookup(actorId);
            if (model != null)
            {
                return model.team;
            }
            // When the actor is unknown, an Enemy card side maps to Enemies and any other side
            // maps to Players.
            return cardSide == CombatSide.Enemy ? Team.Enemies : Team.Players;
        }

        private bool IsEnemy(string id) => lookup(id)?.team == Team.Enemies;

        /// <summary>Enemies and players carry a purse; companions carry none.</summary>
        private bool CanHoldGold(string id) => IsEnemy(id) || IsPlayer(id);

        private IReadOnlyList<string> GoldHolders(IReadOnlyList<string> ids)
        {
            List<string> holders = new List<string>();
            foreach (string id in ids)
            {
                if (CanHoldGold(id))
                {
                    holders.Add(id);
                }
            }
            return holders;
        }

        private bool IsPlayer(string id)
        {
            CombatantModel model = lookup(id);
            // Companions share the Players team but have a CompanionId, so they are excluded here
            // and carry no purse.
            return model != null && model.team == Team.Players && string.IsNullOrEmpty(model.CompanionId);
        }

        private int GoldOf(string id) => IsEnemy(id) ? economy.GetEnemyPurse(id) : economy.GetGold(id);

        /// <summary>Everything off an enemy purse when <paramref name="amountOrAll"/> is zero or less; players go through the economy.</summary>
        private int TakeGold(string id, int amountOrAll)
        {
            if (IsEnemy(id))
            {
                int purse = economy.GetEnemyPurse(id);
                // With a purse of 12, an amount of 5 takes 5, an amount of 20 takes 12, and 0 or
                // less takes all 12. A take of zero skips the purse write.
                int take = amountOrAll <= 0 ? purse : Math.Min(amountOrAll, purse);
                if (take > 0)
                {
                    economy.AddEnemyPurse(id, -take);
                }
                return Math.Max(0, take);
            }
            // For players the returned figure is whatever RemoveGold reports. Companions and
            // unknown ids give 0.
            return IsPlayer(id) ? economy.RemoveGold(id, amountOrAll) : 0;
        }

        private int TakeGoldFromEach(IReadOnlyList<string> ids, int amountOrAll, Func<string, int, CardPayout?> feed)
        {
            int total = 0;
            foreach (string id in ids)
            {
                int taken = TakeGold(id, amountOrAll);
                // The feed runs only for positive takes, and a null result from it raises nothing.
                if (taken > 0)
                {
                    Raise(feed?.Invoke(id, taken));
                }
                total += taken;
            }
            return total;
        }

        private int GrantGold(string id, int amount)
        {
            // A non-positive amount grants nothing and returns 0. Companions and unknown ids also
            // get 0.
            if (amount <= 0)
            {
                return 0;
            }
            if (IsEnemy(id))
            {
                economy.AddEnemyPurse(id, amount);
                return amount;
            }
            if (IsPlayer(id))
            {
                economy.GiveGold(new[] { id }, amount);
                return amount;
            }
            return 0;
        }

        private void GrantGoldEach(IReadOnlyList<string> ids, int amount, Func<string, int, CardPayout?> feed)
        {
            foreach (string id in ids)
            {
                int granted = GrantGold(id, amount);
                if (granted > 0)
                {
                    // The feed is invoked without a null check, so callers must pass one.
                    Raise(feed(id, granted));
                }
            }
        }

        private void Raise(CardPayout? payout)
        {
            if (payout != null)
            {
                Payout?.Invoke(payout.Value);
            }
        }

        private void Deposit(EffectRecipient to, Context ctx, LootPile pile, int total, int reportedAsSteal)
        {
            if (total <= 0)
            {
                return;
            }
            // When the target is the loot pile, or no resolved recipient holds gold, the whole sum
            // goes to the pile.
            IReadOnlyList<string> givers = to == EffectRecipient.LootPile ? Array.Empty<string>() : GoldHolders(Resolve(to, ctx));
            if (givers.Count == 0)
            {
                pile.AddGold(total);
                return;
            }
            // When the actor alone receives all it just stole, the steal already reported the gold.
            bool coveredBySteals = givers.Count == 1 && givers[0] == ctx.ActorId && reportedAsSteal >= total;
            SplitGold(givers, total, (id, granted) => coveredBySteals ? (CardPayout?)null : CardPayout.GoldGain(id, granted));
        }

        private void SplitGold(IReadOnlyList<string> recipients, int total, Func<string, int, CardPayout?> feed)
        {
            int count = recipients.Count;
            // count is a divisor, so callers pass a non-empty list. For 10 gold across 3
            // recipients: each gets 3, the remainder is 1, and one index gets 4. That index is
            // random with rng and index 0 without it. A remainder of 0 sets owed to -1, so no one
            // gets extra.
            int each = total / count;
            int remainder = total - each * count;
            int owed = remainder > 0 ? (rng != null ? rng.Next(count) : 0) : -1;
            for (int i = 0; i < count; i++)
            {
                int amount = each + (i == owed ? remainder : 0);
                int granted = GrantGold(recipients[i], amount);
                if (granted > 0)
                {
                    Raise(feed(recipients[i], granted));
                }
            }
        }

        private void TakeFromPile(IReadOnlyList<string> recipients, int amountPerRecipient, LootPile pile)
        {
            // Only combatants that carry a purse can take from the pile.
            recipients = GoldHolders(recipients);
            if (recipients.Count == 0)
            {
                return;
            }
            // With a positive amount, recipients are served in order, each granted what
            // pile.TakeGold returns for that amount. No items are dealt in this mode.
            if (amountPerRecipient > 0)
            {
                foreach (string id in recipients)
                {
                    int taken = GrantGold(id, pile.TakeGold(amountPerRecipient));
                    if (taken > 0)
                    {
                        Raise(CardPayout.PileGold(id, taken));
                    }
                }
                return;
            }
            // Otherwise the pile's gold is taken as one sum and split among the holders, and then
            // items are dealt.
            int coins = pile.TakeGold(-1);
            if (coins > 0)
            {
                SplitGold(recipients, coins, (id, granted) => CardPayout.PileGold(id, granted));
            }
            // Holders that are enemies or companions can share the coins but receive no items.
            IReadOnlyList<string> players = Players(recipients);
            if (players.Count == 0)
            {
                return;
            }
            // Items deal round-robin across the players, starting at a random hand.
            List<string> packable = new List<string>(pile.Items.Keys);
            // Ordinal sorting makes the dealing order independent of the dictionary's order.
            packable.Sort(StringComparer.Ordinal);
            int hand = rng != null ? rng.Next(players.Count) : 0;
            // Each player and item pair is announced once.
            List<(string Id, string Item)> handed = new List<(string, string)>();
            HashSet<(string, string)> announced = new HashSet<(string, string)>();
            foreach (string itemId in packable)
            {
                // The count is read before taking. A failed TakeItem stops dealing that item.
                int count = pile.Items[itemId];
                for (int i = 0; i < count; i++)
                {
                    if (!pile.TakeItem(itemId, 1))
                    {
                        break;
                    }
                    // With two players, a start hand of 1, two of item A and one of item B: A goes
                    // to player 2, A to player 1, then B to player 2.
                    string holder = players[hand % players.Count];
                    economy.GiveItem(new[] { holder }, itemId, 1);
                    if (announced.Add((holder, itemId)))
                    {
                        handed.Add((holder, itemId));
                    }
                    hand++;
                }
            }
            // Payouts are raised after all items are dealt: one per distinct player and item pair,
            // so three of the same item to one player raises one payout.
            foreach ((string holder, string itemId) in handed)
            {
                Raise(CardPayout.PileItem(holder));
            }
        }

        private void LootBodies(IReadOnlyList<string> bodies, IReadOnlyList<string> recipients)
        {
            if (bodies.Count == 0 || recipients.Count == 0)
            {
                return;
            }
            // Round-robin the taken items across the winners.
            int hand = 0;
            foreach (string body in bodies)
            {
                foreach (var item in economy.TakeLootableItems(body))
                {
                    string holder = recipients[hand % recipients.Count];
                    // GiveItem is called even for an empty stack, and the hand still advances.
                    economy.GiveItem(new[] { holder }, item.id, item.count);
                    // An empty stack took nothing, so nothing is announced.
                    if (item.count > 0)
                    {
                        Raise(CardPayout.Loot(holder));
                    }
                    hand++;
                }
            }
        }

        private static EventEffect ToEventEffect(CardEffectSpec spec, int amount)
        {
            // Unset status type and stat fall back to their defaults, and once is always false.
            return new EventEffect
            {
                effect = spec.Effect,
                amount = amount,
                statusType = spec.StatusType.GetValueOrDefault(),
                statusDuration = spec.StatusDuration,
                stat = spec.Stat.GetValueOrDefault(),
                itemId = spec.ItemId,
                once = false,
            };
        }

        internal sealed class Context
        {
            public Context(string actorId, Team actorTeam, IReadOnlyList<string> voters, IReadOnlyList<string> targets)
            {
                ActorId = actorId;
                ActorTeam = actorTeam;
                Voters = voters;
                Targets = targets;
            }

            public string ActorId { get; }
            public Team ActorTeam { get; }
            public IReadOnlyList<string> Voters { get; }
            public IReadOnlyList<string> Targets { get; }
        }
    }
}
