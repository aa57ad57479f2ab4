namespace Syretec
{
    public static class GridActionEffect
    {
        /// <summary>
        /// Wire values for grid action effects and movement.
        /// </summary>
        public const string RevealHidden = "revealHidden";
        public const string Withdraw = "withdraw";
    }

    public static class GridActionMovement
    {
        public const string Jump = "jump";
    }
}
