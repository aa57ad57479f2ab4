using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Door-game logic for the Monty Hall rooms. Several doors stand in the room. The way onward or
/// a reward stands behind one of them, and a goblin stands behind each of the others. The first
/// pick opens every other door except one (<see cref="HandleDoorChoice"/>). A second pick among
/// the doors that are still shut is final.
/// </summary>
public sealed class MontyHallRoomLogic
{
    /// <summary>Door object id prefix. Doors are <c>monty_door_0</c>..<c>monty_door_(n-1)</c>, a
    /// contiguous set the count is derived from.</summary>
    public const string DoorObjectPrefix = "monty_door_";

    /// <summary>Goblin object id prefix; <c>monty_goblin_i</c> stands behind door <c>i</c>.</summary>
    public const string GoblinIdPrefix = "monty_goblin_";

    /// <summary>Id of the stairs that lead back out of a Monty room.</summary>
    public const string ReturnStairsId = "monty_return_stairs";

    /// <summary>Id of the stairs the first room injects behind its correct door.</summary>
    public const string OnwardStairsId = "monty_onward_stairs";

    /// <summary>Id of the Roaring Seal pickup the second room injects behind its correct door.</summary>
    public const string SealPickupId = "monty_seal_pickup";

    /// <summary>Suffix identifying a Monty room as the first one. The second room's id is the
    /// first room's id with this suffix swapped for <see cref="SecondRoomSuffix"/>.</summary>
    public const string FirstRoomSuffix = "_monty_first";

    /// <summary>Suffix identifying a Monty room as the second one.</summary>
    public const string SecondRoomSuffix = "_monty_second";

    /// <summary>
    /// Door indices opened by the first pick. Only a successful first pick fills it, and nothing
    /// here ever clears it, so one instance serves a single play of the game.
    /// </summary>
    private readonly HashSet<int> revealedDoors = new HashSet<int>();

    /// <summary>
    /// Throws on a null variant, a non-positive door count or a correct-door index outside
    /// 0..doorCount-1, so every later method can rely on those ranges.
    /// </summary>
    public MontyHallRoomLogic(MontyHallRoomVariant variant, int doorCount, int exitDoorIndex)
    {
        Variant = variant ?? throw new ArgumentNullException(nameof(variant));
        if (doorCount <= 0) throw new ArgumentOutOfRangeException(nameof(doorCount));
        if (exitDoorIndex < 0 || exitDoorIndex >= doorCount) throw new ArgumentOutOfRangeException(nameof(exitDoorIndex));
        DoorCount = doorCount;
        ExitDoorIndex = exitDoorIndex;
    }

    /// <summary>
    /// Builds the room's game deterministically: the correct door is a pure function of the
    /// seed key, so every client given the same key builds the same game.
    /// </summary>
    public static MontyHallRoomLogic CreateDeterministic(
        MontyHallRoomVariant variant,
        int doorCount,
        string seedKey)
    {
        if (variant == null) throw new ArgumentNullException(nameof(variant));
        // The salt keeps this pick apart from other selections made with the same seed key, so
        // that those cannot affect which door is correct.
        int exitDoorIndex = GridDeterministicSelection.Index(doorCount, seedKey, "montyHallExitDoor");
        return new MontyHallRoomLogic(variant, doorCount, exitDoorIndex);
    }

    public MontyHallRoomVariant Variant { get; }

    /// <summary>Door index (0..<see cref="DoorCount"/>-1) behind which the reward stands.</summary>
    public int ExitDoorIndex { get; }

    public MontyPhase Phase { get; private set; } = MontyPhase.DoorsUntouched;

    public int DoorCount { get; }

    /// <summary>Object id of the door with this index.</summary>
    public static string DoorId(int index) => $"{DoorObjectPrefix}{index}";

    /// <summary>Object id of the goblin standing behind the door with this index.</summary>
    public static string GoblinId(int index) => $"{GoblinIdPrefix}{index}";

    /// <summary>
    /// Number of monty doors in a room's layout, counted from the object ids that
    /// <see cref="ParseDoorIndex"/> recognizes as doors.
    /// </summary>
    public static int CountDoors(RoomData roomData)
    {
        // A missing layout counts as zero doors, not as an error.
        if (roomData?.objects == null) return 0;
        int count = 0;
        foreach (RoomObject obj in roomData.objects)
            if (ParseDoorIndex(obj?.id) >= 0) count++;
        return count;
    }

    /// <summary>
    /// The second Monty room's id for a first Monty room's id: the room reached by the stairs
    /// <see cref="ConfigureRoom"/> injects behind the correct door.
    /// </summary>
    public static string SecondRoomIdFor(string firstRoomId)
    {
        // Example: "a_monty_first" becomes "a_monty_second". An id without the suffix gets the
        // suffix appended, as in "a" to "a_monty_second". A null id gives just the suffix, since
        // concatenating null yields an empty string.
        const string firstSuffix = FirstRoomSuffix;
        if (firstRoomId != null && firstRoomId.EndsWith(firstSuffix, StringComparison.Ordinal))
            return firstRoomId.Substring(0, firstRoomId.Length - firstSuffix.Length) + SecondRoomSuffix;
        return firstRoomId + SecondRoomSuffix;
    }

