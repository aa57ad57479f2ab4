namespace Syretec
{
    /// <summary>
    /// The seam a combat effect lands through. Methods take an entity id, not an object: the sink
    /// resolves it.
    /// </summary>
    public interface IEffectSink
    {
        /// <summary>
        /// Each call names the entity by id. The sink looks it up, so effects never hold onto
        /// combatant objects.
        /// </summary>
        void ApplyDamage(string entityId, int amount);
        void ApplyKill(string entityId);
        void ApplyHeal(string entityId, int amount);
        /// <summary>
        /// sourceId records who caused the status, and duration sets how long it lasts.
        /// </summary>
        void ApplyStatus(string entityId, StatusAilmentType type, int duration, string sourceId);
        /// <summary>
        /// The delta is signed, so negative values lower the stat.
        /// </summary>
        void ApplyStatDelta(string entityId, CharacterStat stat, int delta);
        void GrantSkillProficiency(string entityId, string skill);
    }
}
