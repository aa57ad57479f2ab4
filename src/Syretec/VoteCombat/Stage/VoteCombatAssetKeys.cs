namespace Syretec.VoteCombat.Stage
{
    public enum VoteCombatChoreographySource
    {
        CharacterPick,
        CardDefault,
        CardAction,
        KindDefault,
    }

    public enum VoteCombatShotKind
    {
        Overview,
        Group,
        Follow,
        Pan,
    }

}
