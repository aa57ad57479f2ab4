/*
 * Loads room dialogue and shared casts from streaming assets: grid/room-dialogue/{roomId}.json and
 * grid/room-dialogue/cast/{castId}.json. Both caches keep a result per id, including empty
 * placeholders for failed loads, so a missing or broken file is read once until ClearCache.
 * Loading a room fills missing lists, then adds cast characters the room does not define itself.
 * LoadJson logs and returns null for a missing file, a null parse or a JsonException.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public static class RoomDialogueCatalog
{
  public const string FolderName = "room-dialogue";
  public const string CastFolderName = "cast";
  private static readonly Dictionary<string, RoomDialogueData> cache = new Dictionary<string, RoomDialogueData>();
  private static readonly Dictionary<string, RoomDialogueCast> castCache = new Dictionary<string, RoomDialogueCast>();

  public static string DirectoryPath
  {
    get => Path.Combine(Application.streamingAssetsPath, "grid", RoomDialogueCatalog.FolderName);
  }

  public static string CastDirectoryPath => Path.Combine(RoomDialogueCatalog.DirectoryPath, RoomDialogueCatalog.CastFolderName);

  public static string FilePath(string roomId)
  {
    return Path.Combine(RoomDialogueCatalog.DirectoryPath, $"{roomId}.json");
  }

  public static string CastFilePath(string castId)
  {
    return Path.Combine(RoomDialogueCatalog.CastDirectoryPath, $"{castId}.json");
  }

  public static RoomDialogueData Get(string roomId)
  {
    // An empty id gets a fresh empty result each time and is never cached.
    if (string.IsNullOrEmpty(roomId))
      return RoomDialogueData.Empty(roomId);
    RoomDialogueData roomDialogueData;
    if (RoomDialogueCatalog.cache.TryGetValue(roomId, out roomDialogueData))
      return roomDialogueData;
    RoomDialogueData loaded = RoomDialogueCatalog.Load(roomId) ?? RoomDialogueData.Empty(roomId);
    // Failed loads are cached as empty data too, so a corrected file is reread only after
    // ClearCache.
    RoomDialogueCatalog.cache[roomId] = loaded;
    return loaded;
  }

  public static bool Exists(string roomId)
  {
    // Checks only that the file exists; it neither consults the cache nor parses the file.
    return !string.IsNullOrEmpty(roomId) && File.Exists(RoomDialogueCatalog.FilePath(roomId));
  }

  public static void ClearCache()
  {
    RoomDialogueCatalog.cache.Clear();
    RoomDialogueCatalog.castCache.Clear();
  }

  public static RoomDialogueCast GetCast(string castId)
  {
    // A new empty cast with a null castId is returned on each call.
    if (string.IsNullOrEmpty(castId))
      return new RoomDialogueCast()
      {
        characters = new List<RoomDialogueCharacter>()
      };
    RoomDialogueCast cast;
    if (RoomDialogueCatalog.castCache.TryGetValue(castId, out cast))
      return cast;
    RoomDialogueCast loaded = RoomDialogueCatalog.LoadJson<RoomDialogueCast>(RoomDialogueCatalog.CastFilePath(castId), $"cast '{castId}'") ?? new RoomDialogueCast()
    {
      castId = castId,
      characters = new List<RoomDialogueCharacter>()
    };
    // The JSON may omit these fields, so they are filled in before callers iterate or cache the
    // cast.
    if (loaded.characters == null)
      loaded.characters = new List<RoomDialogueCharacter>();
    if (loaded.castId == null)
      loaded.castId = castId;
    RoomDialogueCatalog.castCache[castId] = loaded;
    return loaded;
  }

  private static RoomDialogueData Load(string roomId)
  {
    RoomDialogueData data = RoomDialogueCatalog.LoadJson<RoomDialogueData>(RoomDialogueCatalog.FilePath(roomId), $"room '{roomId}'");
    if (data == null)
      return null;
    if (data.roomId == null)
      data.roomId = roomId;
    if (data.characters == null)
      data.characters = new List<RoomDialogueCharacter>();
    if (data.dialogueSequences == null)
      data.dialogueSequences = new List<RoomDialogueSequence>();
    // Runs after characters is guaranteed non-null, since the merge adds to it.
    RoomDialogueCatalog.MergeSharedCast(data);
    Debug.Log($"[RoomDialogueCatalog] Loaded dialogue for '{roomId}': {$"{data.characters.Count} characters, {data.dialogueSequences.Count} sequences"}");
    return data;
  }

  private static void MergeSharedCast(RoomDialogueData data)
  {
    if (string.IsNullOrEmpty(data.cast))
      return;
    foreach (RoomDialogueCharacter character in RoomDialogueCatalog.GetCast(data.cast).characters)
    {
      // A room's own definition wins over the cast's: if the room defines "guard" and the cast
      // defines "guard" and "bram", only "bram" is added. The added objects are the cached cast
      // instances, so rooms sharing a cast share them.
      if (character != null && !string.IsNullOrEmpty(character.id) && data.FindCharacter(character.id) == null)
        data.characters.Add(character);
    }
  }

  private static T LoadJson<T>(string filePath, string label) where T : class
  {
    if (!File.Exists(filePath))
    {
      Debug.LogError($"[RoomDialogueCatalog] No dialogue file for {label} at {filePath}");
      return null;
    }
    try
    {
      JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
      {
        Converters = {
          new StringEnumConverter()
        }
      };
      serializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
      T obj = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath), serializerSettings);
      // A file containing only a JSON null parses to null and is logged here.
      if (obj == null)
        Debug.LogError($"[RoomDialogueCatalog] Dialogue file for {label} parsed to nothing");
      return obj;
    }
    catch (JsonException ex)
    {
      Debug.LogError($"[RoomDialogueCatalog] Could not parse dialogue for {label}: {ex.Message}");
      return default (T);
    }
  }
}
