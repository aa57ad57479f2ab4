using Syretec;
using Syretec.Dungeon;
using Syretec.Dungeon.Save;

/// <summary>
/// The host's session-level state, as the grid manager reads and writes it.
/// </summary>
public interface IGridRunContext
{
    /// <summary>The running session is a downloaded pack.</summary>
    bool IsDlcPack { get; }
    /// <summary>A run is under way.</summary>
    bool IsGridRunActive { get; }
    /// <summary>The downloaded pack's game folder.</summary>
    string GameCode { get; }
    DlcGameManager DlcGameManager { get; }
    /// <summary>The save a resume handed over; null once consumed, or when there is none.</summary>
    DlcSaveData PendingResumeSave { get; }
    /// <summary>
    /// Call this once the save has been read. PendingResumeSave then returns null, so a resume save
    /// is applied only once.
    /// </summary>
    void ConsumePendingResumeSave();

    CharacterRosterManager CharacterRoster { get; }
    ItemsManager ItemsManager { get; }
    PartyInventory PartyInventory { get; }
    PartyKarma Karma { get; }
    /// <summary>
    /// This is read-only here; the host owns the count.
    /// </summary>
    int CampsConsumed { get; }

    PlayerInventoryService PlayerInventory { get; }
}
