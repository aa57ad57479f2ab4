using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The stage-scene key a world-stage encounter's backdrop loads.
    /// </summary>
    public static class VoteCombatStageResolver
    {
        /// <summary>The Lion's Labyrinth hallway — the default arena stage.</summary>
        public const string DefaultStageKey = "LionsLabyrinthHallway";

        /// <summary>
        /// Combat-environment ids mapped to stage keys.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> CombatEnvironmentStages =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Default",     DefaultStageKey },
                { "WoodenRoom",  DefaultStageKey },
                { "PirateShip",  DefaultStageKey }
            };

        /// <summary>The environment id mapping — empty today.</summary>
        public static readonly IReadOnlyDictionary<string, string> EnvironmentStages =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The stage this host should load. Order: the first non-blank combat environment
        /// (if it is mapped), then the environment id, then <see cref="DefaultStageKey"/>.
        /// </summary>
        public static string Resolve(IReadOnlyList<string> combatEnvironments, string environmentId)
        {
            // Only the first non-blank entry counts. If it is not mapped, the loop stops and later
            // entries are never tried.
            if (combatEnvironments != null)
            {
                for (int i = 0; i < combatEnvironments.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(combatEnvironments[i])) continue;
                    // Entries are trimmed and matched without regard to case, so " woodenroom "
                    // maps to the default stage.
                    if (CombatEnvironmentStages.TryGetValue(combatEnvironments[i].Trim(), out string stage))
                        return stage;
                    break;
                }
            }

            // The environment id is used only when no combat environment matched. The id map is
            // empty, so this branch cannot match yet.
            if (!string.IsNullOrWhiteSpace(environmentId)
                && EnvironmentStages.TryGetValue(environmentId.Trim(), out string byId))
            {
                return byId;
            }

            return DefaultStageKey;
        }
    }
}
