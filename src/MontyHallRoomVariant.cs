using System.Collections.Generic;

/// <summary>
/// What defines one Monty Hall room. Both rooms run the same mechanic from
/// <see cref="MontyHallRoomLogic"/> and differ only in this data: the layout room, the dialogue
/// line keys, the reward behind the correct door and the reveal pace.
/// </summary>
public sealed class MontyHallRoomVariant
{
    /// <summary>Layout room for the first Monty room.</summary>
    public const string FirstLayoutRoomId = "labyrinth_monty_first";

    /// <summary>Layout room for the second Monty room.</summary>
    public const string SecondLayoutRoomId = "labyrinth_monty_second";

    /// <summary>
    /// Nothing is validated here; null line keys or lists pass straight through.
    /// </summary>
    public MontyHallRoomVariant(
        string id,
        string layoutRoomId,
        IReadOnlyList<string> introLineKeys,
        string hintLineKey,
        string correctLineKey,
        string wrongLineKey,
        MontyHallReward reward,
        float revealSecondsPerDoor)
    {
        Id = id;
        LayoutRoomId = layoutRoomId;
        IntroLineKeys = introLineKeys;
        HintLineKey = hintLineKey;
        CorrectLineKey = correctLineKey;
        WrongLineKey = wrongLineKey;
        Reward = reward;
        // Applied between each door opening, so the total reveal time grows with the number of
        // doors opened.
        RevealSecondsPerDoor = revealSecondsPerDoor;
    }

    public string Id { get; }
    public string LayoutRoomId { get; }

    /// <summary>Opening line keys of the room.</summary>
    public IReadOnlyList<string> IntroLineKeys { get; }

    /// <summary>Hint line key.</summary>
    public string HintLineKey { get; }

    /// <summary>Line key for the correct door.</summary>
    public string CorrectLineKey { get; }

    /// <summary>Line key for a door with a goblin behind it.</summary>
    public string WrongLineKey { get; }

    /// <summary>What stands behind the correct door.</summary>
    public MontyHallReward Reward { get; }

    /// <summary>Seconds between each door opening on a first choice.</summary>
    public float RevealSecondsPerDoor { get; }

    /// <summary>
    /// Room 1 &mdash; the paladin&apos;s deal, with stairs onward behind the correct door.
    /// </summary>
    public static MontyHallRoomVariant First() => new MontyHallRoomVariant(
        "first",
        FirstLayoutRoomId,
        new[]
        {
            "lions-labyrinth.montyHall.paladin.intro1",
            "lions-labyrinth.montyHall.paladin.intro2",
            "lions-labyrinth.montyHall.paladin.intro3",
        },
        "lions-labyrinth.montyHall.paladin.hint",
        correctLineKey: "lions-labyrinth.montyHall.paladin.correct",
        wrongLineKey: "lions-labyrinth.montyHall.paladin.wrong",
        MontyHallReward.OnwardStairs,
        revealSecondsPerDoor: 0.5f);

    /// <summary>
    /// Room 2 &mdash; the Roaring Seal stands behind the correct door.
    /// </summary>
    public static MontyHallRoomVariant Second() => new MontyHallRoomVariant(
        "second",
        SecondLayoutRoomId,
        new[]
        {
            "lions-labyrinth.montyHall.eloil.second1",
        },
        "lions-labyrinth.montyHall.paladin.hint",
        correctLineKey: "lions-labyrinth.montyHall.eloil.sealFound",
        wrongLineKey: "lions-labyrinth.montyHall.paladin.wrong",
        MontyHallReward.SealPickup,
        revealSecondsPerDoor: 0.15f);
}
