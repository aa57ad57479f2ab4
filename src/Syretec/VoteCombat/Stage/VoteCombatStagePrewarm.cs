using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The stage's prewarm fan: the parallel prefab/cache loads that come before the port's
    /// fallible build steps, so the first encounter hitches less. Not a ready proof — every
    /// fallible step still checks its own registry after the fan settles.
    /// </summary>
    public static class VoteCombatStagePrewarm
    {
        /// <summary>
        /// The two stage-owned prefabs come first, then the dressing prefabs in their own order
        /// with duplicates dropped.
        /// </summary>
        static IReadOnlyList<string> BuildSharedPrefabFields()
        {
            List<string> fields = new List<string>
            {
                "Shared/VoteCombatLootHeap",
                "Shared/VoteCombatArenaFloor"
            };

            foreach (string field in VoteCombatArenaDressing.PrefabFields)
            {
                if (fields.Contains(field)) continue;
                fields.Add(field);
            }

            return fields;
        }

        /// <summary>
        /// Independent fan: the shared prefabs, every design prefab the arena dresses with,
        /// the encounter's character rigs, icons, VFX and the UI kit. A failed entry is logged
        /// and the rest loads on first use.
        /// </summary>
        public static async Task PrewarmAsync(IEnumerable<CharacterId> enemyCharacters)
        {
            // The list is built before the try, so a service that throws while starting its load
            // escapes the catch; only failures that surface while awaiting are logged.
            List<Task> tasks = new List<Task>
            {
                GridPrefabService.Instance.PreloadCharacterVisualAsync(),
                GridPrefabService.Instance.PreloadModularTilesAsync(),
                GridPrefabService.Instance.PreloadSharedPrefabsAsync(SharedPrefabFields),
                // The enemy character set plus the pseudo-rigs the encounter adds.
                CharacterPrefabAddressableService.Instance.PreloadCharactersAsync(
                    CharactersToWarm(enemyCharacters, GameSettings.EnableDrawing)),
                StatusIconAddressableService.Instance.PreloadAsync(),
                StatIconAddressableService.Instance.PreloadAsync(),
                GridCreaturePoof.WarmAsync(),
                VfxPrefabAddressableService.Instance.PreloadKeysAsync(VoteCombatChoreographer.VfxKeys),
                ItemIconAddressableService.Instance.GetOrLoadIconAsync("Gold"),
                VoteCombatUiKitService.Instance.PreloadAsync()
            };

            try
            {
                // Runs before the await; if it throws, WhenAll is never awaited and the warning is
                // logged.
                PortraitSpriteLibrary.PreloadAll();

                // WhenAll waits for every task, but the catch sees only the first exception.
                await Task.WhenAll(tasks);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[VoteCombatStage] prewarm incomplete (the rest loads on first use): "
                                             + e.Message);
            }
        }

        /// <summary>
        /// Which character rigs the prewarm fan loads: every enemy combatant the encounter
        /// will put on the board, plus `Ghost`, and `Custom` only while drawings are on.
        /// Deduplicated and never `None`.
        /// </summary>
        public static IReadOnlyList<CharacterId> CharactersToWarm(
            IEnumerable<CharacterId> enemyCharacters,
            bool drawingsEnabled)
        {
            List<CharacterId> characters = new List<CharacterId>();
            if (enemyCharacters != null)
            {
                foreach (CharacterId id in enemyCharacters) AddDistinct(characters, id);
            }

            // Ghost is always warmed, even when the enemy list is null or empty.
            AddDistinct(characters, CharacterId.Ghost);
            if (drawingsEnabled) AddDistinct(characters, CharacterId.Custom);
            return characters;
        }

        static void AddDistinct(List<CharacterId> list, CharacterId id)
        {
            // List.Contains keeps insertion order, which is fine for these short lists.
            if (id == CharacterId.None || list.Contains(id)) return;
            list.Add(id);
        }

        /// <summary>
        /// Computed once at type initialisation, so every caller shares the same list.
        /// </summary>
        public static IReadOnlyList<string> SharedPrefabFields { get; } = BuildSharedPrefabFields();
    }
}
