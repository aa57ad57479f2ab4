using System;
using DG.Tweening;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// NPC: the witch brewer of the Deeper Labyrinth. Hand her ingredients one at a time:
/// the first goes into her cauldron (a per-player memory marker), the second brews a
/// potion with it — a known recipe from <see cref="PotionRecipes"/>, otherwise a foul
/// mystery brew. Party items and refused ingredients are declined with a reaction
/// line, as are stacks.
///
/// Brewing her errand pair (either order) pays a fixed reward once — a phial of
/// invisibility plus ten gold — and from then on her dialogue opens on the helped
/// root node.
/// </summary>
public class LabyrinthWitchBrewerNpc : IStationedNpc
{
    public const string ObjectId = "npc_npc_witch_brewer";
    public const string DialogueId = "labyrinth_witch_dialogue";
    public const string NameKey = "dialogues.labyrinth.witch.name";
    public const string TasteChoiceId = "taste";
    public const string HelpedRootNodeId = "rootHelped";

    /// <summary>The errand pair and its fixed reward — a phial of invisibility plus
    /// ten gold.</summary>
    public const string ErrandIngredientA = "MysteriousEgg";
    public const string ErrandIngredientB = "GildedAcorn";
    public const string ErrandRewardItemId = "PhialOfInvisibility";
    public const int ErrandRewardGold = 10;

    /// <summary>Reaction dialogue for her brewing lines.</summary>
    public const string ReactionDialogueId = "labyrinth_witch_dialogue_reaction";

    private const string CraftFirstLineKey = "dialogues.labyrinth.witch.craftFirst";
    private const string CraftKnownLineKey = "dialogues.labyrinth.witch.craftKnown";
    private const string CraftMysteryLineKey = "dialogues.labyrinth.witch.craftMystery";
    private const string CraftRefuseLineKey = "dialogues.labyrinth.witch.craftRefuse";
    private const string CraftRefuseQtyLineKey = "dialogues.labyrinth.witch.craftRefuseQty";
    private const string ErrandRewardLineKey = "dialogues.labyrinth.witch.errandReward";

    public string StationedObjectId => ObjectId;

    private GridExplorationContext ctx;
    private GridPileCoordinator subscribedPileCoordinator;

    #region Lifecycle

