namespace Syretec
{
    /// <summary>
    /// Everything needed to paint one execution-order portrait. ActorId is the
    /// identity key: portrait lookup and the active-turn match key on it.
    /// </summary>
    public readonly struct ExecutionOrderEntry
    {
        public readonly string ActorId;
        public readonly int Speed;
        public readonly CharacterId Character;
        public readonly Team Team;

        // Speed tint, pre-resolved relative to the base speed.
        public readonly SpeedTone Tone;
        // Pre-resolved name (player roster name or companion name). Null = use Team.
        public readonly string DisplayName;

        /// <summary>
        /// Tone defaults to Default and DisplayName to null, which paints the base-speed colour and
        /// falls back to Team naming.
        /// </summary>
        public ExecutionOrderEntry(string actorId, int speed, CharacterId character, Team team,
            SpeedTone tone = SpeedTone.Default, string displayName = null)
        {
            ActorId = actorId;
            Speed = speed;
            Character = character;
            Team = team;
            Tone = tone;
            DisplayName = displayName;
        }
    }

    /// <summary>
    /// Name rule: players show their roster name; companions and other teams
    /// get no name here and fall back to Team naming.
    /// </summary>
    public static class ExecutionOrderNaming
    {
        /// <summary>
        /// Pure name resolution given the already-known ownership and roster name.
        /// Kept pure for EditMode tests.
        /// </summary>
        public static string DisplayNameFor(
            Team team,
            string companionId,
            string rosterName)
        {
            // Only player-team actors without a companion id get a roster name; an empty roster
            // name also falls back to Team naming.
            if (team != Team.Players)
                return null;
            if (!string.IsNullOrEmpty(companionId))
                return null;
            return string.IsNullOrEmpty(rosterName) ? null : rosterName;
        }

        /// <summary>
        /// Runtime read from the roster. Returns null when the actor is
        /// unknown or the roster is absent, so callers fall back to Team naming.
        /// </summary>
        public static string RosterNameOrNull(
            System.Collections.Generic.IReadOnlyDictionary<string, Player> roster,
            string actorId)
        {
            if (roster == null || string.IsNullOrEmpty(actorId))
                return null;
            // A roster slot holding null is treated the same as an unknown actor.
            return roster.TryGetValue(actorId, out var player) && player != null
                ? player.Name
                : null;
        }
    }
}
