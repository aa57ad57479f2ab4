/*
 * Returns Dice for every skill check, whatever the check holds.
 */
namespace Syretec
{
    public static class SkillGameSelector
    {
        public static SkillGameType Choose(SkillCheck skillCheck)
        {
            return SkillGameType.Dice;
        }
    }
}
