using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Owns the recruited companions and the seat cap.
    /// </summary>
    public class CompanionPartyManager
    {
        private readonly StatsService stats;

        /// <summary>Raised when <see cref="TryRecruit(string, CharacterId, string, int, out CombatantModel)"/> recruits a companion.</summary>
        public event Action<CombatantModel> OnRecruited;
        /// <summary>
        /// Raised by Dismiss with the entity id, after the companion is removed and unregistered.
        /// </summary>
        public event Action<string> OnDismissed;

        /// <summary>
        /// Every companion's entity id is this prefix plus its companion id, which is what
        /// IsCompanionId tests.
        /// </summary>
        public const string IdPrefix = "companion_";

        /// <summary>
        /// Keyed by entity id (prefixed), not by the raw companion id.
        /// </summary>
        private readonly Dictionary<string, CombatantModel> companions = new Dictionary<string, CombatantModel>();

        public IReadOnlyDictionary<string, CombatantModel> Companions => companions;
        public int Count => companions.Count;

        public CompanionPartyManager(StatsService stats)
        {
            this.stats = stats;
        }

        /// <summary>The id a companion's seat lives under.</summary>
        public static string SyntheticId(string companionId) => IdPrefix + companionId;

        /// <summary>
        /// Resolves an npc's authored character id to the character whose unit is spawned.
        /// </summary>
        public static CharacterId ResolveCharacterId(string rawId) => CombatantCatalog.GetCharacterIdForCombatant(rawId);

        /// <summary>True when the entity id belongs to a recruited companion.</summary>
        public static bool IsCompanionId(string entityId) =>
            !string.IsNullOrEmpty(entityId) && entityId.StartsWith(IdPrefix, StringComparison.Ordinal);

        /// <summary>True when the party has no seat left for another ally.</summary>
        public static bool IsPartyFull(int humanPartyCount, int companionCount) =>
            humanPartyCount + companionCount >= 8;

        /// <summary>
        /// A null game is never full; null player or companion lists count as 0.
        /// </summary>
        public static bool IsPartyFull(IGridGameContext game) =>
            game != null && IsPartyFull(game.Players?.Count ?? 0, game.Companions?.Count ?? 0);

        /// <summary>True when <paramref name="entityId"/> is one of this manager's companions.</summary>
        public bool IsCompanion(string entityId) => !string.IsNullOrEmpty(entityId) && companions.ContainsKey(entityId);

        /// <summary>True when the npc backing <paramref name="companionId"/> already travels with the party.</summary>
        public bool IsRecruited(string companionId) => companions.ContainsKey(SyntheticId(companionId));

        /// <summary>The companion recruited under <paramref name="entityId"/>, or null.</summary>
        public CombatantModel Get(string entityId) =>
            string.IsNullOrEmpty(entityId) ? null : (companions.TryGetValue(entityId, out var companion) ? companion : null);

        /// <summary>
        /// Recruits <paramref name="companionId"/> if there's room.
        /// </summary>
        public CompanionRecruitResult TryRecruit(
            string companionId,
            CharacterId characterId,
            string displayName,
            int humanPartyCount,
            out CombatantModel companion)
        {
            companion = null;
            // Order matters: a repeat is reported as AlreadyRecruited before the cap is checked,
            // so a full party still answers a duplicate correctly.
            if (string.IsNullOrEmpty(companionId)) return CompanionRecruitResult.UnknownCompanion;
            if (IsRecruited(companionId)) return CompanionRecruitResult.AlreadyRecruited;
            if (IsPartyFull(humanPartyCount, companions.Count))
            {
                Debug.Log($"[CompanionPartyManager] TryRecruit: party full ({humanPartyCount} players + {companions.Count} companions >= {8})");
                return CompanionRecruitResult.PartyFull;
            }

            companion = Recruit(companionId, characterId, displayName);
            // Recruit returns null only on an empty id, already rejected above; kept so a null
            // model never reaches listeners.
            if (companion == null) return CompanionRecruitResult.UnknownCompanion;

            // Raised only for a fresh recruit, never for the repeat path.
            OnRecruited?.Invoke(companion);
            return CompanionRecruitResult.Recruited;
        }

        /// <summary>Asks to recruit a <paramref name="source"/> quest npc.</summary>
        public CompanionRecruitResult TryRecruit(QuestCharacter source, int humanPartyCount, out CombatantModel companion)
        {
            companion = null;
            if (source == null) return CompanionRecruitResult.UnknownCompanion;
            return TryRecruit(source.Id, source.CharacterId, source.DisplayName, humanPartyCount, out companion);
        }

        /// <summary>Asks to recruit a room npc, resolving its model from its authored character id.</summary>
        public CompanionRecruitResult TryRecruit(RoomObject npc, int humanPartyCount, out CombatantModel companion)
        {
            companion = null;
            // The npc's id doubles as its display name, and its authored character id is resolved
            // before recruiting.
            if (npc == null || string.IsNullOrEmpty(npc.id)) return CompanionRecruitResult.UnknownCompanion;
            var characterId = ResolveCharacterId(npc.characterId);
            return TryRecruit(npc.id, characterId, npc.id, humanPartyCount, out companion);
        }

        /// <summary>
        /// Recruits <paramref name="companionId"/> and returns its model (the existing one on a repeat).
        /// </summary>
        private CombatantModel Recruit(string companionId, CharacterId characterId, string displayName)
        {
            if (string.IsNullOrEmpty(companionId)) return null;

            var id = SyntheticId(companionId);
            // A repeat returns the stored model instead of building a second one.
            if (companions.TryGetValue(id, out var existing)) return existing;

            // An empty display name falls back to the raw companion id.
            var companion = CreateModel(companionId, characterId, string.IsNullOrEmpty(displayName) ? companionId : displayName);
            companions[id] = companion;
            // Ally damage and restoration resolve by entity id, the same as Players and MCs.
            stats?.RegisterEntity(id, companion);
            Debug.Log($"[CompanionPartyManager] Recruited companion '{companionId}' as '{id}' (character {characterId}).");
            return companion;
        }

        /// <summary>Builds a fresh companion model from its character's players-side base stats.</summary>
        public static CombatantModel CreateModel(string companionId, CharacterId characterId, string name)
        {
            var model = CombatantCatalog.GetBase(characterId, Team.Players);
            model.Id = SyntheticId(companionId);
            model.CompanionId = companionId;
            model.Name = name;
            // Only fills actions when the base model has none, so authored action lists are kept.
            if (model.availableActions == null || model.availableActions.Count == 0)
            {
                model.availableActions = CombatantCatalog.GetAllActions(characterId);
            }

            return model;
        }

        /// <summary>
        /// Puts a restored model back under its entity id and stats, without raising anything.
        /// </summary>
        public void RestoreRecruited(CombatantModel model)
        {
            if (model == null || string.IsNullOrEmpty(model.Id)) return;
            // Overwrites any model already under this id, and OnRecruited is not raised.
            companions[model.Id] = model;
            stats?.RegisterEntity(model.Id, model);
        }

        /// <summary>Removes a companion so it leaves the scene and frees its seat.</summary>
        public CombatantModel Dismiss(string entityId)
        {
            if (string.IsNullOrEmpty(entityId) || !companions.TryGetValue(entityId, out var companion)) return null;
            // OnDismissed fires only after removal, so listeners see the seat already freed.
            companions.Remove(entityId);
            stats?.UnregisterEntity(entityId);
            OnDismissed?.Invoke(entityId);
            Debug.Log($"[CompanionPartyManager] Dismissed companion '{entityId}'.");
            return companion;
        }

        public void Clear()
        {
            // Keys are copied first so unregistering cannot disturb the enumeration.
            foreach (var id in new List<string>(companions.Keys))
            {
                stats?.UnregisterEntity(id);
            }
            // Clears silently: OnDismissed is not raised for these companions.
            companions.Clear();
        }
    }
}
