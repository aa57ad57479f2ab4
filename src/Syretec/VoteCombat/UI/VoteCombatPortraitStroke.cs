namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Holds on the portrait stroke shared by every card that draws portrait stickers: each card
    /// takes one when built and lets it go when disposed.
    /// </summary>
    public static class VoteCombatPortraitStroke
    {
        private static int holds;

        /// <summary>Cards currently holding the shared stroke.</summary>
        public static int Holds => holds;

        public static void Hold()
        {
            holds++;
        }

        /// <summary>Releases one hold; never drops below zero.</summary>
        public static void Let()
        {
            if (holds > 0) holds--;
        }
    }
}
