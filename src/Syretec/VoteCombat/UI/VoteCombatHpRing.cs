using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    public enum VoteCombatHpRingKind
    {
        /// <summary>No ring.</summary>
        None = 0,
        Alive = 1,
        Dead = 2
    }

    /// <summary>
    ///     One tile's HP ring, as data, read off a combatant snapshot.
    /// </summary>
    public sealed class VoteCombatHpRing
    {
        /// <summary>At or below this fraction of max HP the ring goes red.</summary>
        public const float CriticalFraction = 0.35f;

        /// <summary>At or above this fraction the ring goes green; strictly between, gold.</summary>
        public const float HealthyFraction = 0.65f;

        public static readonly VoteCombatHpRing None = new VoteCombatHpRing(VoteCombatHpRingKind.None, 0f);
        public static readonly VoteCombatHpRing Dead = new VoteCombatHpRing(VoteCombatHpRingKind.Dead, 0f);

        private VoteCombatHpRing(VoteCombatHpRingKind kind, float fraction, int hp = 0, int maxHp = 0)
        {
            Kind = kind;
            Fraction = fraction;
            Hp = hp;
            MaxHp = maxHp;
        }

        /// <summary>HP left; 0 for None/Dead.</summary>
        public int Hp { get; }

        /// <summary>Combatant max HP; 0 for None/Dead.</summary>
        public int MaxHp { get; }

        public VoteCombatHpRingKind Kind { get; }

        /// <summary>Fill fraction in [0,1]: 1 = full HP, 0 = empty; 0 for None/Dead.</summary>
        public float Fraction { get; }

        /// <summary>False only for <see cref="None" />: no ring at all.</summary>
        public bool IsShown => Kind != VoteCombatHpRingKind.None;

        public static VoteCombatHpRing Alive(int hp, int maxHp)
        {
            // A missing or zero max HP draws a full ring. For example hp 7 of 20 gives 0.35, which
            // reaches the critical band.
            var fraction = maxHp <= 0 ? 1f : (float)hp / maxHp;
            // Fraction, hp and max are clamped separately, so overheal shows a full ring while Hp
            // keeps its real value, and a negative hp reads as 0.
            return new VoteCombatHpRing(VoteCombatHpRingKind.Alive,
                fraction < 0f ? 0f : fraction > 1f ? 1f : fraction,
                hp < 0 ? 0 : hp,
                maxHp < 0 ? 0 : maxHp);
        }

        /// <summary>
        ///     A living combatant has a ring, a dead non-human a dead one, a dead human nothing.
        /// </summary>
        public static VoteCombatHpRing For(CombatantSnapshot combatant)
        {
            if (combatant == null)
                return None;
            if (!combatant.IsAlive)
                return combatant.IsHuman ? None : Dead;
            return Alive(combatant.Hp, combatant.MaxHp);
        }

        /// <summary>Which band a fill fraction falls in: green, gold, or red.</summary>
        public static VoteCombatHpBand BandOf(float fraction)
        {
            // Both bounds are inclusive and the critical test comes first, so 0.35 is red, 0.65 is
            // green and 0.5 is gold.
            if (fraction <= CriticalFraction)
                return VoteCombatHpBand.Critical;
            if (fraction >= HealthyFraction)
                return VoteCombatHpBand.Healthy;
            return VoteCombatHpBand.Wounded;
        }

        public override string ToString()
        {
            return Kind == VoteCombatHpRingKind.Alive
                ? $"Alive {Fraction:0.00}"
                : Kind.ToString();
        }
    }
}
