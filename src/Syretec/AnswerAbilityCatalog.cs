namespace Syretec
{
    using System.Collections.Generic;

    /// <summary>
    /// Resolves answer abilities: a name that parses as an <see cref="Action"/> or
    /// <see cref="Tongue"/> keeps its ability there; anything else is unknown.
    /// </summary>
    public static class AnswerAbilityCatalog
    {
        /// <summary>
        /// <paramref name="id"/> as the floor knows it: the colour it is printed
        /// in and its uses per run. Null for an unknown id.
        /// </summary>
        public static AnswerAbility Resolve(string id)
        {
            // Actions are checked before Tongues, so an id known to both resolves as an Action.
            if (string.IsNullOrEmpty(id)) return null;

            var action = ActionCatalog.Get(id);
            // An Action that is not marked as an answer ability does not fall through to the
            // Tongue lookup; a Tongue with the same id is still tried.
            if (action != null && action.IsAnswerAbility)
                return new AnswerAbility
                {
                    Id = action.id,
                    Kind = AnswerAbilityKind.Action,
                    UsesPerRun = action.HasUnlimitedQuestUses ? 0 : action.questUses,
                    QuestEffect = action.questEffect ?? string.Empty,
                    TextColorHex = null, // an Action's colour is looked up from its quest colour
                };

            var tongue = TongueCatalog.Get(id);
            if (tongue != null)
                return new AnswerAbility
                {
                    Id = tongue.id,
                    Kind = AnswerAbilityKind.Tongue,
                    UsesPerRun = tongue.HasUnlimitedQuestUses ? 0 : tongue.QuestUsesPerRun,
                    QuestEffect = tongue.questEffect ?? string.Empty,
                    TextColorHex = tongue.color,
                };

            return null;
        }

        /// <summary>The badges written in <paramref name="characterId"/>'s <c>answerAbilities</c>, each with the level that unlocks it.</summary>
        public static List<AnswerAbility> ForCharacter(CharacterId characterId)
        {
            var found = new List<AnswerAbility>();
            // The default character returns an empty list without looking up stats.
            if (characterId == default(CharacterId)) return found; // the default character has no hand

            var stats = CombatantCatalog.GetBaseStats(characterId.ToString(), false);
            if (stats?.answerAbilities == null) return found;

            // Ordinal matching on the resolved id; pools run lowest level first, so the first
            // level seen for an ability is its unlock level.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var (level, ids) in CombatantCatalogEntry.PoolsByLevelAscending(stats.answerAbilities))
                foreach (var id in ids)
                {
                    var ability = Resolve(id);
                    if (ability != null && seen.Add(ability.Id))
                    {
                        // The lowest level at which answerAbilities names it.
                        ability.UnlockLevel = level;
                        found.Add(ability);
                    }
                }

            return found;
        }

        /// <summary>Whether <paramref name="characterId"/>'s written hand offers <paramref name="abilityId"/>.</summary>
        public static bool IsAvailableTo(CharacterId characterId, string abilityId)
        {
            if (string.IsNullOrEmpty(abilityId)) return false;
            // Rebuilds the whole hand on every call; level is not checked here.
            foreach (var ability in ForCharacter(characterId))
                if (ability.Id == abilityId) return true;
            return false;
        }
    }
}
