namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Who a rename effect renames, as the recipient its <see cref="CardEffectSpec.To"/> holds:
    /// a rename aimed at the player goes to the card's picked target.
    /// </summary>
    public static class RenameTarget
    {
        public const EffectRecipient Player = EffectRecipient.Target;
    }
}