    public void OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        subscribedPileCoordinator = context?.PileCoordinator;
        // Without a pile coordinator she still gets the helped entry node but never brews.
        if (subscribedPileCoordinator != null) subscribedPileCoordinator.OnItemGivenToObject += HandleItemGiven;
        context?.DialogueManager?.SetEntryNodeSelector(DialogueId, SelectEntryNode);
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.OnItemGivenToObject -= HandleItemGiven;
            subscribedPileCoordinator = null;
        }
        context?.DialogueManager?.ClearEntryNodeSelector(DialogueId);
        ctx = null;
    }

    #endregion

    #region Helped variant

    /// <summary>The helped root once the errand is done; null keeps the default root.</summary>
    internal string SelectEntryNode(string playerId)
    {
        return ErrandCompleted(ctx?.Game?.SkillCheckMemory) ? HelpedRootNodeId : null;
    }

    #endregion

    #region Ingredient drops

    public bool AcceptsOffer(string playerId, string objectId, string itemId, int qty)
    {
        if (objectId != ObjectId) return false;
        // Without memory the cauldron can't hold anything, so the offer is declined silently with
        // nothing consumed.
        if (ctx?.Game?.SkillCheckMemory == null) return false;
        bool partyItem = ItemCatalog.Get(itemId)?.partyItem == true;
        // Refusals are checked before the quantity, so a stack of refused items gets the refuse
        // line, not the stack line.
        if (PotionRecipes.IsRefusedIngredient(itemId) || partyItem)
        {
            SpeakReaction(CraftRefuseLineKey, playerId);
            return false; // nothing consumed
        }
        if (qty > 1)
        {
            // Strict one at a time.
            SpeakReaction(CraftRefuseQtyLineKey, playerId);
            return false;
        }
        return true; // HandleItemGiven does the brewing
    }

    /// <summary>With her cauldron empty the ingredient is remembered; otherwise the
    /// held ingredient and this one are brewed and the cauldron is cleared.</summary>
    internal void HandleItemGiven(string playerId, string objectId, string itemId, int qty)
    {
        GridExplorationContext context = ctx;
        if (context == null || objectId != ObjectId) return;
        GridSkillCheckMemory memory = context.Game?.SkillCheckMemory;

        // The cauldron is per player: two players can each hold a different first ingredient.
        string held = HeldCauldronIngredient(memory, playerId);
        if (held == null)
        {
            // The ingredient name is stored in the key suffix, so it must not be empty for the
            // lookup to return it.
            memory?.MarkResolved(CauldronKey(playerId, itemId));
            SpeakReaction(CraftFirstLineKey, playerId);
            Debug.Log($"[LabyrinthWitchBrewerNpc] {playerId} dropped {itemId} in the cauldron");
            return;
        }

        // The held ingredient is consumed either way.
        string prefix = CauldronKeyPrefix(playerId);
        // Cleared before the result is chosen, so every outcome, including the errand reward,
        // empties the cauldron.
        memory?.Forget(key => key != null && key.StartsWith(prefix, StringComparison.Ordinal));

        // After the reward the errand pair falls through to the normal recipe or mystery brew.
        if (IsErrandPair(held, itemId) && !ErrandCompleted(memory))
        {
            memory?.MarkResolved(ErrandDoneKey);
            SpeakReaction(ErrandRewardLineKey, playerId);
            GrantCraftReward(playerId, new System.Collections.Generic.List<EventEffect>
            {
                new EventEffect { effect = EventEffectKind.GiveItem, itemId = ErrandRewardItemId },
                new EventEffect { effect = EventEffectKind.GiveGold, amount = ErrandRewardGold },
            });
            Debug.Log($"[LabyrinthWitchBrewerNpc] {playerId} brewed the errand pair ({held} + {itemId}) — reward paid");
            return;
        }

        bool known = PotionRecipes.TryGetRecipeResult(held, itemId, out string result);
        // Any unknown pair still yields an item; nothing given is simply lost.
        if (!known) result = "MysteryBrewFoul";
        SpeakReaction(known ? CraftKnownLineKey : CraftMysteryLineKey, playerId);
        GrantCraftReward(playerId, new System.Collections.Generic.List<EventEffect>
        {
            new EventEffect { effect = EventEffectKind.GiveItem, itemId = result },
        });
        Debug.Log($"[LabyrinthWitchBrewerNpc] {playerId} brewed {held} + {itemId} -> {result}" + (known ? "" : " (fallback)"));
    }

    #endregion

    #region Shared helpers

    /// <summary>The player's held ingredient, or null when her cauldron is empty.</summary>
    internal static string HeldCauldronIngredient(GridSkillCheckMemory memory, string playerId)
    {
        if (memory == null || string.IsNullOrEmpty(playerId)) return null;
        string prefix = CauldronKeyPrefix(playerId);
        // Returns the first match; HandleItemGiven keeps at most one held key per player by
        // clearing the prefix before any brew.
        foreach (string key in memory.Snapshot())
            if (key != null && key.StartsWith(prefix, StringComparison.Ordinal))
                return key.Substring(prefix.Length);
        return null;
    }

    /// <summary>
    /// The trailing colon keeps one player id from matching another that starts with it.
    /// </summary>
    private static string CauldronKeyPrefix(string playerId)
        => "witchCauldron:" + ObjectId + ":" + playerId + ":";

    /// <summary>Memory key for a player's held ingredient.</summary>
    internal static string CauldronKey(string playerId, string itemId)
        => CauldronKeyPrefix(playerId) + itemId;

    /// <summary>Done marker for the errand.</summary>
    internal static string ErrandDoneKey => "witchErrandDone:" + ObjectId;

    /// <summary>True once the errand is complete.</summary>
    internal static bool ErrandCompleted(GridSkillCheckMemory memory)
        => memory != null && memory.HasResolved(ErrandDoneKey);

    /// <summary>True when (a, b) is the errand pair — order-independent (same rule as
    /// the recipe table).</summary>
    internal static bool IsErrandPair(string a, string b)
        => PotionRecipes.PairKey(a, b) == PotionRecipes.PairKey(ErrandIngredientA, ErrandIngredientB);

    /// <summary>One reaction line raised over her.</summary>
    private void SpeakReaction(string lineKey, string playerId)
    {
        ctx?.DialogueManager?.ShowNpcReactionLine(ReactionDialogueId, ObjectId, NameKey, lineKey, playerId);
    }

    /// <summary>Applies the brewed effects through the session's effect resolver.</summary>
    private void GrantCraftReward(string playerId, System.Collections.Generic.List<EventEffect> effects)
    {
        EventEffectResolver resolver = ctx?.SessionControllers?.EventEffectResolver;
        if (resolver == null)
        {
            // The ingredients are already consumed when the grant is dropped.
            Debug.LogWarning("[LabyrinthWitchBrewerNpc] No effect resolver — craft grant dropped");
            return;
        }
        resolver.ApplyEffects(effects, ObjectId, playerId);
    }

    #endregion
}
