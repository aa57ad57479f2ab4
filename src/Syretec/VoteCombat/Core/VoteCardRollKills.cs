namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Which roll-extreme kills a card's dice magnitude carries; the executor applies one only
    /// when the cast's <see cref="MagnitudeResolution"/> also reports the extreme was rolled.
    /// </summary>
    public static class VoteCardRollKills
    {
        /// <summary>A top roll of the card's dice kills its targets.</summary>
        public static bool ImplementsMaxRollKill(this VoteCardDefinition card) =>
            card?.Magnitude != null && card.Magnitude.Kind == MagnitudeSourceKind.Dice && card.Magnitude.KillOnMaxRoll;

        /// <summary>A bottom roll of the card's dice kills its own voters.</summary>
        public static bool FacesProduceAKill(this VoteCardDefinition card) =>
            card?.Magnitude != null && card.Magnitude.Kind == MagnitudeSourceKind.Dice && card.Magnitude.KillVotersOnMinRoll;
    }
}
