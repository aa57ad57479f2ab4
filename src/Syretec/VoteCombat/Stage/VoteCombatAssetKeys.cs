namespace Syretec.VoteCombat.Stage
{
    // VoteCombatChoreographySource is declared once, in VoteCombatChoreographyResolver.cs.

    public enum VoteCombatShotKind
    {
        Overview,
        Group,
        Follow,
        Pan,
    }

}
