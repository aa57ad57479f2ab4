/*
 * Chooses the behavior object for a room, keyed by behaviorId or by roomId when behaviorId is
 * empty. User room ids are tested first, then scripted behavior ids, then a fixed list of
 * labyrinth keys. Any other key is handed to StationedNpcRoomBehavior.CreateIfHosted. Some keys
 * get a DetachedRoomLobbyBehavior wrapping a shell builder rather than the room's own behavior
 * class. A null room yields null.
 */
using Syretec;
public static class RoomBehaviorFactory
{
  public static IRoomBehavior Create(RoomData roomData)
  {
    if (roomData == null)
      return null;
    
    // An empty behaviorId means the room id itself selects the behavior.
    string behaviorKey = !string.IsNullOrEmpty(roomData.behaviorId) ? roomData.behaviorId : roomData.roomId;
    
    if (Syretec.UserRoomIds.IsUserRoom(behaviorKey))
      return new DetachedRoomLobbyBehavior(lobbySectionId => UserRoomShellBuilder.BuildShells(behaviorKey, lobbySectionId));
    
    string scriptedRoomId;
    // Checked before the switch, so any key that parses as a scripted id never reaches the fixed
    // cases.
    if (ScriptedRoomBehavior.TryParseBehaviorId(behaviorKey, out scriptedRoomId))
      return new ScriptedRoomBehavior(Syretec.UserRoomCatalog.Get(scriptedRoomId));
    
    IRoomBehavior roomBehavior;
    switch (behaviorKey)
    {
      case "labyrinth_demo_exit":
        roomBehavior = new DemoExitRoomBehavior();
        break;
      case "labyrinth_final_boss":
        roomBehavior = new FinalBossRoomBehavior();
        break;
      case "labyrinth_custom_item":
        roomBehavior = new CustomItemRoomBehavior();
        break;
      case "labyrinth_gnomish_bridge_upper":
        roomBehavior = new GnomishBridgeRoomBehavior();
        break;
      case "labyrinth_two_guards":
        // The lobby key "labyrinth_two_guards" uses the static shell builder, while
        // "labyrinth_two_guards_chamber" gets TwoGuardsRoomBehavior itself; the gnomish bridge and
        // Monty Hall keys follow the same split.
        roomBehavior = new DetachedRoomLobbyBehavior(new DetachedRoomLobbyBehavior.DetachedRoomShellBuilder(TwoGuardsRoomBehavior.BuildDetachedRooms));
        break;
      case "labyrinth_prison":
        roomBehavior = new PrisonRoomBehavior();
        break;
      case "labyrinth_gnomish_bridge":
        roomBehavior = new DetachedRoomLobbyBehavior(new DetachedRoomLobbyBehavior.DetachedRoomShellBuilder(GnomishBridgeRoomBehavior.BuildDetachedRooms));
        break;
      case "labyrinth_monty_hall":
        roomBehavior = new DetachedRoomLobbyBehavior(new DetachedRoomLobbyBehavior.DetachedRoomShellBuilder(MontyHallRoomBehavior.BuildDetachedRooms));
        break;
      case "labyrinth_merchant_bram":
        roomBehavior = new MerchantBramRoomBehavior();
        break;
      case "labyrinth_starting_hallway":
        roomBehavior = new StartingRoomBehavior();
        break;
      case "labyrinth_lottery":
        roomBehavior = new LotteryRoomBehavior();
        break;
      case "labyrinth_trolls":
        roomBehavior = new TrollsRoomBehavior();
        break;
      case "labyrinth_monty_hall_first":
        roomBehavior = new MontyHallRoomBehavior(MontyHallRoomVariant.First());
        break;
      case "labyrinth_custom_trap":
        roomBehavior = new CustomTrapRoomBehavior();
        break;
      case "labyrinth_mimic_room":
        roomBehavior = new MimicRoomBehavior();
        break;
      case "labyrinth_riddle_room":
        roomBehavior = new RiddleRoomBehavior();
        break;
      case "labyrinth_final_room":
        roomBehavior = new FinalRoomBehavior();
        break;
      case "labyrinth_monty_hall_second":
        roomBehavior = new MontyHallRoomBehavior(MontyHallRoomVariant.Second());
        break;
      case "labyrinth_two_guards_chamber":
        roomBehavior = new TwoGuardsRoomBehavior();
        break;
      case "labyrinth_library":
        roomBehavior = new LibraryRoomBehavior();
        break;
      case "labyrinth_custom_enemy":
        roomBehavior = new CustomEnemyRoomBehavior();
        break;
      case "labyrinth_tribute_room":
        roomBehavior = new TributeRoomBehavior();
        break;
      case "labyrinth_art_gallery":
        roomBehavior = new ArtGalleryRoomBehavior();
        break;
      default:
        // Every key not listed above lands here, and the result is whatever CreateIfHosted returns
        // for this room.
        roomBehavior = StationedNpcRoomBehavior.CreateIfHosted(roomData);
        break;
    }
    return roomBehavior;
  }
}
