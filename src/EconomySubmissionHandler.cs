using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>Shop and item dependencies for economy intents, assigned by the host.</summary>
public sealed class EconomyDeps
{
    /// <summary>Validates that an intent kind on an item is allowed for one player.</summary>
    public Func<string, string, string, bool> IntentGate { get; set; }
    /// <summary>Grants an unlock purchase to playerId if eligible. Receives the
    /// IntentContext and a gold refund callback.</summary>
    internal Func<SubmissionResolver.IntentContext, string, string, Action<string, long>, bool> UnlockPurchase { get; set; }

    // Online-mode item usage.
    /// <summary>Caster-scoped preflight for online item use.</summary>
    public Func<string, string, string, bool> ItemUseCanApply { get; set; }  // (playerId, itemId, target)
    /// <summary>Applies a caster-owned item effect.</summary>
    public Func<string, string, string, ThrowParams?, bool> ItemUseEffectApplier { get; set; }  // (playerId, itemId, target, throwParams)
    /// <summary>Mirrors a consumed item id to its card's sprite.</summary>
    public Action<string, string> SyncSpentItem { get; set; }  // (playerId, itemId)
    /// <summary>Resolves an item id to its definition.</summary>
    public Func<string, Item> ItemLookup { get; set; }  // (itemId) -> Item or null
    /// <summary>Private player-owned quantity.</summary>
    public Func<string, string, int> PlayerInventoryCounts { get; set; }  // (playerId, itemId) -> count
    /// <summary>Party-owned quantity.</summary>
    public Func<string, int> PartyInventoryCounts { get; set; }  // (itemId) -> count
    /// <summary>Mirrors a purchased item id to its card's sprite (party item -> party slot).</summary>
    public Action<string, string, bool> SyncPurchasedItem { get; set; }  // (playerId, itemId, isParty)
    /// <summary>Decrements a shop's stock without changing ownership.</summary>
    public Func<string, string, bool> MerchantTakeStock { get; set; }  // (merchantId, itemId) -> took one
    /// <summary>Adds one seller-item instance to a shop's sellable stock.</summary>
    public Func<string, string, bool> MerchantAddStock { get; set; }  // (merchantId, itemId) -> added to stock
    /// <summary>Whether the player currently holds an unspent steal grant from this shop.</summary>
    public Func<string, string, bool> MerchantHasStealGrant { get; set; }  // (playerId, merchantId)
    /// <summary>Consumes the player's steal grant from this shop.</summary>
    public Func<string, string, bool> MerchantConsumeStealGrant { get; set; }  // (playerId, merchantId)
    /// <summary>Whether the player is currently next to the shop.</summary>
    public Func<string, string, bool> MerchantPlayerAdjacent { get; set; }  // (playerId, merchantId)
}

public class EconomySubmissionHandler
{
    private readonly SubmissionResolver core;
    private readonly RosterLedger ledger;

    /// <summary>Assigned shop/item dependencies.</summary>
    internal EconomyDeps Deps { get; set; } = new EconomyDeps();

    internal EconomySubmissionHandler(SubmissionResolver core, RosterLedger ledger)
    {
        this.core = core;
        this.ledger = ledger;
    }

    internal void RegisterIntentKinds(Dictionary<string, Action<SubmissionResolver.IntentContext, string, string, object>> registry)
    {
        // These keys are the intent `kind` strings the registry dispatches on; renaming one breaks
        // routing for that kind.
        registry["itemUse"] = ProcessItemUse;
        registry["purchase"] = ProcessPurchase;
        registry["sell"] = ProcessSell;
        registry["steal"] = ProcessSteal;
        registry["unlockPurchase"] = ProcessUnlockPurchase;
    }

    // ================================================================
    // Combat item use from online inventory
    //
    // An intent with `kind == "itemUse"` writes its intent result and the
    // `playerInventories/...` decrement into the SAME patch, so a spend and
    // its apply can't be split apart.
    // ================================================================

