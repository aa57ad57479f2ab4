/*
 * Restores saved combat stats onto StatsService entities after a load. ApplyCharacterStats matches
 * each live player to a saved character by character id and registers the player with StatsService
 * when it has no entry yet. ApplyCompanionStats rebuilds each saved companion through
 * CompanionPartyManager and restores it as recruited. Both then go through ApplySavedCombatant,
 * which writes every base stat, hp, statuses and injuries, and both return how many entries they
 * applied.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Applies saved player/character and companion stats to existing StatsService rows.
    /// </summary>
    public static class DlcSaveRestore
    {
        public static int ApplyCharacterStats(StatsService stats,
                                              IReadOnlyDictionary<string, Player> players,
                                              IReadOnlyList<DlcSavedCharacter> savedCharacters)
        {
            if (stats == null || players == null || savedCharacters == null) return 0;

            // Indexing by characterId makes each player lookup a single dictionary hit; if two
            // saved entries share an id, the later one wins because the indexer overwrites.
            var byCharacterId = new Dictionary<string, DlcSavedCharacter>();
            foreach (var sc in savedCharacters)
            {
                if (sc == null || string.IsNullOrEmpty(sc.characterId)) continue;
                byCharacterId[sc.characterId] = sc;
            }
            if (byCharacterId.Count == 0) return 0;

            var applied = 0;
            foreach (var kvp in players)
            {
                var playerId = kvp.Key;
                var player   = kvp.Value;
                // Players with no character chosen are skipped, and two players on the same
                // character would both receive that one saved entry.
                if (player == null || player.Character == CharacterId.None) continue;

                // The saved characterId must equal the enum member's name exactly, so a player on
                // CharacterId.Paladin matches only the key "Paladin".
                var charKey = player.Character.ToString();
                if (!byCharacterId.TryGetValue(charKey, out var saved) || !saved.HasSavedStats) continue;

                // ApplySavedCombatant writes into an existing entity, so a missing one is
                // registered first.
                if (!stats.HasEntity(playerId))
                    stats.RegisterEntity(playerId, player);

                ApplySavedCombatant(stats, playerId, saved);
                player.Score = saved.score;
                applied++;
            }
            return applied;
        }

        public static int ApplyCompanionStats(StatsService stats,
                                              CompanionPartyManager companions,
                                              IReadOnlyList<DlcSavedCompanion> savedCompanions)
        {
            if (stats == null || companions == null || savedCompanions == null) return 0;

            var applied = 0;
            foreach (var saved in savedCompanions)
            {
                if (saved == null || string.IsNullOrEmpty(saved.companionId) || !saved.HasSavedStats)
                    continue;

                // Character and name are resolved before the model is built because CreateModel
                // takes both, and the stats are then keyed by the model's Id rather than by
                // companionId.
                CharacterId resolvedCharacter = RestoredCharacter(saved);
                var displayName = RestoredName(saved);
                var model = CompanionPartyManager.CreateModel(saved.companionId, resolvedCharacter, displayName);
                var entityId = model.Id;

                companions.RestoreRecruited(model);
                ApplySavedCombatant(stats, entityId, saved);
                applied++;
            }
            return applied;
        }

        /// <summary>
        /// Resolves the roster character for a saved companion, falling back to
        /// retired character stand-ins.
        /// </summary>
        private static CharacterId RestoredCharacter(DlcSavedCompanion saved)
        {
            // This companionId is fixed to Paladin before any parsing, whatever characterId the
            // save holds.
            if (saved.companionId == "sir_robin")
                return CharacterId.Paladin;

            // Enum.TryParse is case-sensitive here and also accepts numeric strings; a null
            // characterId simply fails and falls through.
            if (Enum.TryParse(saved.characterId, out CharacterId c))
                return c;

            if (RetiredCharacterIds.TryGetCharacterStandIn(saved.characterId, out var standIn))
                return standIn;

            return CharacterId.None;
        }

        /// <summary>
        /// Name to construct the restored <see cref="Player"/> with.
        /// Keyed on the companionId.
        /// </summary>
        private static string RestoredName(DlcSavedCompanion saved)
        {
            switch (saved.companionId)
            {
                case "prison_doug":
                    return Localization.T("lions-labyrinth.prison.doug.name");
                case "prison_mimic":
                    return Localization.T("lions-labyrinth.prison.mimic.name");
                case "sir_robin":
                    return Localization.T("dialogues.labyrinth.sirRobin.name");
                case "beggar":
                    return Localization.T("dialogues.startingRoom.beggar.name");
            }
            // Other companions use the saved displayName, or the companionId when displayName is
            // null or empty.
            return string.IsNullOrEmpty(saved.displayName) ? saved.companionId : saved.displayName;
        }

        public static void ApplySavedCombatant(StatsService stats, string entityId, DlcSavedCombatant saved)
        {
            CharacterStats restoredStats = saved.ToCharacterStats();

            // Every CharacterStat enum value is copied from the rebuilt stats, with one
            // SetBaseStat call each.
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
                stats.SetBaseStat(entityId, stat, restoredStats.GetStat(stat));

            stats.SetHp(entityId, saved.hp);
            // Statuses go through a lazy sequence, so they are only built when that sequence is
            // read.
            stats.ReplaceStatuses(entityId, BuildStatusEffects(saved.statuses));
            stats.SetInjuries(entityId, saved.injuries);
        }

        private static IEnumerable<StatusEffect> BuildStatusEffects(IReadOnlyList<StatusEffectSnapshot> snapshots)
        {
            // A null list yields an empty sequence and null entries are dropped, so restoring
            // never sees a null effect.
            if (snapshots == null) yield break;
            foreach (var snapshot in snapshots)
            {
                if (snapshot == null) continue;
                yield return new StatusEffect(snapshot.type, snapshot.remainingDuration);
            }
        }
    }
}
