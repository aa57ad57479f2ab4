using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Applies a defeat penalty plan to every claimed player. The random part is rolled once on
    /// the host (<see cref="DefeatPenaltyService"/>); this class only applies the resulting rows
    /// — inventory debit + mirror, equipment unequip, the level-one demotion — and republishes
    /// stat nodes.
    /// </summary>
    public sealed class DefeatPenaltyApplier
    {
        private readonly StatsService stats;
        private readonly PlayerInventoryService inventory;
        private readonly PlayerEquipmentService equipment;
        private readonly DeckManager deck;
        private readonly PartyProgression progression;
        private readonly Func<IEnumerable<Player>> livePlayers;
        private readonly Func<string, ItemFacts> itemFacts;
        private readonly Action<Dictionary<string, object>> applyPatch;
        private readonly Action<string> mirrorInventory;
        private readonly Func<string, bool> republishStats;

        public DefeatPenaltyApplier(
            StatsService stats,
            PlayerInventoryService inventory,
            PlayerEquipmentService equipment,
            DeckManager deck,
            PartyProgression progression,
            Func<IEnumerable<Player>> livePlayers,
            Func<string, ItemFacts> itemFacts,
            Action<Dictionary<string, object>> applyPatch,
            Action<string> mirrorInventory,
            Func<string, bool> republishStats)
        {
            // Stats, inventory and livePlayers are required; equipment, deck, progression and the
            // callbacks may be null and are then skipped.
            this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
            this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            this.equipment = equipment;
            this.deck = deck;
            this.progression = progression;
            this.livePlayers = livePlayers ?? throw new ArgumentNullException(nameof(livePlayers));
            // Without a lookup every item gets ItemFacts.Unknown, so the planner sees no per-item
            // facts.
            this.itemFacts = itemFacts ?? (_ => ItemFacts.Unknown);
            this.applyPatch = applyPatch;
            this.mirrorInventory = mirrorInventory;
            this.republishStats = republishStats;
        }

        /// <summary>Roll a party-wipe plan over the current live party (host only — it rolls).</summary>
        public DefeatPenaltyPlan PlanPartyWipe()
        {
            var subjects = new List<PenaltySubject>();
            foreach (Player player in ClaimedPlayers())
            {
                string cid = player.Character.ToString();
                // Inventory is snapshotted by player id but equipment by character id; a null
                // equipment service gives a null equipped set.
                subjects.Add(new PenaltySubject(player.Id, cid, inventory.ToDict(player.Id), equipment?.EquippedFor(cid)));
            }
            return DefeatPenaltyService.Plan(subjects, itemFacts, DefeatPenaltyScope.PartyWipe);
        }

        /// <summary>
        /// Apply a plan through the existing mutators: inventory remove per stack, unequip per
        /// item, mirror per touched player, demotion rollback, then one batched patch and the
        /// stat republishes for demoted players.
        /// </summary>
        public void Apply(DefeatPenaltyPlan plan)
        {
            if (plan == null) return;

            var touched = new HashSet<string>(StringComparer.Ordinal);
            var patch = new Dictionary<string, object>();

            foreach (PenaltyGoldRemoval g in plan.GoldRemoved)
            {
                // Non-positive amounts are skipped; a failed Remove leaves the player untouched,
                // so no mirror is sent for them.
                if (g == null || g.Gold <= 0) continue;
                if (inventory.Remove(g.PlayerId, "Gold", g.Gold))
                {
                    touched.Add(g.PlayerId);
                }
            }
            foreach (PenaltyItemRemoval i in plan.ItemsRemoved)
            {
                if (i == null || i.Qty <= 0) continue;
                if (inventory.Remove(i.PlayerId, i.ItemId, i.Qty))
                {
                    touched.Add(i.PlayerId);
                }
            }

            // Players whose equipment node must be republished; demotion adds every claimed player
            // here as well.
            var equipmentChanged = new HashSet<string>(StringComparer.Ordinal);
            foreach (PenaltyUnequip u in plan.Unequip)
            {
                if (u == null || equipment == null) continue;
                // Only items the player no longer owns are unequipped, so this runs after the
                // inventory debits.
                if (equipment.UnequipIfUnowned(u.PlayerId, u.ItemId)) equipmentChanged.Add(u.PlayerId);
            }

            // Mirror the inventory of every player whose ledger was debited.
            foreach (string playerId in touched) mirrorInventory?.Invoke(playerId);

            var repub = new HashSet<string>(StringComparer.Ordinal);
            // Demotion covers every claimed player, not only those named in the plan rows.
            if (plan.DemoteToLevelOne)
            {
                foreach (Player player in ClaimedPlayers())
                {
                    RollBackBuildToLevelOne(player, patch);
                    equipmentChanged.Add(player.Id);
                    repub.Add(player.Id);
                }
                // Party progression is demoted after each build is rolled back.
                progression?.DemoteAllToLevelOne();
            }

            // Equipment nodes are written after rollback, since OnProficiencyPicksReplaced may
            // change what is equipped.
            foreach (string playerId in equipmentChanged) AddEquipmentNode(playerId, patch);

            // All node writes go out as one patch; an empty patch sends nothing.
            if (patch.Count > 0) applyPatch?.Invoke(patch);
            // Republishing follows the patch so published stats match the rolled-back base values.
            foreach (string playerId in repub) republishStats?.Invoke(playerId);

            Debug.Log($"[DefeatPenaltyApplier] Applied {plan.Scope}: {plan.GoldRemoved.Count} gold stacks, "
                + $"{plan.ItemsRemoved.Count} item stacks, {plan.Unequip.Count} unequips, demote={plan.DemoteToLevelOne}");
        }

        /// <summary>The defeat summary for a plan; "" for a null plan.</summary>
        public static string Summarize(DefeatPenaltyPlan plan)
        {
            if (plan == null) return "";

            int gold = 0;
            // Null rows count as zero; e.g. rows of 5 and 3 gold give 8.
            foreach (PenaltyGoldRemoval g in plan.GoldRemoved) gold += g?.Gold ?? 0;
            int items = 0;
            foreach (PenaltyItemRemoval i in plan.ItemsRemoved) items += i?.Qty ?? 0;
            return AIPromptConfig.FormatDefeatPenaltySummary(gold, items, plan.DemoteToLevelOne);
        }

        /// <summary>
        /// Level-one rollback: catalog base stats, no ability picks, no proficiencies and no
        /// tongues. Writes the stats base, abilities, proficiencies and tongues nodes into the patch.
        /// </summary>
        private void RollBackBuildToLevelOne(Player player, Dictionary<string, object> patch)
        {
            string playerId = player.Id;
            string cid = player.Character.ToString();
            CombatantCatalogEntry entry = CombatantCatalog.GetBaseStats(cid);
            // An unknown character keeps its current base stats; abilities, proficiencies and
            // tongues are still cleared.
            if (entry != null)
            {
                var baseStats = new Dictionary<string, object>();
                foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
                {
                    int value = entry.GetStat(stat);
                    stats.SetBaseStat(playerId, stat, value);
                    baseStats[stat.ToString()] = value;
                }
                patch["playerGameData/" + playerId + "/stats/base"] = baseStats;
            }

            deck?.SetChosenAbilities(playerId, player.Character, Array.Empty<string>());
            // A null value in the patch clears that node.
            patch["playerGameData/" + playerId + "/abilities"] = null;

            // A rolled-back character loses its proficiencies and tongues, on both the stats
            // model and the live player.
            CombatantModel statsModel = stats.Get(playerId);
            statsModel?.skillProficiencies?.Clear();
            player.skillProficiencies?.Clear();
            player.Tongues = new List<string>();
            Player liveModel = statsModel as Player;
            // The stats model may be a different Player instance from the live one; both get empty
            // tongues so neither keeps the old list.
            if (liveModel != null && !ReferenceEquals(liveModel, player)) liveModel.Tongues = new List<string>();
            patch["players/" + playerId + "/proficiencies"] = null;
            patch["players/" + playerId + "/tongues"] = null;
            equipment?.OnProficiencyPicksReplaced(playerId, cid, Array.Empty<string>());
        }

        private void AddEquipmentNode(string playerId, Dictionary<string, object> patch)
        {
            if (equipment == null) return;
            // Resolved from the claimed players, so a player no longer claimed gets no equipment
            // node.
            string cid = CharacterIdFor(playerId);
            if (string.IsNullOrEmpty(cid)) return;
            patch["playerGameData/" + playerId + "/equipment"] =
                PlayerEquipmentService.ToWireNode(equipment.EquippedFor(cid));
        }

        private string CharacterIdFor(string playerId)
        {
            foreach (Player player in ClaimedPlayers())
                if (player.Id == playerId) return player.Character.ToString();
            return null;
        }

        /// <summary>The live players filtered to claimed ones (id set, character not None).</summary>
        private IEnumerable<Player> ClaimedPlayers()
        {
            IEnumerable<Player> players = livePlayers();
            if (players == null) yield break;
            foreach (Player player in players)
            {
                // A player with no id or with character None is never penalized or demoted.
                if (player == null || string.IsNullOrEmpty(player.Id) || player.Character == CharacterId.None) continue;
                yield return player;
            }
        }
    }
}
