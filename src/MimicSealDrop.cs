using System.Collections.Generic;
using Syretec;

/// <summary>
/// The Roaring Seal of the Mimic-Bread Harvest room. A combat bearer is armed with a single seal
/// drop (<see cref="ArmBearer"/>), and the room carries a hidden starter seal pickup at its centre.
/// Once the ledger records the section's seal as granted or forfeited, <see cref="Apply"/> strips
/// both from the room so the seal cannot be collected twice.
/// </summary>
public static class MimicSealDrop
{
  public const string SealPickupId = "mimic_seal";
  public const string SealPickupPrefab = "Shared/ItemPile";

  /// <summary>Whole-room gate: strip a decided section, otherwise make sure the starter seal pickup exists.</summary>
  public static void Apply(RoomData roomData, GridExplorationContext context)
  {
    if (roomData == null) return;
    // Later steps add to this list, so a null list is replaced by an empty one first.
    roomData.objects ??= new List<RoomObject>();
    // A decided section returns right after stripping, so the starter pickup is never added back
    // after the seal was taken or forfeited.
    if (IsSealResolved(roomData, context)) { StripSeal(roomData); return; }
    EnsurePickupAuthoring(roomData);
  }

  /// <summary>True once the ledger records the section's seal as granted or forfeited.</summary>
  public static bool IsSealResolved(RoomData roomData, GridExplorationContext context)
  {
    // With no game or no memory the seal counts as unresolved, so the room keeps its seal until a
    // ledger is available.
    GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
    if (memory == null) return false;
    string sectionId = SectionId(roomData, context);
    return RoaringSealLedger.IsGranted(memory, sectionId)
      || RoaringSealLedger.IsForfeited(memory, sectionId);
  }

  /// <summary>
  /// Uses the same section id as IsSealResolved, so a grant recorded here is found on the next
  /// Apply.
  /// </summary>
  public static void RecordGranted(RoomData roomData, GridExplorationContext context)
  {
    RoaringSealLedger.RecordGranted(context?.Game?.SkillCheckMemory, SectionId(roomData, context));
  }

  public static void RecordForfeited(RoomData roomData, GridExplorationContext context)
  {
    RoaringSealLedger.RecordForfeited(context?.Game?.SkillCheckMemory, SectionId(roomData, context));
  }

  /// <summary>Give a combat bearer its one drop: the pocketed seal. Idempotent per call.</summary>
  public static void ArmBearer(RoomObject mimic)
  {
    if (mimic == null) return;
    mimic.drops ??= new List<RoomObjectDrop>();
    // A second call finds the existing seal drop and returns, so a bearer never carries two seals.
    if (mimic.drops.Exists(d => d?.id == SealPickupId)) return;
    mimic.drops.Add(new RoomObjectDrop
    {
      id = SealPickupId,
      type = "pickup",
      prefab = SealPickupPrefab
    });
  }

  /// <summary>Does this room object carry the armed seal drop.</summary>
  public static bool CarriesSeal(RoomObject obj)
  {
    return obj?.drops != null && obj.drops.Exists(d => d?.id == SealPickupId);
  }

  /// <summary>Vanish the seal from the world: every seal drop entry empties, and the starter
  /// seal pickup goes with it.</summary>
  public static void StripSeal(RoomData roomData)
  {
    if (roomData?.objects == null) return;
    // Only the seal entries are removed from each drop list; a bearer's other drops stay.
    foreach (RoomObject obj in roomData.objects) obj?.drops?.RemoveAll(d => d?.id == SealPickupId);
    // This removes the starter pickup object, which shares the seal's id; bearers keep their own
    // ids and stay in the room.
    roomData.objects.RemoveAll(o => o?.id == SealPickupId);
  }

  private static string SectionId(RoomData roomData, GridExplorationContext context)
  {
    // The current section id wins over the room id, so rooms that share a layout but sit in
    // different sections keep separate ledger entries.
    return context?.Game?.DlcGameManager?.CurrentSectionId ?? roomData?.roomId;
  }

  /// <summary>Ship the starter's hidden pickup object once (one seal item, pickup action); idempotent.</summary>
  private static void EnsurePickupAuthoring(RoomData roomData)
  {
    // Looking up by id keeps this idempotent, so repeated Apply calls never stack pickups.
    if (roomData.GetObject(SealPickupId) != null) return;
    // Integer halves of the grid size; a 7x5 grid puts the pickup at (3, 2). With no grid it falls
    // back to (0, 0).
    int[] center = roomData.grid != null
      ? new[] { roomData.grid.width / 2, roomData.grid.height / 2 }
      : new[] { 0, 0 };
    roomData.objects.Add(new RoomObject
    {
      id = SealPickupId,
      type = "pickup",
      prefab = SealPickupPrefab,
      hidden = true,
      pos = center,
      items = new List<ItemEntry>
      {
        new ItemEntry { itemKey = "RoaringSeal", qty = 1 }
      },
      actions = new List<RoomObjectAction>
      {
        new RoomObjectAction { id = "pickup", focus = false }
      }
    });
  }
}