    /// <summary>
    /// Door index from a door object id, or -1 when <paramref name="objectId"/> is not a monty
    /// door.
    /// </summary>
    public static int ParseDoorIndex(string objectId)
    {
        // Ordinal comparison keeps the prefix match culture-independent.
        if (string.IsNullOrEmpty(objectId) || !objectId.StartsWith(DoorObjectPrefix, StringComparison.Ordinal))
            return -1;
        // Any suffix int.TryParse accepts counts, so "monty_door_-1" or "monty_door_+3" parse to
        // -1 and 3. Callers that need a valid door must still check the range.
        return int.TryParse(objectId.Substring(DoorObjectPrefix.Length), out int index) ? index : -1;
    }

    /// <summary>
    /// The grid cell in front of a door: <c>N</c> points up the grid to <c>y + 1</c>, the other
    /// facings to their cardinal neighbour; an unknown facing counts as <c>S</c>.
    /// </summary>
    public static (int x, int y) DoorFrontCell(int x, int y, string facing)
    {
        // The pocket cell is where the goblin or reward stands, so this mapping must match the way
        // doors are laid out.
        return facing switch
        {
            "N" => (x, y + 1),
            "S" => (x, y - 1),
            "E" => (x + 1, y),
            "W" => (x - 1, y),
            _ => (x, y - 1),
        };
    }

    /// <summary>The opposite cardinal facing; an unknown facing yields <c>S</c>.</summary>
    private static string OppositeFacing(string facing)
    {
        return facing switch
        {
            "N" => "S",
            "S" => "N",
            "E" => "W",
            "W" => "E",
            _ => "S",
        };
    }

