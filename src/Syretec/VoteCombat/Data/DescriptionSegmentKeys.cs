namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Parameter names a <see cref="DescriptionSegment"/> carries, as
    /// <see cref="VoteCardDescription"/> writes them and <see cref="VoteCardFaceComposer"/> reads them.
    /// </summary>
    public static class DescriptionSegmentKeys
    {
        public const string Action = "action";
        public const string Amount = "amount";
        public const string Dice = "dice";
        public const string NewName = "newName";
        public const string Roll = "roll";
        public const string Stat = "stat";
        public const string Status = "status";
        public const string Target = "target";
        public const string Turns = "turns";
    }
}
