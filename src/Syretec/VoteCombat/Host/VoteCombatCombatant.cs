using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// One combatant for the vote-driven arena: a core model plus the host-side facts the engine
    /// presents but doesn't need (a UI name, or a recruited member's character). Build one from a
    /// resolved member (human) or a planned enemy.
    /// </summary>
    public sealed class VoteCombatCombatant
    {
        /// <summary>
        /// Every optional argument defaults to "not applicable" (null, 0 or -1), so a bare call
        /// builds a combatant with no rewards, no tier and no party slot.
        /// </summary>
        public VoteCombatCombatant(CombatantModel model, CombatSide side, string displayName,
            string nameKey = null, string catalogId = null, EnemyTier? tier = null, int xpValue = 0, int purse = 0, string questCharacterId = null,
            System.Collections.Generic.IReadOnlyDictionary<string, string> equipmentByPlacement = null,
            bool allowQuestDrawing = false, int playerSlotIndex = -1)
        {
            Model = model;
            Side = side;
            DisplayName = displayName;
            NameKey = nameKey;
            // An explicit catalog id wins; otherwise the model's own id is used, and a null model
            // leaves it null rather than throwing.
            CatalogId = catalogId ?? model?.CatalogId;   // enemy template id (lore/quirks) or "pc" for a hero
            Tier = tier;                                 // telegraph colour for enemies; null for the party
            XpValue = xpValue;
            // A negative purse is clamped to 0, so the reward is never a deduction; for example -5
            // becomes 0.
            Purse = purse < 0 ? 0 : purse;               // monster Gold tranche guaranteed on beating this enemy
            QuestCharacterId = questCharacterId;         // QUEST/UNIQUE enemy: resolve to that character on defeat.
            EquipmentByPlacement = equipmentByPlacement; // ITEM cards on a hero's PC (pre-equipped at the table)
            // Quest drawing is forced off for the player side, whatever the caller passes, so only
            // an enemy can report true here even though the Enemy factory defaults the flag to
            // true.
            AllowQuestDrawing = allowQuestDrawing && side == CombatSide.Enemy;
            // The value is stored as given, with no range check, so callers must keep human slots
            // 0-based and unique.
            PlayerSlotIndex = playerSlotIndex;           // 0..N-1 for human actors (-1 for non-humans) — so a card with a blank holder still finds its owner.
        }

        /// <summary>The backing combat model.</summary>
        public CombatantModel Model { get; }

        /// <summary>
        /// Side is fixed at construction, so a combatant never changes sides during a battle.
        /// </summary>
        public CombatSide Side { get; }

        /// <summary>Display name (concrete — already resolved, including any player rename).</summary>
        public string DisplayName { get; }

        /// <summary>I18n key, if the display name should be (re)localized at the current language.</summary>
        public string NameKey { get; }

        /// <summary>Enemy template id (e.g. <c>"troll"</c>); hosts key lore/quirks off it. null for heroes.</summary>
        public string CatalogId { get; }

        /// <summary>Battle band (telegraph colour). Null for heroes.</summary>
        public EnemyTier? Tier { get; }

        /// <summary>Encounter XP value (0 for heroes).</summary>
        public int XpValue { get; }

        /// <summary>Gold tranche on beating this enemy (0 for heroes or an enemy with no combat purse).</summary>
        public int Purse { get; }

        /// <summary>The fixed hero this enemy resolves to when a QUEST/UNIQUE card beats it (null for
        /// non-hero enemies) — e.g. "dark_knight".</summary>
        public string QuestCharacterId { get; }

        /// <summary>This hero's pre-equipped ITEM cards by placement — the host pins them as held cards on
        /// its PC when the combatant is seated (so it can't also draw a random ITEM off them). null for
        /// enemies/companions.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, string> EquipmentByPlacement { get; }

        /// <summary>True only for an enemy that may draw any card type through the enemy/boss deck path.</summary>
        public bool AllowQuestDrawing { get; }

        /// <summary>For a human actor: its 0-based party slot — the holder key when a card's holder field
        /// is blank. -1 when that doesn't apply (enemies, companions).</summary>
        public int PlayerSlotIndex { get; }

        /// <summary>Stable id — the model's.</summary>
        public string Id => Model?.Id;

        /// <summary>
        /// A player-side model with a non-empty CompanionId counts as a companion, and that is the
        /// only thing separating a companion from a human, since both factories pass
        /// CombatSide.Player.
        /// </summary>
        public bool IsCompanion => Model != null && !string.IsNullOrEmpty(Model.CompanionId);

        /// <summary>
        /// An enemy is never human, even when it resolves to a fixed hero character.
        /// </summary>
        public bool IsHuman => Side == CombatSide.Player && !IsCompanion;

        /// <summary>
        /// A null tier compares false, so heroes and companions are never bosses.
        /// </summary>
        public bool IsBoss => Tier == EnemyTier.Boss;

        /// <summary>
        /// Unlike Id, this dereferences Model.Character only after the null check on Model, and it
        /// gives the enum's name text.
        /// </summary>
        public string CharacterId => Model?.Character.ToString();

        /// <summary>A human party member (<paramref name="player"/>, 0-based <paramref name="playerSlotIndex"/>).</summary>
        public static VoteCombatCombatant Human(CombatantModel player, string displayName, int playerSlotIndex,
            System.Collections.Generic.IReadOnlyDictionary<string, string> equipmentByPlacement = null)
            => new(player, CombatSide.Player, displayName, playerSlotIndex: playerSlotIndex, equipmentByPlacement: equipmentByPlacement);

        /// <summary>A recruited companion on the player side.</summary>
        public static VoteCombatCombatant Companion(CombatantModel companion, string displayName)
            => new(companion, CombatSide.Player, displayName);

        /// <summary>An enemy built from the host's enemy builder, with the resolved line.</summary>
        /// <param name="allowQuestDrawing">False makes a fixed hero enemy a fight vehicle only; True lets
        /// an enemy/boss deck draw quest cards like monster-side items.</param>
        public static VoteCombatCombatant Enemy(CombatantModel enemy, PlannedEnemy planned, string displayName,
            bool renamed = false, bool allowQuestDrawing = true)
            => new(enemy, CombatSide.Enemy, displayName ?? planned?.DisplayName,
                   nameKey: planned != null && planned.DisplayName == null && !renamed ? planned.NameKey : null,
                   catalogId: planned?.CatalogId, tier: planned?.Tier, xpValue: planned?.XpValue ?? 0, purse: planned?.Purse ?? 0,
                   questCharacterId: planned?.QuestCharacterId,
                   allowQuestDrawing: allowQuestDrawing);
    }
}