    /// <summary>
    /// Called after the default layout is built. On a fresh visit it injects the reward behind the
    /// correct door and a goblin behind each of the others. On a re-visit the injected objects are
    /// already in the data, so it does nothing more.
    /// </summary>
    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.objects == null) return;
        // Called before the re-visit check, so stats are ensured on every configure.
        LabyrinthEloilNpc.EnsureStats(roomData.objects);

        // The reward object marks the room as already configured. Without this check a re-visit
        // would inject duplicate goblins and rewards.
        if (roomData.GetObject(RewardObjectId) != null)
            return;

        // Every door up to the constructed count must exist in the layout, or a door would have
        // nothing behind it.
        for (int i = 0; i < DoorCount; i++)
        {
            RoomObject door = roomData.GetObject(DoorId(i));
            if (door?.pos == null || door.pos.Length < 2)
                throw new InvalidOperationException(
                    $"[MontyHallRoomLogic] Room '{roomData.roomId}': layout has no door '{DoorId(i)}' — "
                    + $"door ids must be contiguous monty_door_0..N-1");

            // A door without a facing falls back to S, putting its pocket one row below the door.
            var pocket = DoorFrontCell(door.pos[0], door.pos[1], door.facing);
            if (i == ExitDoorIndex)
            {
                InjectReward(roomData, pocket);
            }
            else
            {
                // The goblin fights when interacted with, so a wrong door leads to combat.
                RoomObjectAction attack = new RoomObjectAction { id = "attack" };
                roomData.objects.Add(new RoomObject
                {
                    id = GoblinId(i),
                    type = "npc",
                    characterId = CharacterId.Goblin.ToString(),
                    pos = new[] { pocket.x, pocket.y },
                    facing = OppositeFacing(door.facing),
                    // Hidden until its door is opened.
                    hidden = true,
                    actions = new List<RoomObjectAction> { attack },
                });
            }
        }
    }

    /// <summary>
    /// Places the reward behind the correct door: the first room gets hidden stairs onward to the
    /// second room, the second room a hidden Roaring Seal pickup.
    /// </summary>
    private void InjectReward(RoomData roomData, (int x, int y) pocket)
    {
        switch (Variant.Reward)
        {
            case MontyHallReward.OnwardStairs:
            {
                // These stairs link to the id from SecondRoomIdFor, so renaming the room suffixes
                // changes where they lead.
                RoomObject stairs = DetachedRoomLobbyBehavior.BuildStairs(
                    OnwardStairsId,
                    pocket.x,
                    pocket.y,
                    SecondRoomIdFor(roomData.roomId));
                stairs.hidden = true;
                roomData.objects.Add(stairs);
                break;
            }
            // Any reward other than OnwardStairs places the seal pickup, and RewardObjectId makes
            // the same split.
            default:
                roomData.objects.Add(new RoomObject
                {
                    id = SealPickupId,
                    type = "pickup",
                    prefab = "Shared/ItemPile",
                    pos = new[] { pocket.x, pocket.y },
                    hidden = true,
                    items = new List<ItemEntry> { new ItemEntry { itemKey = "RoaringSeal" } },
                    actions = new List<RoomObjectAction> { new RoomObjectAction { id = "pickup", focus = false } },
                });
                break;
        }
    }

    /// <summary>Id of the reward object this variant places behind the correct door.</summary>
    public string RewardObjectId => Variant.Reward == MontyHallReward.OnwardStairs
        ? OnwardStairsId
        : SealPickupId;

    /// <summary>True once this door has been opened by the first choice.</summary>
    public bool IsDoorRevealed(int doorIndex) => revealedDoors.Contains(doorIndex);

    /// <summary>
    /// Resolves a pick of door <paramref name="doorIndex"/>. The first pick opens every door
    /// except the chosen one and one other, which is the correct door whenever the pick was wrong.
    /// After the reveal, a pick of a door still shut is final. An out-of-range index, an opened
    /// door or a pick in any other phase is <see cref="MontyChoiceOutcome.Ignored"/>.
    /// </summary>
    public MontyChoiceOutcome HandleDoorChoice(int doorIndex)
    {
        // Checked before the phase switch, so a bad index never changes the phase.
        if (doorIndex < 0 || doorIndex >= DoorCount) return MontyChoiceOutcome.Ignored;

        switch (Phase)
        {
            case MontyPhase.DoorsUntouched:
            {
                // The phase moves on at once, so repeated picks during the reveal are ignored
                // until FinishReveal.
                Phase = MontyPhase.RevealingDoors;
                // The door left shut beside the pick: the correct door when the pick was wrong,
                // otherwise the next door along.
                int offeredCorrectDoor = doorIndex == ExitDoorIndex
                    ? (doorIndex + 1) % DoorCount
                    : ExitDoorIndex;
                List<int> toReveal = new List<int>();
                for (int i = 0; i < DoorCount; i++)
                    if (i != doorIndex && i != offeredCorrectDoor) { toReveal.Add(i); revealedDoors.Add(i); }
                return new MontyChoiceOutcome(MontyChoiceKind.FirstChoice, doorIndex, toReveal);
            }
            case MontyPhase.DoorsRevealed:
            {
                // Picking a door that is still shut, including the first pick again, ends the
                // game.
                if (revealedDoors.Contains(doorIndex)) return MontyChoiceOutcome.Ignored;
                Phase = MontyPhase.Resolved;
                return new MontyChoiceOutcome(doorIndex == ExitDoorIndex ? MontyChoiceKind.FinalCorrect : MontyChoiceKind.FinalWrong, doorIndex, null);
            }
            default:
                return MontyChoiceOutcome.Ignored;
        }
    }

    /// <summary>Marks the door-opening pass complete; only has an effect while doors are being
    /// revealed.</summary>
    public void FinishReveal()
    {
        // Calls made before a first pick or after resolution do nothing, so this cannot skip the
        // reveal.
        if (Phase == MontyPhase.RevealingDoors) Phase = MontyPhase.DoorsRevealed;
    }

    /// <summary>Concludes the game without any further pick.</summary>
    public void ForceResolved()
    {
        Phase = MontyPhase.Resolved;
    }

    public readonly struct MontyChoiceOutcome
    {
        public MontyChoiceOutcome(MontyChoiceKind kind, int doorIndex, IReadOnlyList<int> revealDoorIndices)
        {
            Kind = kind;
            DoorIndex = doorIndex;
            RevealDoorIndices = revealDoorIndices;
        }

        /// <summary>
        /// The default struct has Kind Ignored, door 0 and null reveal indices, so callers must
        /// check Kind before using DoorIndex.
        /// </summary>
        public static MontyChoiceOutcome Ignored => default;

        public MontyChoiceKind Kind { get; }
        public int DoorIndex { get; }
        /// <summary>
        /// Set only for FirstChoice; null for final outcomes.
        /// </summary>
        public IReadOnlyList<int> RevealDoorIndices { get; }
    }

    public enum MontyChoiceKind
    {
        /// <summary>
        /// Must stay first, so that the default value of the outcome struct means ignored.
        /// </summary>
        Ignored,
        /// <summary>The first choice &mdash; the other doors start opening.</summary>
        FirstChoice,
        /// <summary>The final pick was the correct door.</summary>
        FinalCorrect,
        /// <summary>The final pick was a door with a goblin behind it.</summary>
        FinalWrong,
    }

    /// <summary>Lifecycle of the door game.</summary>
    public enum MontyPhase
    {
        DoorsUntouched,
        RevealingDoors,
        DoorsRevealed,
        Resolved,
    }
}
