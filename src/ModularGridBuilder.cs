/*
 * Holds the edit-mode preview settings for one labyrinth room and exposes them read-only.
 * Configure overwrites them from code, parsing exits from a letter string and the party from a
 * list of names. OnValidate removes duplicate exits and party members whenever the inspector
 * changes the values. The class also names the preview child objects and looks up the
 * GridWorldLayout and preview container on its own object.
 */
using Syretec;
using Syretec.Dungeon;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Edit-mode preview settings for one labyrinth room: generator choice, room id,
/// seed, exits and the preview party.
/// </summary>
[ExecuteAlways]
public class ModularGridBuilder : MonoBehaviour
{
    [Tooltip("Hallway builds a connecting hallway or the starting room. Named Room builds the catalog or JSON room chosen in Room Id.")]
    [SerializeField] private bool useHallwayGenerator = false;
    [Tooltip("Adds starting-room tutorial objects. The first doorway in Preview Exits stays locked for the lockpick tutorial.")]
    [SerializeField] private bool hallwayIsStartingRoom = true;
    [Tooltip("A Lion's Labyrinth catalog room id (labyrinth_trolls, labyrinth_library, labyrinth_final_room, ...) built as the game builds it, or a room id matching StreamingAssets/grid/rooms/{roomId}.json.")]
    [SerializeField] private string roomId = "guard_room_01";
    [Tooltip("Run seed for the preview. Salts the deterministic floor-variant / vine / prop picks so you can preview how a room varies across playthroughs. 0 = the baseline 'no run' layout (matches what base-game rooms and tests see).")]
    [SerializeField] private int previewSeed = 0;
    [Tooltip("Walls that get a doorway. The maze decides this per run; here you choose. The starting room locks the first one for the lockpick tutorial.")]
    [SerializeField] private List<Direction> previewExits = new List<Direction> { Direction.North, Direction.East };
    [Tooltip("Characters to stand at the room's spawn points. Idle pose, paper treatment, no gameplay: a legibility reference for lighting. Empty = none.")]
    [SerializeField] private List<CharacterId> previewParty = new List<CharacterId>
    {
        CharacterId.Ranger, CharacterId.Cleric, CharacterId.Rogue, CharacterId.Paladin
    };
    [Tooltip("In edit mode, recompute each preview character's camera tilt from its position as it or the camera moves. Play Mode already does this every frame.")]
    [SerializeField] private bool autoRefreshCharacterTilting = false;

    public bool UseHallwayGenerator => useHallwayGenerator;
    public bool HallwayIsStartingRoom => hallwayIsStartingRoom;
    public string RoomId => roomId;
    public int PreviewSeed => previewSeed;
    public IReadOnlyList<Direction> PreviewExits => previewExits;
    public IReadOnlyList<CharacterId> PreviewParty => previewParty;
    public bool AutoRefreshCharacterTilting => autoRefreshCharacterTilting;
    /// <summary>
    /// Calls GetComponent on every access and is null when the object has no layout.
    /// </summary>
    public GridWorldLayout WorldLayout => GetComponent<GridWorldLayout>();
    /// <summary>
    /// Null until a direct child named RoomPreview exists.
    /// </summary>
    public Transform PreviewContainer => transform.Find(PreviewContainerName);

    public const string PreviewContainerName = "RoomPreview";
    public const string FloorRootName = "GridFloor";
    public const string WallRootName = "GridWalls";

    /// <summary>
    /// A null roomId, exits or party keeps the current value, but both flags and previewSeed are
    /// always overwritten, so leaving out the seed resets it to 0.
    /// </summary>
    public void Configure(bool useHallwayGenerator, bool hallwayIsStartingRoom, string roomId = null,
        int previewSeed = 0, string previewExits = null, string previewParty = null)
    {
        this.useHallwayGenerator = useHallwayGenerator;
        this.hallwayIsStartingRoom = hallwayIsStartingRoom;
        if (roomId != null)
            this.roomId = roomId;
        this.previewSeed = previewSeed;
        // An empty string, unlike null, parses to an empty list and clears all exits.
        if (previewExits != null)
            this.previewExits = ParseExits(previewExits);
        if (previewParty != null)
            this.previewParty = ParseParty(previewParty);
    }

    /// <summary>manifest.json "exits": a string of any of N E S W (letters, so
    /// a room file reads the way it bakes: "NE"). Duplicates and unknown
    /// letters are skipped; order doesn't matter.</summary>
    public static List<Direction> ParseExits(string letters)
    {
        var exits = new List<Direction>();
        if (string.IsNullOrEmpty(letters))
            return exits;
        // Uppercasing makes case irrelevant; for example "nEn x" becomes [North, East], with the
        // repeated n and the unknown x skipped.
        string upper = letters.ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            Direction? direction = upper[i] switch
            {
                'N' => Direction.North,
                'E' => Direction.East,
                'S' => Direction.South,
                'W' => Direction.West,
                _ => null
            };
            if (direction.HasValue && !exits.Contains(direction.Value))
                exits.Add(direction.Value);
        }
        return exits;
    }

    /// <summary>manifest.json "party": a comma/space-separated list of
    /// CharacterId names (Enum.TryParse, so "ranger" / "Ranger" both work).
    /// Unknown names are skipped with a warning; empty input → empty roster.
    /// The array authoring form is the PreviewParty property.</summary>
    public static List<CharacterId> ParseParty(string names)
    {
        var party = new List<CharacterId>();
        if (string.IsNullOrWhiteSpace(names))
            return party;
        // RemoveEmptyEntries drops the empty pieces left by adjacent separators, so "Ranger,,
        // Cleric" gives two names. Duplicates are kept here and only OnValidate removes them.
        foreach (string name in names.Split(new[] { ',', ';', ' ', '/', '|' },
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Matching ignores case, and None is rejected even though it parses.
            if (System.Enum.TryParse(name.Trim(), true, out CharacterId id)
                && id != CharacterId.None)
                party.Add(id);
            else
                Debug.LogWarning($"[ModularGridBuilder] '{name}' is not a CharacterId; skipped.");
        }
        return party;
    }

    /// <summary>
    /// Unity calls this in the editor when a serialized value changes, so duplicates typed into the
    /// inspector are removed right away.
    /// </summary>
    void OnValidate()
    {
        Dedupe(previewExits);
        Dedupe(previewParty);
    }

    static void Dedupe<T>(List<T> values)
    {
        if (values == null)
            return;
        var seen = new HashSet<T>();
        // The loop runs backwards so RemoveAt never shifts an index that is still to be visited,
        // and this keeps the last occurrence of each value. For example [N, E, N]: i = 2 adds N, i
        // = 1 adds E, and i = 0 finds N already seen and removes it, leaving [E, N].
        for (int i = values.Count - 1; i >= 0; i--)
        {
            if (!seen.Add(values[i]))
                values.RemoveAt(i);
        }
    }
}
