namespace Syretec.VoteCombat.Core {
    /// <summary>
    /// Reports one combatant's death: who died, whether gold goes to the pile, and whether a Ghost
    /// took over.
    /// </summary>
    public sealed class DeathNotice {
        public DeathNotice(string combatantId,
                           bool isHuman,
                           int goldToPile,
                           bool becameGhost,
                           bool changed) {
            CombatantId = combatantId;
            IsHuman = isHuman;
            GoldToPile = goldToPile;
            BecameGhost = becameGhost;
            Changed = changed;
        }

        /// <summary>Player id, or combat id for an enemy.</summary>
        public string CombatantId { get; }

        /// <summary>True for players -- they go Member -> Ghost first. Enemies
        /// are simply dead on their first wipe-out.</summary>
        public bool IsHuman { get; }

        /// <summary>Player death also sweeps the fallen's gold pile in full -- always.</summary>
        public int GoldToPile { get; }

        /// <summary>A Member went down; the Ghost behind them stands up. What's
        /// carried and worn on the fallen does NOT pass -- nothing passes.</summary>
        public bool BecameGhost { get; }

        /// <summary>False for a Ghost's funeral, or a second death on the same enemy.</summary>
        public bool Changed { get; }

        /// <summary>
        /// Shared empty notice with a null id, zero gold and Changed false; use it instead of null
        /// when nothing died.
        /// </summary>
        public static readonly DeathNotice None = new DeathNotice(null, false, 0, false, false);
    }
}
