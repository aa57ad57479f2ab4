using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Composes the combat-round player roster from the party sources: no actor
/// state, no scene, no RPCs — inputs in, roster out.
///
/// Humans are always folded in unless they are still customizing. Companions
/// are folded in unless their character collides with a pending enemy; those
/// are reported for dismissal instead.
/// </summary>
public static class CombatPlayerRosterBuilder {

    /// <param name="isPendingJoiner">
    /// Players still customizing. They are reported in
    /// <see cref="PlayerRosterResult.PendingJoinerIds"/> instead of joining the roster.
    /// </param>
    public static PlayerRosterResult Build(
        IEnumerable<CombatantModel> humanPlayers,
        IReadOnlyDictionary<string, CombatantModel> companions,
        EnemyCombatant[] pendingEnemyCombatants,
        Func<CombatantModel, bool> isPendingJoiner = null) {

        // The set is built once so each companion check walks the enemy ids without rebuilding; a
        // null or empty enemy array yields an empty set, so no companion is ever dismissed.
        var hostileCatalogIds = BuildHostileCatalogIdSet(pendingEnemyCombatants);
        var roster = new List<CombatantModel>();
        var humans = new List<CombatantModel>();
        var companionRoster = new List<CombatantModel>();
        // These stay null until a first entry is added, so callers see null rather than an empty
        // list when nobody was left out.
        List<string> dismissals = null;
        List<string> joiners = null;

        if (humanPlayers != null) {
            foreach (var human in humanPlayers) {
                if (human == null) continue;
                // A null predicate means nobody counts as pending, so every non-null human joins
                // the roster.
                if (isPendingJoiner != null && isPendingJoiner(human)) {
                    (joiners ?? (joiners = new List<string>())).Add(human.Id);
                    continue;
                }
                // A human is never excluded from the fold.
                roster.Add(human);
                humans.Add(human);
            }
        }

        if (companions != null) {
            foreach (var companion in companions.Values) {
                if (companion == null) continue;
                // A hostile companion goes only to the dismissal list, never to the roster or the
                // companion list, so it cannot count toward the party size.
                if (IsCompanionHostile(companion, hostileCatalogIds)) {
                    // A companion that has since become an enemy fights FOR the
                    // enemy and must not be handed to the player roster.
                    (dismissals ?? (dismissals = new List<string>())).Add(companion.Id);
                    continue;
                }
                // Companions are appended after all humans, so the roster always lists humans
                // first.
                roster.Add(companion);
                companionRoster.Add(companion);
            }
        }

        return new PlayerRosterResult {
            PlayerModels = roster,
            HumanModels = humans,
            CompanionModels = companionRoster,
            CompanionIdsToDismiss = dismissals,
            PendingJoinerIds = joiners
        };
    }

    /// <summary>True when <paramref name="companion"/>'s character collides
    /// with an id already on the field as hostile (case-insensitive; player
    /// characters are excluded so a player who steps into an NPC seat is never
    /// misread as hostile to themself).</summary>
    public static bool IsCompanionHostile(
        CombatantModel companion,
        IReadOnlyCollection<string> hostileCatalogIds) {

        if (companion == null || hostileCatalogIds == null) return false;
        foreach (var hostile in hostileCatalogIds) {
            // Any single matching enemy id is enough; a companion with a player character never
            // matches, whatever the enemy ids are.
            if (IsOwnCombatant(companion.Character, hostile)) return true;
        }
        return false;
    }

    /// <summary>
    /// True iff <paramref name="combatantId"/> is this non-player character's
    /// own combatant: case-insensitive equal to <c>character.ToString()</c>.
    /// Player characters are excluded so a player who steps into an NPC seat
    /// isn't misread as the faction she just joined. The single source of this
    /// rule (used by both the hostile-companion guard and the quest-character
    /// link below).
    /// </summary>
    public static bool IsOwnCombatant(CharacterId character, string combatantId) {
        // An enemy with a null or empty id can never claim a character.
        if (string.IsNullOrEmpty(combatantId)) return false;
        // Player characters never qualify — a player who steps into an NPC seat
        // isn't misread as the faction she just joined or left.
        if (Array.IndexOf(PlayerCharacterRegistry.PlayerCharacters, character) >= 0) return false;
        return string.Equals(combatantId, character.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the quest-character id a party member (or a just-fought enemy)
    /// belongs to, or null when none is determinable — a player character, an
    /// unknown id, or no cast scope. Enemies that carry their
    /// <see cref="EnemyCombatant.QuestCharacterId"/> use it; otherwise fall back
    /// to the own-character match against the cast — trusting it only when it
    /// names exactly one member.
    /// </summary>
    public static string QuestCharacterIdOf(EnemyCombatant enemy, IEnumerable<QuestCharacter> livingSceneCast) {
        // An explicit quest character id wins even when the cast is null.
        if (!string.IsNullOrEmpty(enemy?.QuestCharacterId)) return enemy.QuestCharacterId;
        if (enemy == null || livingSceneCast == null) return null;
        string owner = null;
        foreach (var qc in livingSceneCast) {
            if (qc == null) continue;
            if (IsOwnCombatant(qc.CharacterId, enemy.Id)) {
                // Two different cast members matching the same enemy id count as ambiguous, so
                // nothing is linked; the same member listed twice still links.
                if (owner != null && owner != qc.Id) return null; // ambiguous → don't link
                owner = qc.Id;
            }
        }
        return owner;
    }

    private static HashSet<string> BuildHostileCatalogIdSet(EnemyCombatant[] pendingEnemyCombatants) {
        // OrdinalIgnoreCase matches the comparison in IsOwnCombatant.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (pendingEnemyCombatants == null) return set;
        foreach (var enemy in pendingEnemyCombatants) {
            if (!string.IsNullOrEmpty(enemy?.Id)) set.Add(enemy.Id);
        }
        return set;
    }

    public struct PlayerRosterResult {
        public List<CombatantModel> PlayerModels;
        public List<CombatantModel> HumanModels;
        public List<CombatantModel> CompanionModels;
        /// <summary>Companion ids whose characters collided with the enemy roster.</summary>
        public List<string> CompanionIdsToDismiss;
        /// <summary>Human players still mid-customize, left out of the roster.</summary>
        public List<string> PendingJoinerIds;

        /// <summary>The Balance size: alive humans + alive companions
        /// (dismissed and pending players are excluded).</summary>
        public int BalancePartySize {
            // Counted on each read, so a combatant who dies after the roster is built drops out of
            // the size.
            get {
                int n = 0;
                if (HumanModels != null)
                    foreach (var h in HumanModels) if (h != null && h.IsAlive) n++;
                if (CompanionModels != null)
                    foreach (var c in CompanionModels) if (c != null && c.IsAlive) n++;
                return n;
            }
        }
    }
}
