/*
 * Icon, arrow and tone choices for drawing a vote card's face.
 */
namespace Syretec.VoteCombat.Data
{
    public enum VoteCardFaceIcon
    {
        Sword,
        Dice,
        Strength,
        Wisdom,
        Speed,
        Charm,
        Heart,
        Coin,
        Chest,
        Skull,
        Stun,
        Poison,
        Weak,
        Strong,
        Shield,
        Run,
        Sparkle,
        Star,
    }

    public enum VoteCardFaceArrow
    {
        /// <summary>
        /// None is 0, so an unset arrow is None.
        /// </summary>
        None,
        Red,
        Yellow,
        Purple,
    }

    public enum VoteCardFaceTone
    {
        /// <summary>
        /// Neutral is 0 and so the value of an unset tone.
        /// </summary>
        Neutral,
        Damage,
        Heal,
        Gold,
        Stat,
        Status,
    }
}
