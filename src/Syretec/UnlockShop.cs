/*
 * Runs the room's unlock shop and rolls its stock. Open bumps the session counter, draws a stock
 * through UnlockShopStockPicker from a seed built off the room code and a fresh id, and publishes
 * it under the node key. TryPurchase checks for a refusal, charges gold, marks the pair bought and
 * starts GrantAsync without awaiting it. GrantAsync then publishes granted, or refunds and
 * publishes refunded, but only while the session it captured is still current. Close bumps the
 * session too, so grants settling after it change nothing.
 */
namespace Syretec
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using UnityEngine;

    /// <summary>
    /// The room's unlock shop: rolls a stock when opened, publishes it, takes gold for a
    /// purchase and has the cloud function grant it, refunding the gold when the grant fails
    /// while the same shop is still open.
    /// </summary>
    public sealed class UnlockShop
    {
        public const string NodeKey = "unlockShop";
        public const string ResultGranted = "granted";
        public const string ResultRefunded = "refunded";

        private readonly Func<UnlockGrantsClient> grants;
        private readonly Action<Dictionary<string, object>> publish;
        private readonly Func<string> roomCode;
        private readonly Func<IReadOnlyDictionary<string, Player>> players;
        private readonly Func<IEnumerable<Item>> catalog;
        private readonly Func<string, Item> itemLookup;
        private readonly Func<string> newId;

        // Bumped on every open and close, so a grant that settles late knows its shop is gone.
        private int session;
        /// <summary>
        /// Ids of the items on the shelf for the current session; Refusal only accepts ids found
        /// here.
        /// </summary>
        private readonly List<string> stock = new List<string>();
        /// <summary>
        /// Player and item pairs charged this session, whose grant is pending or landed; this
        /// blocks buying the same item twice until a failed grant takes the pair out.
        /// </summary>
        private readonly HashSet<(string playerId, string itemId)> bought = new HashSet<(string playerId, string itemId)>();
        /// <summary>
        /// Pairs refunded this session, so that buying one again first clears its published
        /// refunded result.
        /// </summary>
        private readonly HashSet<(string playerId, string itemId)> refunded = new HashSet<(string playerId, string itemId)>();

        /// <summary>
        /// The first four delegates are required; catalog, lookup and id generator default to
        /// ItemCatalog and UnlockGrantsClient.NewId.
        /// </summary>
        public UnlockShop(
            Func<UnlockGrantsClient> grants,
            Action<Dictionary<string, object>> publish,
            Func<string> roomCode,
            Func<IReadOnlyDictionary<string, Player>> players,
            Func<IEnumerable<Item>> catalog = null,
            Func<string, Item> itemLookup = null,
            Func<string> newId = null)
        {
            this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
            this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
            this.roomCode = roomCode ?? throw new ArgumentNullException(nameof(roomCode));
            this.players = players ?? throw new ArgumentNullException(nameof(players));
            this.catalog = catalog ?? (() => ItemCatalog.All.Values);
            this.itemLookup = itemLookup ?? ItemCatalog.Get;
            this.newId = newId ?? UnlockGrantsClient.NewId;
        }

        public IReadOnlyList<string> Stock => stock;

        public void Open()
        {
            // Bumping before clearing means grants still pending from the previous stock see a
            // stale session and neither refund nor publish into this one.
            session++;
            bought.Clear();
            refunded.Clear();
            stock.Clear();
            // The seed takes a new id on each open, so the room code alone does not fix the stock.
            stock.AddRange(UnlockShopStockPicker.Pick(catalog(), UnlockableItems.SeedFor(roomCode(), newId()), PlayedClasses()));

            publish(new Dictionary<string, object>
            {
                { NodeKey, new Dictionary<string, object> { { "items", stock.Cast<object>().ToList() } } },
            });
            Debug.Log("[UnlockShop] Open: " + string.Join(", ", stock));
        }

        public void Close()
        {
            // With an empty stock this returns without bumping the session or publishing, which
            // includes the case where Open drew nothing.
            if (stock.Count == 0) return;

            session++;
            stock.Clear();
            bought.Clear();
            refunded.Clear();
            publish(new Dictionary<string, object> { { NodeKey, null } });
        }

        /// <summary>Charges the player and starts the grant; false when the purchase is refused.
        /// <paramref name="refund"/> gives the gold back if the grant fails while this shop
        /// is still open.</summary>
        internal bool TryPurchase(SubmissionResolver.IntentContext ctx, string playerId, string itemId, Action<string, long> refund)
        {
            // Checked before any refusal test, so a null refund throws even for a purchase that
            // would be refused.
            if (refund == null) throw new ArgumentNullException(nameof(refund));

            var refusal = Refusal(ctx, playerId, itemId, out var item, out var client);
            if (refusal != null)
            {
                Debug.Log($"[UnlockShop] {playerId} cannot buy '{itemId}': {refusal}");
                return false;
            }

            // Refusal has already confirmed gold is at least the cost, so the balance stays
            // non-negative; for example 100 gold and a 40 cost leaves 60.
            var gold = ctx.GetGold(playerId);
            ctx.SetGold(playerId, gold - item.cost);
            bought.Add((playerId, itemId));
            // A rebuy after a refund clears the earlier refunded result by publishing null at its
            // path.
            if (refunded.Remove((playerId, itemId)))
            {
                PublishResult(playerId, itemId, null);
            }

            // Passes the session as it is now, so GrantAsync can tell later whether this shop is
            // still open; the method returns true before the grant settles.
            _ = GrantAsync(client, playerId, item, refund, session);
            return true;
        }

        /// <summary>
        /// For example player p1 and item a1 give the key unlockShop/results/p1/a1; a null result
        /// clears that entry.
        /// </summary>
        public static Dictionary<string, object> BuildResultPatch(string playerId, string itemId, string result)
        {
            return new Dictionary<string, object>
            {
                { $"{NodeKey}/results/{playerId}/{itemId}", result },
            };
        }

        private void PublishResult(string playerId, string itemId, string result)
        {
            publish(BuildResultPatch(playerId, itemId, result));
        }

        /// <summary>
        /// Distinct characters of the party, skipping null players and the default character; with
        /// no party the picker gets an empty list.
        /// </summary>
        private List<CharacterId> PlayedClasses()
        {
            var party = PlayerRosterManager.PartyOf(players());
            if (party == null) return new List<CharacterId>();

            return party.Values
                .Where(player => player != null && player.Character != default(CharacterId))
                .Select(player => player.Character)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Tests run from cheapest to costliest, and the client is fetched only once every other
        /// test has passed; a null return means the purchase may go ahead, and item and client are
        /// then both set.
        /// </summary>
        private string Refusal(SubmissionResolver.IntentContext ctx, string playerId, string itemId, out Item item, out UnlockGrantsClient client)
        {
            item = null;
            client = null;

            if (string.IsNullOrEmpty(playerId) || !stock.Contains(itemId)) return "not on the shelf";
            if (bought.Contains((playerId, itemId))) return "already bought here";

            item = itemLookup(itemId);
            if (item == null) return "not in the catalog";
            if (ctx.GetGold(playerId) < item.cost) return "not enough gold";

            client = grants();
            return client != null ? null : "no Cloud Functions client";
        }

        private async Task GrantAsync(UnlockGrantsClient client, string playerId, Item item, Action<string, long> refund, int purchasedIn)
        {
            // Yielding lets TryPurchase return before the cloud call starts.
            await Task.Yield();

            // Each attempt takes a fresh grant id, so a rebuy after a refund is a new grant rather
            // than the duplicate path.
            var grantId = newId();
            bool granted;
            try
            {
                var result = await client.GrantRoomUnlocksAsync(roomCode(), grantId, NodeKey, new[] { new UnlockGrant(playerId, item.id) });
                // A status of granted or duplicate is not enough if this pair appears in Skipped;
                // for example a duplicate that skipped the pair counts as not granted.
                granted = result != null && result.Succeeded
                    && (result.Skipped == null
                        || !result.Skipped.Any(skip => skip.PlayerId == playerId && skip.ItemId == item.id));
                Debug.Log($"[UnlockShop] Grant {grantId} of '{item.id}' to {playerId}: {result?.Status}{(granted ? "" : ", not granted")}");
            }
            catch (Exception e)
            {
                granted = false;
                Debug.LogWarning($"[UnlockShop] Grant {grantId} of '{item.id}' to {playerId} failed: {e.Message}");
            }

            // A different session means the shop closed or reopened; the purchase is left charged
            // and no result is published.
            if (purchasedIn != session)
            {
                if (!granted)
                {
                    Debug.LogWarning($"[UnlockShop] The shop closed before '{item.id}' failed for {playerId}; the run's gold is gone, nothing to refund.");
                }
                return;
            }

            if (granted)
            {
                PublishResult(playerId, item.id, ResultGranted);
                return;
            }

            // Taking the pair out of bought lets the player buy it again, and adding it to
            // refunded lets that rebuy clear this result.
            bought.Remove((playerId, item.id));
            refunded.Add((playerId, item.id));
            refund(playerId, (long)item.cost);
            PublishResult(playerId, item.id, ResultRefunded);
        }
    }

    /// <summary>
    /// The unlock shop's stock, seeded off <c>seed</c>: a quota per kind of unlockable
    /// (<see cref="KindQuotas"/>) filling <see cref="StockSize"/> slots, with only items
    /// stockable for the classes played (IsStockable). Jackpots stay out of the quotas and
    /// turn up on top of them on a one-in-<see cref="JackpotOneIn"/> roll.
    /// </summary>
    public static class UnlockShopStockPicker
    {
        /// <summary>The slots the quotas fill; a jackpot comes on top.</summary>
        public const int StockSize = 6;

        /// <summary>The odds of a jackpot joining the stock.</summary>
        public const int JackpotOneIn = 4;

        /// <summary>How many slots each kind gets. A kind that runs short hands its slots on,
        /// last kind first.</summary>
        public static readonly IReadOnlyList<(UnlockableKind kind, int quota)> KindQuotas = new[]
        {
            (UnlockableKind.Dice, 1),
            (UnlockableKind.Account, 1),
            (UnlockableKind.Skin, 4),
        };

        /// <summary>
        /// Worked example with quotas 1, 1, 4: two dice, three account items and two skins take 1,
        /// 1, 2, which leaves 2 slots; skins have none spare, so accounts take both, giving 1, 3,
        /// 2.
        /// </summary>
        public static List<string> Pick(IEnumerable<Item> catalog, int seed, IReadOnlyCollection<CharacterId> playedClasses = null)
        {
            var random = new VoteCombat.Core.SeededRandomSource(seed);
            // A canonical ordinal id order makes the draw a function of the catalog's
            // contents alone – the same as QuestRewardPicker.
            var candidates = (catalog ?? Enumerable.Empty<Item>())
                .Where(item => UnlockableItems.IsStockable(item, playedClasses))
                .OrderBy(item => item.id, System.StringComparer.Ordinal)
                .ToList();

            // Jackpots are split off before grouping, so they never count toward a kind's quota.
            var jackpots = candidates.Where(UnlockableItems.IsJackpot).ToList();
            var byKind = candidates
                .Where(item => !UnlockableItems.IsJackpot(item))
                .ToLookup(UnlockableItems.KindOf);

            var shuffled = new List<List<Item>>();
            foreach (var (kind, _) in KindQuotas)
            {
                var items = byKind[kind].ToList();
                // Every kind shuffles from one random stream in KindQuotas order, followed by the
                // jackpot roll, so reordering any of these changes the whole draw for a given
                // seed.
                VoteCombat.Core.RandomSourceExtensions.Shuffle(random, items);
                shuffled.Add(items);
            }

            var taken = KindQuotas
                .Select((quota, i) => Math.Min(quota.quota, shuffled[i].Count))
                .ToArray();

            var remaining = StockSize - taken.Sum();
            for (var i = KindQuotas.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var extra = Math.Min(remaining, shuffled[i].Count - taken[i]);
                taken[i] += extra;
                remaining -= extra;
            }

            // Ids come out grouped by kind in KindQuotas order, and a short catalog can give fewer
            // than StockSize.
            var drawn = shuffled
                .SelectMany((items, i) => items.Take(taken[i]).Select(item => item.id))
                .ToList();

            // A jackpot is appended after the quota slots only when a stockable jackpot exists, so
            // the stock can reach StockSize plus one.
            if (jackpots.Count > 0 && random.Next(JackpotOneIn) == 0)
            {
                drawn.Add(jackpots[random.Next(jackpots.Count)].id);
            }
            return drawn;
        }
    }
}
