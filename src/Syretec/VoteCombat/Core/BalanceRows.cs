/*
 * Immutable data rows used by encounter generation. BalanceRow holds the scale values for one
 * party size, and EnemyArchetype, EnemyFamilyDefinition, FlavorEnemy and TierDefinition hold
 * catalog data. PlannedEnemy is one resolved enemy. Each constructor copies its arguments into
 * get-only properties, and a null list or dictionary argument becomes an empty one, so readers can
 * enumerate without null checks. Nothing here checks values or ranges; the BalanceRow rules are
 * enforced by VoteCombatBalanceTable.TryValidate.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>One party-size row of the encounter scale.</summary>
    public sealed class BalanceRow
    {
        public BalanceRow(
            int partySize,
            int enemyCount,
            IReadOnlyList<EnemyTier> tierSlots,
            float hpMult,
            int damageBonus,
            int playerHand,
            int enemyHand,
            int matchupChance)
        {
            PartySize = partySize;
            EnemyCount = enemyCount;
            // A null slot list becomes an empty array. TryValidate then rejects the row, because
            // the slot count no longer equals EnemyCount, which must be at least 1.
            TierSlots = tierSlots ?? Array.Empty<EnemyTier>();
            HpMult = hpMult;
            DamageBonus = damageBonus;
            PlayerHand = playerHand;
            EnemyHand = enemyHand;
            MatchupChance = matchupChance;
        }

        public int PartySize { get; }
        /// <summary>
        /// TryValidate requires this to lie within 1..PartySize and to never fall as the party size
        /// grows.
        /// </summary>
        public int EnemyCount { get; }
        /// <summary>
        /// Holds one tier per enemy; TryValidate requires Count to equal EnemyCount.
        /// </summary>
        public IReadOnlyList<EnemyTier> TierSlots { get; }
        /// <summary>
        /// Must be above zero and non-decreasing from one party size to the next.
        /// </summary>
        public float HpMult { get; }
        public int DamageBonus { get; }
        /// <summary>
        /// Both hands are validated to 1..3 cards. EnemyHand is also capped at twice EnemyCount, so
        /// a single enemy allows at most 2.
        /// </summary>
        public int PlayerHand { get; }
        public int EnemyHand { get; }
        /// <summary>
        /// A percentage; TryValidate rejects anything outside 0..100 or lower than the previous
        /// party size's value.
        /// </summary>
        public int MatchupChance { get; }
    }

    /// <summary>One planned enemy before combatant construction.</summary>
    public sealed class PlannedEnemy
    {
        public PlannedEnemy(
            string entityId,
            string catalogId,
            CharacterId characterId,
            string displayName,
            string nameKey,
            string questCharacterId,
            EnemyTier tier,
            int hp,
            int purse,
            int xpValue,
            string family,
            bool isReinforcement)
        {
            EntityId = entityId;
            CatalogId = catalogId;
            CharacterId = characterId;
            DisplayName = displayName;
            NameKey = nameKey;
            QuestCharacterId = questCharacterId;
            Tier = tier;
            Hp = hp;
            Purse = purse;
            XpValue = xpValue;
            Family = family;
            IsReinforcement = isReinforcement;
        }

        public string EntityId { get; }
        public string CatalogId { get; }
        public CharacterId CharacterId { get; }
        public string DisplayName { get; }
        public string NameKey { get; }
        public string QuestCharacterId { get; }
        public EnemyTier Tier { get; }
        public int Hp { get; }
        public int Purse { get; }
        public int XpValue { get; }
        public string Family { get; }
        public bool IsReinforcement { get; }
    }

    /// <summary>One enemy catalog row.</summary>
    public sealed class EnemyArchetype
    {
        public EnemyArchetype(string catalogId, CharacterId characterId, string family)
        {
            CatalogId = catalogId;
            CharacterId = characterId;
            Family = family;
        }

        public string CatalogId { get; }
        public CharacterId CharacterId { get; }
        public string Family { get; }
    }

    /// <summary>One named family, pool, and promotion ladder.</summary>
    public sealed class EnemyFamilyDefinition
    {
        public EnemyFamilyDefinition(
            string name,
            IReadOnlyList<string> members,
            IReadOnlyList<string> ladderT1,
            IReadOnlyList<string> ladderT2,
            IReadOnlyList<string> ladderT3,
            IReadOnlyDictionary<string, string> minionFamily)
        {
            Name = name;
            // Each ladder and the member pool fall back to empty lists, and MinionFamily falls
            // back to an empty dictionary. A definition built from nulls still enumerates without
            // null checks.
            Members = members ?? Array.Empty<string>();
            LadderT1 = ladderT1 ?? Array.Empty<string>();
            LadderT2 = ladderT2 ?? Array.Empty<string>();
            LadderT3 = ladderT3 ?? Array.Empty<string>();
            MinionFamily = minionFamily ?? new Dictionary<string, string>();
        }

        public string Name { get; }
        public IReadOnlyList<string> Members { get; }
        public IReadOnlyList<string> LadderT1 { get; }
        public IReadOnlyList<string> LadderT2 { get; }
        public IReadOnlyList<string> LadderT3 { get; }
        public IReadOnlyDictionary<string, string> MinionFamily { get; }
    }

    /// <summary>One quest/bespoke enemy row.</summary>
    public sealed class FlavorEnemy
    {
        public FlavorEnemy(string catalogId, string name, string questCharacterId = null)
        {
            CatalogId = catalogId;
            Name = name;
            // Optional; it stays null when no quest character id is given.
            QuestCharacterId = questCharacterId;
        }

        public string CatalogId { get; }
        public string Name { get; }
        public string QuestCharacterId { get; }
    }

    /// <summary>One T1/T2/T3 stat row.</summary>
    public sealed class TierDefinition
    {
        public TierDefinition(EnemyTier tier, int hp, int purseMin, int purseMax, int xp)
        {
            Tier = tier;
            Hp = hp;
            PurseMin = purseMin;
            PurseMax = purseMax;
            Xp = xp;
        }

        public EnemyTier Tier { get; }
        public int Hp { get; }
        public int PurseMin { get; }
        public int PurseMax { get; }
        public int Xp { get; }
    }
}
