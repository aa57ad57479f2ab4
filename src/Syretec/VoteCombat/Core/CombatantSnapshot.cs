using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Everything the VOTE rules need about one combatant, frozen at the moment
    /// cards are dealt. Pure data — the host builds these from its own combatant
    /// objects.
    /// </summary>
    public sealed class CombatantSnapshot
    {
        /// <summary>
        /// Only status details and statuses are null-tolerant here. Other reference fields keep
        /// whatever is passed, including null.
        /// </summary>
        public CombatantSnapshot(string id, CombatSide side, bool isAlive,
            string characterId, string catalogId, bool isCompanion,
            int hp, int maxHp, int strength, int charisma, int wisdom, int speed,
            int gold, int xpValue, EnemyTier? tier,
            IReadOnlyCollection<StatusAilmentType> statuses, int itemCount = 0,
            IReadOnlyList<StatusSnapshot> statusDetails = null)
        {
            Id = id;
            Side = side;
            IsAlive = isAlive;
            CharacterId = characterId;
            CatalogId = catalogId;
            IsCompanion = isCompanion;
            Hp = hp;
            MaxHp = maxHp;
            Strength = strength;
            Charisma = charisma;
            Wisdom = wisdom;
            Speed = speed;
            Gold = gold;
            XpValue = xpValue;
            Tier = tier;
            // The detail rows are normalised before Statuses is built, because TypesOf below
            // iterates them.
            StatusDetails = statusDetails ?? Array.Empty<StatusSnapshot>();
            // Without explicit statuses, the types are derived from the detail rows.
            Statuses = statuses ?? TypesOf(StatusDetails);
            ItemCount = itemCount;
        }

        /// <summary>
        /// A seat with no combatant in it — only its ID survives into the view of it.
        /// </summary>
        public static CombatantSnapshot SeatOnly(string playerId) =>
            new CombatantSnapshot(playerId, CombatSide.Player, false,
                null, null, false, 0, 1, 0, 0, 0, 0, 0, 0, null, null);

        public string Id { get; }
        public CombatSide Side { get; }

        public bool IsAlive { get; }

        public string CharacterId { get; }
        public string CatalogId { get; }
        public bool IsCompanion { get; }

        /// <summary>A player-side combatant that is not a companion.</summary>
        public bool IsHuman => Side == CombatSide.Player && !IsCompanion;

        public int Hp { get; }
        public int MaxHp { get; }
        public int Strength { get; }
        public int Charisma { get; }
        public int Wisdom { get; }
        public int Speed { get; }
        public int Gold { get; }
        public int XpValue { get; }

        /// <summary>Enemies only: their tier.</summary>
        public EnemyTier? Tier { get; }

        /// <summary>Active status ailments, by kind.</summary>
        public IReadOnlyCollection<StatusAilmentType> Statuses { get; }

        /// <summary>
        /// The ailments with their details.
        /// </summary>
        public IReadOnlyList<StatusSnapshot> StatusDetails { get; }

        /// <summary>How many items the combatant carries.</summary>
        public int ItemCount { get; }

        /// <summary>
        /// This is a linear scan over Statuses, so duplicates are harmless and an empty list gives
        /// false.
        /// </summary>
        public bool HasStatus(StatusAilmentType type)
        {
            foreach (StatusAilmentType status in Statuses)
                if (status == type) return true;
            return false;
        }

        /// <summary>
        /// Reads the named stat. <see cref="CharacterStat.Health"/> reads the
        /// maximum health, not the remaining one.
        /// </summary>
        public int Stat(CharacterStat stat)
        {
            switch (stat)
            {
                case CharacterStat.Strength: return Strength;
                case CharacterStat.Charisma: return Charisma;
                case CharacterStat.Wisdom: return Wisdom;
                case CharacterStat.Speed: return Speed;
                // Health reads MaxHp. A card summing Health stats therefore ignores damage already
                // taken.
                case CharacterStat.Health: return MaxHp;
                // Unlisted stats read as 0.
                default: return 0;
            }
        }

        /// <summary>Copy with the given fields overridden — null leaves the current value.</summary>
        public CombatantSnapshot With(bool? isAlive = null, int? hp = null, int? gold = null)
            => WithId(Id, isAlive, hp, gold);

        /// <summary>
        /// Copy under a NEW id with the given fields overridden. Everything else
        /// is copied forward untouched.
        /// </summary>
        public CombatantSnapshot WithId(string id, bool? isAlive = null, int? hp = null, int? gold = null)
            => new CombatantSnapshot(id, Side, isAlive ?? IsAlive,
                CharacterId, CatalogId, IsCompanion, hp ?? Hp, MaxHp,
                Strength, Charisma, Wisdom, Speed, gold ?? Gold, XpValue,
                Tier, Statuses, ItemCount, StatusDetails);

        private static IReadOnlyCollection<StatusAilmentType> TypesOf(
            IReadOnlyList<StatusSnapshot> details)
        {
            List<StatusAilmentType> types = new List<StatusAilmentType>(details.Count);
            foreach (StatusSnapshot detail in details) types.Add(detail.Type);
            return types;
        }
    }
}
