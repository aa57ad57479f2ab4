using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// What a quest is checked <em>against</em>: which environments, combatants and quest ids
    /// exist right now.
    /// </summary>
    /// <remarks>
    /// A quest that names a combatant id the running build cannot resolve would spawn nobody,
    /// so structural validity is not enough: every consumer must be able to ask "but does this
    /// exist here?". The checks are delegates, so the default context can be built before the
    /// catalogs finish loading.
    /// </remarks>
    public sealed class QuestValidationContext
    {
        /// <summary>Known environment ids (the catalog). Null checks nothing.</summary>
        public Func<string, bool> EnvironmentExists;

        /// <summary>Known combatant ids (the catalog). Null checks nothing.</summary>
        public Func<string, bool> CombatantExists;

        /// <summary>Ids no document may take.</summary>
        public ISet<string> ReservedQuestIds;

        /// <summary>Prefixes an ordinary document's id must use.</summary>
        public IReadOnlyList<string> AllowedIdPrefixes;

        /// <summary>Checks against the library as it exists in this build.</summary>
        public static QuestValidationContext CreateDefault()
        {
            return new QuestValidationContext
            {
                EnvironmentExists = id =>
                    EnvironmentCatalog.TryGet(id, out _) || id == "None" || id == "Tavern" || id == "Black",
                CombatantExists = id => CombatantCatalog.GetBaseStats(id, true) != null,
                ReservedQuestIds = new HashSet<string>(QuestId.All, StringComparer.Ordinal),
                AllowedIdPrefixes = new[] { "user.", "workshop." },
            };
        }

        /// <summary>
        /// The default checks, with ids in the <c>creator.</c> namespace that shipped creator
        /// quests use.
        /// </summary>
        public static QuestValidationContext CreateForShippedCreatorQuests()
        {
            QuestValidationContext context = CreateDefault();
            // This replaces the prefixes rather than adding to them, so user. and workshop. ids no
            // longer pass here.
            context.AllowedIdPrefixes = new[] { "creator." };
            return context;
        }
    }
}
