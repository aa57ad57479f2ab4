using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>
    /// Pure stats bootstrap/join semantics shared by scene entry, creation acceptance and
    /// late join. It resolves stats from the precedence chain and registers/binds the
    /// StatsService model.
    /// </summary>
    public static class PlayerStatsBootstrap
    {
        /// <summary>
        /// True when this seat still needs the stats bootstrap: a valid character with
        /// maxHp not yet positive. Null/no-character seats return false.
        /// </summary>
        public static bool NeedsBootstrap(Player player)
        {
            if (player == null) return false;
            if (player.Character == CharacterId.None) return false;
            // A character with maxHp zero or negative counts as not yet set up; a seat with a
            // positive maxHp is never re-bootstrapped.
            return player.maxHp <= 0;
        }

        /// <summary>
        /// Base stats from CombatantCatalog, zeros if the catalog carries no entry.
        /// </summary>
        public static CharacterStats ResolveCatalogStats(CharacterId characterId)
        {
            var catalogEntry = CombatantCatalog.GetBaseStats(characterId);
            var stats = new CharacterStats();
            // Every enum member is written, so a stat the catalog lacks ends up explicitly 0
            // rather than left at a default.
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
                stats.SetStat(stat, catalogEntry != null ? catalogEntry.GetStat(stat) : 0);
            return stats;
        }

        /// <summary>
        /// Applies accepted full stats for <paramref name="playerId"/> into StatsService and
        /// points Player.Stats at that object.
        /// </summary>
        public static void ApplyAcceptedStatsAndBind(StatsService statsService, PlayerStatsBinder binder,
            string playerId, Player player, CharacterStats stats)
        {
            if (statsService == null || string.IsNullOrEmpty(playerId)
                || player == null || stats == null) return;

            // An existing model is kept, not replaced, so modifiers and statuses already on it
            // survive acceptance.
            if (!statsService.HasEntity(playerId))
                statsService.RegisterEntity(playerId, player);

            // Player.Stats shares the same object handed in; later changes to that object show up
            // on the player too.
            player.Stats = stats;
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
                statsService.SetBaseStat(playerId, stat, stats.GetStat(stat));

            // Sets HP to the Health stat after every base stat is applied, so maxHp already
            // reflects it; SetHp clamps to maxHp.
            statsService.SetHp(playerId, stats.GetStat(CharacterStat.Health));
            // Binding last means the initial write holds the finished stats and HP rather than the
            // half-applied state.
            binder?.BindPlayer(playerId);
        }

        /// <summary>
        /// Resolves this player's stats through precedence: persisted base stats → roster →
        /// catalog.
        /// </summary>
        private static async Task<(CharacterStats stats, int? savedHp)> ResolveStatsAsync(
            IPlayerStatsPersistence persistence, CharacterRosterManager characterRoster,
            string playerId, Player player)
        {
            CharacterStats stats = null;
            int? savedHp = null;

            if (persistence != null)
            {
                try
                {
                    // A read failure is treated like no saved data, and resolution falls through
                    // to roster then catalog.
                    stats = await persistence.ReadBaseStats(playerId);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[PlayerStatsBootstrap] ReadBaseStats failed for {playerId}: {e.Message}");
                }
            }

            // Roster rehydrate: reuse the saved stats instead of zeroing.
            if (stats == null && characterRoster != null)
            {
                // The roster is looked up by character id as a string, not by player id.
                var saved = characterRoster.FindByCharacterId(player.Character.ToString());
                if (saved != null && saved.HasSavedStats)
                {
                    stats = saved.ToCharacterStats();
                    // Saved HP is only returned from the roster branch; persisted base stats and
                    // catalog stats give no HP.
                    savedHp = saved.hp;
                }
            }

            if (stats == null)
                stats = ResolveCatalogStats(player.Character);

            return (stats, savedHp);
        }

        /// <summary>
        /// Entry/scene bootstrap: resolves the stats chain for a seat that needs it and
        /// restores a saved HP when the roster provided one.
        /// </summary>
        public static async Task<bool> EnsureBootstrappedAsync(StatsService statsService,
            PlayerStatsBinder binder, IPlayerStatsPersistence persistence,
            CharacterRosterManager characterRoster, string playerId, Player player)
        {
            if (!NeedsBootstrap(player)) return false;

            var resolved = await ResolveStatsAsync(persistence, characterRoster, playerId, player);
            var stats = resolved.stats;
            int? savedHp = resolved.savedHp;

            ApplyAcceptedStatsAndBind(statsService, binder, playerId, player, stats);
            // Applied after ApplyAcceptedStatsAndBind so it overrides the full-health default;
            // SetHp still clamps it, e.g. saved 30 with maxHp 20 gives 20.
            if (savedHp.HasValue)
                statsService.SetHp(playerId, savedHp.Value);

            return true;
        }

        /// <summary>
        /// Submitted base stats from a creation result payload, or null when absent/invalid
        /// (caller falls back to catalog).
        /// </summary>
        public static CharacterStats ParseSubmittedBaseStats(Dictionary<string, object> submittedBase)
        {
            if (submittedBase == null) return null;
            var stats = new CharacterStats();
            bool any = false;
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
            {
                // Keys are matched by the enum name exactly as ToString returns it.
                if (submittedBase.TryGetValue(stat.ToString(), out var value) && value != null)
                {
                    // A value that fails conversion is skipped and stays 0; "any" only needs one
                    // good stat, so a partial payload zeroes the rest instead of falling back to
                    // the catalog.
                    try { stats.SetStat(stat, Convert.ToInt32(value)); any = true; }
                    catch (Exception) { }
                }
            }
            return any ? stats : null;
        }

        /// <summary>
        /// Creation acceptance path: submitted → catalog. Synchronous.
        /// </summary>
        public static void ApplyCreationAccepted(StatsService statsService, PlayerStatsBinder binder,
            string playerId, Player player, Dictionary<string, object> submittedBase)
        {
            if (player == null) return;
            // Creation never consults persistence or roster, only the submitted payload or the
            // catalog.
            var stats = ParseSubmittedBaseStats(submittedBase)
                        ?? ResolveCatalogStats(player.Character);
            ApplyAcceptedStatsAndBind(statsService, binder, playerId, player, stats);
        }

        /// <summary>
        /// Late-join acceptance: submitted → persisted base → roster → catalog, then
        /// applies any saved combatant data from the roster.
        /// </summary>
        public static async Task ApplyLateJoinAcceptedAsync(StatsService statsService,
            PlayerStatsBinder binder, IPlayerStatsPersistence persistence,
            CharacterRosterManager characterRoster, string playerId, Player player,
            Dictionary<string, object> submittedBase)
        {
            if (statsService == null || string.IsNullOrEmpty(playerId) || player == null) return;

            var stats = ParseSubmittedBaseStats(submittedBase);
            if (stats == null)
            {
                var resolved = await ResolveStatsAsync(persistence, characterRoster, playerId, player);
                stats = resolved.stats;
            }

            ApplyAcceptedStatsAndBind(statsService, binder, playerId, player, stats);

            // Roster combatant data is applied whenever present, even when the submitted stats won
            // over the roster's stats.
            var saved = characterRoster?.FindByCharacterId(player.Character.ToString());
            if (saved != null && saved.HasSavedStats)
                Dungeon.Save.DlcSaveRestore.ApplySavedCombatant(statsService, playerId, saved);
        }
    }
}