    private void ProcessItemUse(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object payload)
    {
        string itemId = null;
        string targetPlayerId = null;
        ThrowParams? throwParams = null;
        if (payload is Dictionary<string, object> up)
        {
            itemId = up.TryGetValue("itemId", out var iv) ? iv?.ToString() : null;
            targetPlayerId = up.TryGetValue("target", out var tv) ? tv?.ToString() : null;
            throwParams = ThrowParams.FromItemUsePayload(up);
        }
        if (string.IsNullOrEmpty(itemId))
        {
            // Still answered with a result so the submitter gets a reply, with an empty item id.
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "itemUse", "");
            return;
        }
        if (!GateAllows(playerId, "itemUse", itemId))
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "itemUse", itemId);
            return;
        }
        // Target admission is checked before the preflight and the spend, so an unadmitted target
        // costs nothing.
        if (itemId == "Confusion" && !ledger.IsAdmitted(targetPlayerId))
        {
            // Refused before anything is spent.
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "itemUse", itemId);
            return;
        }
        bool applied = false;
        if (Deps.ItemUseCanApply?.Invoke(playerId, itemId, targetPlayerId) ?? false)
        {
            // The effect is staged before the decrement; if the decrement then fails, applied
            // stays false but the staged effect is not rolled back here.
            bool effectStaged = Deps.ItemUseEffectApplier?.Invoke(playerId, itemId, targetPlayerId, throwParams) ?? false;
            if (effectStaged && TryPatchInventoryDecrement(ctx.Patch, playerId, itemId, ctx.RunningCounts))
            {
                if (itemId == "Confusion")
                    ctx.Patch["players/" + targetPlayerId + "/daggered"] = true;
                Deps.SyncSpentItem?.Invoke(playerId, itemId);
                applied = true;
            }
        }
        // The intent result rides the spend-patch.
        core.AddIntentResult(ctx.Patch, playerId, pushId, applied, "itemUse", itemId);
    }

    /// <summary>Decrements inventory spend patches for itemUse.</summary>
    private bool TryPatchInventoryDecrement(Dictionary<string, object> patch, string playerId, string itemId,
        Dictionary<string, Dictionary<string, int>> runningCounts)
    {
        // Running counts are per pass, so several itemUse intents in one patch decrement from the
        // previous intent's result rather than re-reading the stored count each time.
        if (!runningCounts.TryGetValue(playerId, out var counts))
        {
            counts = new Dictionary<string, int>(StringComparer.Ordinal);
            runningCounts[playerId] = counts;
        }
        // The stored inventory is only read on the first use of this item in the pass; after that
        // the running value is authoritative.
        int current = counts.TryGetValue(itemId, out var running)
            ? running
            : Deps.PlayerInventoryCounts?.Invoke(playerId, itemId) ?? 0;
        if (current <= 0) return false;
        int next = current - 1;
        counts[itemId] = next;
        // Reaching zero writes null, removing the key instead of storing a 0; e.g. a count of 1
        // becomes null, 3 becomes 2.
        patch["playerInventories/" + playerId + "/" + itemId] = next > 0 ? next : null;
        return true;
    }

    // ================================================================
    // Purchase
    //
    // The host re-validates at consideration time: the item still exists, it is
    // `shoppable` (or, from a merchant, has a cost), the buyer is next to the
    // merchant, the buyer can still afford it, and the merchant still has stock.
    // ================================================================

    private void ProcessPurchase(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object payload)
    {
        string itemId = ExtractItemId(payload);
        if (!GateAllows(playerId, "purchase", itemId))
        {
            // A gate refusal is reported even when itemId is missing, using an empty item id.
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "purchase", itemId ?? "");
            return;
        }
        string merchantId = ExtractField(payload, "merchantId");
        var item = !string.IsNullOrEmpty(itemId) ? Deps.ItemLookup?.Invoke(itemId) : null;
        // From a merchant, any item with a positive cost is buyable regardless of `shoppable`.
        bool merchantStock = merchantId != null && item != null && item.cost > 0;
        if (item == null || (merchantId == null && !item.shoppable) || (merchantId != null && !merchantStock))
        {
            // An unknown or non-buyable item with no item id produces no intent result at all.
            if (!string.IsNullOrEmpty(itemId))
                core.AddIntentResult(ctx.Patch, playerId, pushId, false, "purchase", itemId);
            return;
        }
        if (merchantId != null && !(Deps.MerchantPlayerAdjacent?.Invoke(playerId, merchantId) ?? false))
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "purchase", itemId);
            return;
        }
        int cost = item.cost;
        long gold = ctx.GetGold(playerId);
        // A zero or negative cost skips the affordability check.
        if (cost > 0 && gold < cost)
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "purchase", itemId);
            return;
        }
        // Stock is taken only after every other check passes, so a refused purchase never drains
        // the shop.
        if (merchantId != null && !(Deps.MerchantTakeStock?.Invoke(merchantId, itemId) ?? false))
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "purchase", itemId);
            return;
        }
        // Gold is written through the context, so later intents in the same pass see the reduced
        // balance.
        ctx.SetGold(playerId, gold - cost);
        // The new count is read from stored inventory, not ctx.RunningCounts, so two purchases of
        // one item in a pass both compute the same value.
        int count = item.partyItem ? (Deps.PartyInventoryCounts?.Invoke(itemId) ?? 0) + 1
            : (Deps.PlayerInventoryCounts?.Invoke(playerId, itemId) ?? 0) + 1;
        if (item.partyItem) ctx.Patch["partyInventory/" + itemId] = count;
        else ctx.Patch["playerInventories/" + playerId + "/" + itemId] = count;
        core.AddIntentResult(ctx.Patch, playerId, pushId, true, "purchase", itemId);
        Deps.SyncPurchasedItem?.Invoke(playerId, itemId, item.partyItem);
    }

    // ================================================================
    // Sell item
    //
    // The exchange in the opposite direction of a purchase. The host
    // re-validates at consideration time: the seller still owns the item, it's
    // a non-party item with a cost, the seller is next to the merchant, and the
    // merchant accepts it into stock. Inventory down, gold up, stock up.
    // ================================================================

    private void ProcessSell(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object payload)
    {
        string itemId = ExtractItemId(payload);
        if (!GateAllows(playerId, "sell", itemId))
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "sell", itemId ?? "");
            return;
        }
        string merchantId = ExtractField(payload, "merchantId");
        var item = !string.IsNullOrEmpty(itemId) ? Deps.ItemLookup?.Invoke(itemId) : null;
        int owned = item != null ? (Deps.PlayerInventoryCounts?.Invoke(playerId, itemId) ?? 0) : 0;
        // The stock add runs last because it mutates the shop; the short-circuit keeps it from
        // running when an earlier check fails.
        bool ok = item != null && !item.partyItem && item.cost > 0 && owned > 0
            && (Deps.MerchantPlayerAdjacent?.Invoke(playerId, merchantId) ?? false)
            && (Deps.MerchantAddStock?.Invoke(merchantId, itemId) ?? false);
        if (ok)
        {
            // Unlike itemUse, a sale to zero writes 0 rather than null, and it does not update the
            // running counts.
            ctx.Patch["playerInventories/" + playerId + "/" + itemId] = owned - 1;
            ctx.SetGold(playerId, ctx.GetGold(playerId) + SubmissionResolver.MerchantSellPrice(item.cost));
            Deps.SyncSpentItem?.Invoke(playerId, itemId);
        }
        core.AddIntentResult(ctx.Patch, playerId, pushId, ok, "sell", itemId ?? "");
    }

    // ================================================================
    // Steal from merchant
    //
    // The host re-validates at consideration time: the player still holds an
    // unspent steal grant for that shop and the shop still has the item in
    // stock. A successful take produces the same ownership change as a purchase
    // (inventory count up; no gold change) and consumes the grant.
    // ================================================================

    private void ProcessSteal(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object payload)
    {
        string itemId = ExtractItemId(payload);
        if (!GateAllows(playerId, "steal", itemId))
        {
            core.AddIntentResult(ctx.Patch, playerId, pushId, false, "steal", itemId ?? "");
            return;
        }
        // The shop id comes from the "targetId" field, not "merchantId" as in purchase and sell.
        string merchantId = ExtractField(payload, "targetId");
        var item = !string.IsNullOrEmpty(itemId) ? Deps.ItemLookup?.Invoke(itemId) : null;
        if (item != null && (Deps.MerchantHasStealGrant?.Invoke(playerId, merchantId) ?? false)
            && (Deps.MerchantTakeStock?.Invoke(merchantId, itemId) ?? false))
        {
            // The grant is consumed only after stock was actually taken, so a failed take leaves
            // the grant usable.
            Deps.MerchantConsumeStealGrant?.Invoke(playerId, merchantId);
            int count = item.partyItem ? (Deps.PartyInventoryCounts?.Invoke(itemId) ?? 0) + 1
                : (Deps.PlayerInventoryCounts?.Invoke(playerId, itemId) ?? 0) + 1;
            if (item.partyItem) ctx.Patch["partyInventory/" + itemId] = count;
            else ctx.Patch["playerInventories/" + playerId + "/" + itemId] = count;
            Deps.SyncPurchasedItem?.Invoke(playerId, itemId, item.partyItem);
            core.AddIntentResult(ctx.Patch, playerId, pushId, true, "steal", itemId);
        }
        else core.AddIntentResult(ctx.Patch, playerId, pushId, false, "steal", itemId ?? "");
    }

    // ================================================================
    // Unlock-shop purchase
    //
    // Delegated to the UnlockPurchase dependency, which receives RefundGold so a
    // failure after payment can return the buyer's gold.
    // ================================================================

    private void ProcessUnlockPurchase(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object payload)
    {
        // A missing unlock id becomes an empty string so the result always carries a non-null id.
        string unlockId = ExtractItemId(payload) ?? "";
        bool ok = unlockId.Length > 0 && (Deps.UnlockPurchase?.Invoke(ctx, playerId, unlockId, RefundGold) ?? false);
        core.AddIntentResult(ctx.Patch, playerId, pushId, ok, "unlockPurchase", unlockId);
    }

    /// <summary>Refunds gold if an unlock fails after payment.</summary>
    private void RefundGold(string playerId, long amount)
    {
        if (string.IsNullOrEmpty(playerId) || amount <= 0) return;
        // The refund runs in its own intent context and pass, separate from the patch of the
        // failing unlock.
        var refund = core.CreateIntentContext();
        refund.SetGold(playerId, refund.GetGold(playerId) + amount);
        core.FinishIntentPass(refund, "unlockShopRefund");
    }

    // ================================================================
    // Small shared helpers
    // ================================================================

    /// <summary>Configured wallet/item gate; the unassigned default allows intents.</summary>
    private bool GateAllows(string playerId, string kind, string itemId)
    {
        // With no gate assigned, every intent passes this check.
        return Deps.IntentGate?.Invoke(playerId, kind, itemId) ?? true;
    }

    private static string ExtractItemId(object value) => ExtractField(value, "itemId");

    private static string ExtractField(object value, string key)
    {
        // Any non-null value is stringified, so numeric ids are accepted as text.
        if (value is Dictionary<string, object> dict && dict.TryGetValue(key, out var itemValue) && itemValue != null)
            return itemValue.ToString();
        return null;
    }
}
