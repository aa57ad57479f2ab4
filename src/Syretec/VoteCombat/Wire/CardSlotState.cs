namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// State of one vote slot on a card as the phones see it. Sent by name
    /// (<see cref="VoteCombatWireEnums.SlotStateToWire"/>), never by number.
    /// </summary>
    public enum CardSlotState
    {
        Open,
        Optional,
        Reserved,
        Filled,
    }
}
