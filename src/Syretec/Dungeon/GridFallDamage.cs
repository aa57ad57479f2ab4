using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Fall damage when an entity drops more <see cref="GridElevation"/> levels than
    /// the safe threshold. Dead, flying or invincible bodies take none.
    /// </summary>
    public sealed class GridFallDamage
    {
        private readonly StatsService _stats;

        public GridFallDamage(StatsService stats) => _stats = stats;

        /// <summary>
        /// A null or dead body, a flyer or an invincible body takes no damage; otherwise the amount
        /// comes from GridElevation.
        /// </summary>
        public static int DamageFor(CombatantModel body, bool flies, int dropLevels, int safeLevels)
        {
            if ((body == null || !body.IsAlive) || flies)
                return 0;
            if (body.HasStatus(StatusAilmentType.Invincible))
                return 0;
            return GridElevation.FallDamage(dropLevels, safeLevels);
        }

        /// <returns>HP lost, or 0 if safe / immune / flying.</returns>
        public int Apply(GridLogic logic, string entityId, int dropLevels, int safeLevels)
        {
            // Without a stats service or an entity id nothing can be damaged.
            if (_stats == null || string.IsNullOrEmpty(entityId))
                return 0;

            var body = _stats.Get(entityId);
            // A null logic means the entity is treated as not flying.
            bool flies = logic != null && logic.IsFlying(entityId);
            int dmg = DamageFor(body, flies, dropLevels, safeLevels);
            // Damage is applied and logged only when positive.
            if (dmg <= 0)
                return 0;

            _stats.ApplyDamage(entityId, dmg);
            Debug.Log($"[GridFallDamage] {entityId} fell {dropLevels} levels and takes {dmg} damage");
            return dmg;
        }
    }
}
