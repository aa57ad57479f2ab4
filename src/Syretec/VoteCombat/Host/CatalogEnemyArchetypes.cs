using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Live <see cref="IEnemyCatalog"/> over <see cref="CombatantCatalog"/>: a catalog id resolves
    /// to its <see cref="EnemyArchetype"/> through the visual-type seam
    /// (<see cref="CombatantCatalog.GetCharacterIdForCombatant"/>). An id without a family falls
    /// back to bandits for player-class rigs and to beasts for everything else. Entries whose
    /// visual is None, Custom or in the hidden set are excluded from the whitelist.
    /// </summary>
    public sealed class CatalogEnemyArchetypes : IEnemyCatalog
    {
        /// <summary>Base family for an unclassified visual that is humanoid (player-class) shaped.</summary>
        private const string HumanoidFallbackFamily = "bandits";

        /// <summary>Base family for an unclassified visual that is creature shaped.</summary>
        private const string CreatureFallbackFamily = "beasts";

        /// <summary>
        /// Family definitions searched by FamilyOf; when the constructor gets null this is the
        /// shared VoteCardCatalog list.
        /// </summary>
        private readonly IReadOnlyList<EnemyFamilyDefinition> families;

        public CatalogEnemyArchetypes(IReadOnlyList<EnemyFamilyDefinition> families = null)
        {
            this.families = families ?? VoteCardCatalog.EnemyFamilies;
            // The whitelist is built once here, so catalog entries added later are not summonable
            // through this instance.
            WhitelistIds = BuildWhitelist();
        }

        /// <summary>Every catalog id the vote can summon (visible visuals only).</summary>
        public IReadOnlyList<string> WhitelistIds { get; }

        public bool TryGet(string catalogId, out EnemyArchetype archetype)
        {
            archetype = null;
            if (string.IsNullOrEmpty(catalogId)) return false;
            CombatantCatalogEntry entry = CombatantCatalog.GetBaseStats(catalogId);
            // A resolvable entry whose id is "None" is treated as absent, matching the whitelist
            // exclusion.
            if (entry == null || entry.id == "None") return false;
            CharacterId visual = CombatantCatalog.GetCharacterIdForCombatant(catalogId);
            EnemyFamilyDefinition family = VoteCombatEnemyFamilies.FamilyOf(families, catalogId);
            // Family name wins; only an id with no family falls back, by rig shape, to bandits or
            // beasts.
            string baseName = family != null
                ? family.Name
                : PlayerCharacterRegistry.IsPlayerClassRig(visual) ? HumanoidFallbackFamily : CreatureFallbackFamily;
            // The archetype carries the entry's own id, not the catalogId argument.
            archetype = new EnemyArchetype(entry.id, visual, baseName);
            return true;
        }

        /// <summary>
        /// Catalog ids eligible for a summon: every named entry other than "None" whose visual is
        /// an enemy visual.
        /// </summary>
        public static IReadOnlyList<string> BuildWhitelist()
        {
            var ids = new List<string>();
            foreach (CombatantCatalogEntry entry in CombatantCatalog.GetAll())
            {
                // Null entries, empty ids and the "None" placeholder are skipped before the visual
                // check.
                if (entry == null || string.IsNullOrEmpty(entry.id) || entry.id == "None") continue;
                if (IsEnemyVisual(entry.characterId)) ids.Add(entry.id);
            }
            return ids;
        }

        /// <summary>Visual types eligible for a summon whitelist (hidden types excluded).</summary>
        public static bool IsEnemyVisual(CharacterId visual)
        {
            // None and Custom are rejected explicitly, in addition to the hidden set.
            return visual != CharacterId.None
                && visual != CharacterId.Custom
                && !CharacterIdSets.Hidden.Contains(visual);
        }
    }
}
