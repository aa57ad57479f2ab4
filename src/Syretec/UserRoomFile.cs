using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One-file user room format: <c>room.dbroom.json</c> wrapped with def + manifest + room.
    /// Serialize/Parse are pure (no Unity API).
    /// </summary>
    public static class UserRoomFile
    {
        public const int CurrentFormatVersion = 1;
        public const string WrapperTypeValue = "renravo-room";
        public const string FileName = "room.dbroom.json";
        public const string ExportExtension = ".dbroom.json";

        /// <summary>
        /// Builds the wrapped JSON for disk or Workshop staging.
        /// </summary>
        public static string Serialize(UserRoomDocument document, UserRoomManifest manifest)
        {
            // A missing def or manifest is written as an empty object, but a missing room has
            // nothing to save.
            if (document?.room == null)
                throw new ArgumentNullException(nameof(document));

            // The same write settings as plain room JSON, so the "room" object matches the
            // bare-file shape Parse also accepts.
            JsonSerializer serializer = JsonSerializer.Create(RoomJson.WriteSettings);
            var root = new JObject
            {
                ["formatVersion"] = CurrentFormatVersion,
                ["type"] = WrapperTypeValue,
                ["manifest"] = manifest != null ? JObject.FromObject(manifest, serializer) : new JObject(),
                ["def"] = document.def != null ? JObject.FromObject(document.def, serializer) : new JObject(),
                ["room"] = JObject.FromObject(document.room, serializer)
            };
            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Parses wrapped or bare room JSON. Invalid input returns <see cref="UserRoomParseResult.Success"/> false.
        /// </summary>
        public static UserRoomParseResult Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return UserRoomParseResult.Failed("File is empty.");
            // Size cap so no caller can make Parse materialize a pathologically large room.
            if (json.Length > 256 * 1024)
                return UserRoomParseResult.Failed($"Room file is too large ({json.Length} chars; max {256 * 1024}).");

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (JsonException exception)
            {
                return UserRoomParseResult.Failed("Not valid JSON: " + exception.Message);
            }

            // Rewrite retired creature ids to their replacements before any typed parsing.
            RetiredCharacterIds.RewriteRetiredIds(root);

            // Any root whose "type" is not exactly this string, including one without "type", is
            // treated as a bare RoomData.
            bool wrapped = string.Equals(
                (root["type"] as JValue)?.Value as string,
                WrapperTypeValue,
                StringComparison.Ordinal);

            try
            {
                JsonSerializer serializer = JsonSerializer.Create(RoomJson.ReadSettings);
                if (!wrapped)
                {
                    var room = root.ToObject<RoomData>(serializer);
                    // A bare file needs a grid to count as a room; otherwise any JSON object would
                    // parse as an empty room.
                    if (room?.grid == null)
                        return UserRoomParseResult.Failed("File does not contain a room.");
                    return new UserRoomParseResult
                    {
                        Success = true,
                        Document = new UserRoomDocument { def = new UserRoomDefinition { title = room.roomId ?? "Imported Room" }, room = room },
                        Manifest = new UserRoomManifest(),
                        WasBareRoomJson = true
                    };
                }

                // A missing formatVersion reads as 0 and is accepted; only versions above
                // CurrentFormatVersion are refused.
                int formatVersion = root["formatVersion"]?.Value<int>() ?? 0;
                if (formatVersion > CurrentFormatVersion)
                    return UserRoomParseResult.Failed(
                        $"Room was made with a newer version of RenraVo (format {formatVersion}; " +
                        $"this build supports up to {CurrentFormatVersion}). Update the game to use it.");

                var roomToken = root["room"] as JObject;
                if (roomToken == null)
                    return UserRoomParseResult.Failed("Wrapper is missing the \"room\" object.");

                var roomData = roomToken.ToObject<RoomData>(serializer);
                // Unlike the bare path, a wrapped room without a grid is still accepted here.
                if (roomData == null)
                    return UserRoomParseResult.Failed("Wrapper \"room\" object could not be read.");

                // A def or manifest that is absent or not an object becomes a default instance
                // instead of failing the parse.
                UserRoomDefinition def = (root["def"] as JObject)?.ToObject<UserRoomDefinition>(serializer)
                    ?? new UserRoomDefinition();
                UserRoomManifest manifest = (root["manifest"] as JObject)?.ToObject<UserRoomManifest>(serializer)
                    ?? new UserRoomManifest();

                return new UserRoomParseResult
                {
                    Success = true,
                    Document = new UserRoomDocument { def = def, room = roomData },
                    Manifest = manifest
                };
            }
            catch (Exception exception) when (exception is JsonException || exception is FormatException
                || exception is InvalidCastException || exception is OverflowException)
            {
                return UserRoomParseResult.Failed("Room data could not be read: " + exception.Message);
            }
        }

        public static UserRoomParseResult ParseFile(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                if (!info.Exists)
                    return UserRoomParseResult.Failed("File not found: " + path);
                // Reject before reading: a huge file must not be slurped into memory first.
                if (info.Length > 256 * 1024)
                    return UserRoomParseResult.Failed($"Room file is too large ({info.Length} bytes; max {256 * 1024}).");
                return Parse(File.ReadAllText(path));
            }
            catch (System.Exception exception) when (exception is IOException || exception is System.UnauthorizedAccessException)
            {
                return UserRoomParseResult.Failed("Could not read file: " + exception.Message);
            }
        }
    }
}

namespace Syretec
{
    /// <summary>
    /// roomId conventions for user rooms:
    ///   user.&lt;guid&gt;          local draft
    ///   workshop.&lt;FileId&gt;    installed Steam Workshop copy
    /// </summary>
    public static class UserRoomIds
    {
        public const string LocalPrefix = "user.";
        public const string WorkshopPrefix = "workshop.";

        public static string NewLocalId()
        {
            // "N" format is 32 hex digits with no hyphens, so the id is also a single folder name.
            return LocalPrefix + Guid.NewGuid().ToString("N");
        }

        public static string WorkshopId(ulong publishedFileId)
        {
            // Invariant culture keeps the id the same on every locale, so TryGetPublishedFileId
            // can parse it back.
            return WorkshopPrefix + publishedFileId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsLocal(string roomId)
        {
            return !string.IsNullOrEmpty(roomId) && roomId.StartsWith(LocalPrefix, StringComparison.Ordinal);
        }

        public static bool IsWorkshop(string roomId)
        {
            return !string.IsNullOrEmpty(roomId) && roomId.StartsWith(WorkshopPrefix, StringComparison.Ordinal);
        }

        public static bool IsUserRoom(string roomId)
        {
            return IsLocal(roomId) || IsWorkshop(roomId);
        }

        /// <summary>
        /// Steam workshop file id behind a "workshop.&lt;FileId&gt;" room id; false on a
        /// local or non-user id.
        /// </summary>
        public static bool TryGetPublishedFileId(string roomId, out ulong publishedFileId)
        {
            publishedFileId = 0;
            if (!IsWorkshop(roomId))
                return false;
            // NumberStyles.None rejects signs, spaces and separators, so "workshop. 5" or
            // "workshop.+5" fail; an empty suffix also fails.
            return ulong.TryParse(
                roomId.Substring(WorkshopPrefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out publishedFileId);
        }
    }
}

namespace Syretec
{
    /// <summary>
    /// Editor/Workshop metadata kept beside a user room. roomId lives only on RoomData.
    /// </summary>
    [Serializable]
    public class UserRoomManifest
    {
        /// <summary>Game version this file was written with.</summary>
        public string CreatedWithVersion;

        /// <summary>Author name (display only).</summary>
        public string AuthorName;

        public DateTime CreatedUtc;
        public DateTime ModifiedUtc;

        /// <summary>0 until the first successful Workshop upload.</summary>
        public string PublishedFileId = "0";

        public string OriginalRoomId;

        public ulong PublishedFileIdValue
        {
            get
            {
                // Null, empty, negative or non-numeric text all read as 0, the same as never
                // uploaded.
                if (!ulong.TryParse(PublishedFileId, NumberStyles.None, CultureInfo.InvariantCulture, out ulong value))
                    return 0;
                return value;
            }
        }

        public bool HasBeenUploaded => PublishedFileIdValue != 0;

        public void SetPublishedFileId(ulong publishedFileId)
        {
            PublishedFileId = publishedFileId.ToString(CultureInfo.InvariantCulture);
        }
    }
}

namespace Syretec
{
    public sealed class UserRoomParseResult
    {
        public bool Success;
        public UserRoomDocument Document;
        public UserRoomManifest Manifest;
        public string Error;

        /// <summary>True when input was a bare RoomData JSON without the renravo wrapper.</summary>
        public bool WasBareRoomJson;

        public static UserRoomParseResult Failed(string error)
        {
            return new UserRoomParseResult { Success = false, Error = error };
        }
    }
}

namespace Syretec
{
    /// <summary>
    /// One entry from <see cref="UserRoomStore.ListRooms"/>: where the draft lives on disk
    /// plus its parsed content. <see cref="RoomId"/>/<see cref="Title"/> are conveniences
    /// over Document so callers do not need to unpack it.
    /// </summary>
    public sealed class UserRoomRecord
    {
        public UserRoomDocument Document;
        public UserRoomManifest Manifest;
        public string FolderPath;

        /// <summary>
        /// Null when there is no document or no room.
        /// </summary>
        public string RoomId { get { return Document?.RoomId; } }
        public string Title { get { return Document?.def?.title; } }
    }

    /// <summary>
    /// Local draft persistence: one folder per draft under
    /// <c>UserRooms/&lt;roomId&gt;/</c>, holding the room file and an optional preview PNG.
    /// </summary>
    public sealed class UserRoomStore
    {
        /// <summary>Folder name under the per-user save root.</summary>
        public const string RootFolderName = "UserRooms";
        public const string PreviewFileName = "preview.png";

        private readonly string rootDirectory;

        /// <summary>Store rooted at an explicit directory.</summary>
        public UserRoomStore(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentException(nameof(rootDirectory));
            this.rootDirectory = rootDirectory;
        }

        /// <summary>
        /// Per-Steam-user folder when Steam is up, otherwise a shared folder so the
        /// game still runs without Steam.
        /// </summary>
        public static UserRoomStore CreateDefault()
        {
            string path;
            try
            {
                // Partitioned per Steam user, so switching accounts swaps the whole folder.
                string steamUserId = SteamManager.GetUsersSteamID_As_Ulong().ToString();
                // Shared and per-user folders are separate, so drafts saved without Steam are not
                // seen when Steam is running, and the reverse.
                path = Path.Combine(PersistentStorage.RootPath, "SaveDataSteamUsers", steamUserId, RootFolderName);
            }
            catch
            {
                Debug.LogWarning("[UserRoomStore] Steam user unavailable; using shared UserRooms folder.");
                path = Path.Combine(PersistentStorage.RootPath, RootFolderName);
            }
            return new UserRoomStore(path);
        }

        public string RootDirectory => rootDirectory;

        /// <summary>
        /// Parses every subfolder's room file, skipping ones that fail to read
        /// (logged, never thrown). Ordered newest-modified first so the picker
        /// shows recent work without extra sorting.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<UserRoomRecord> ListRooms()
        {
            var records = new System.Collections.Generic.List<UserRoomRecord>();
            if (!Directory.Exists(rootDirectory))
                return records;

            foreach (string folder in Directory.GetDirectories(rootDirectory))
            {
                string file = Path.Combine(folder, UserRoomFile.FileName);
                // Folders without a room file, such as leftovers or preview-only folders, are
                // skipped quietly; only parse failures are logged.
                if (!File.Exists(file))
                    continue;
                UserRoomParseResult parsed = UserRoomFile.ParseFile(file);
                if (!parsed.Success)
                {
                    Debug.LogWarning("[UserRoomStore] Skipping " + folder + ": " + parsed.Error);
                    continue;
                }
                records.Add(new UserRoomRecord { Document = parsed.Document, Manifest = parsed.Manifest, FolderPath = folder });
            }
            // Records with no manifest sort last as DateTime.MinValue; ties keep directory order,
            // which the file system decides.
            return records.OrderByDescending(record => record.Manifest?.ModifiedUtc ?? DateTime.MinValue).ToList();
        }

        /// <summary>
        /// Null when the draft does not exist — including the read-failure case,
        /// which logs a warning rather than throwing.
        /// </summary>
        public UserRoomRecord Load(string roomId)
        {
            // The folder is found by roomId, not by the id stored inside the file, so the two may
            // differ.
            string file = Path.Combine(GetRoomFolder(roomId), UserRoomFile.FileName);
            if (!File.Exists(file))
                return null;
            UserRoomParseResult parsed = UserRoomFile.ParseFile(file);
            if (!parsed.Success)
            {
                Debug.LogWarning("[UserRoomStore] Failed to load " + roomId + ": " + parsed.Error);
                return null;
            }
            return new UserRoomRecord { Document = parsed.Document, Manifest = parsed.Manifest, FolderPath = GetRoomFolder(roomId) };
        }

        /// <summary>
        /// Fills CreatedUtc when the manifest has none (first save) and always
        /// advances ModifiedUtc to now. A null manifest is replaced by a new one.
        /// Throws <see cref="ArgumentNullException"/> for a missing document or room and
        /// <see cref="ArgumentException"/> for a non-local (workshop.*) roomId.
        /// </summary>
        public UserRoomRecord SaveDraft(UserRoomDocument document, UserRoomManifest manifest)
        {
            if (document?.room == null)
                throw new ArgumentNullException(nameof(document));
            // Only user.* ids can be drafts; workshop.* rooms would otherwise be written as local
            // copies under a workshop folder name.
            if (!UserRoomIds.IsLocal(document.RoomId))
                throw new ArgumentException(
                    "Only local (user.*) rooms can be saved as drafts, got '" + document.RoomId + "'.");

            // The caller's manifest is changed in place; the record returned shares it.
            if (manifest == null)
                manifest = new UserRoomManifest();
            // Only an unset CreatedUtc (default DateTime) is filled, so it survives later saves.
            if (manifest.CreatedUtc == default)
                manifest.CreatedUtc = DateTime.UtcNow;
            manifest.ModifiedUtc = DateTime.UtcNow;

            string folder = GetRoomFolder(document.RoomId);
            Directory.CreateDirectory(folder);
            // The whole file is replaced in one write so a crash mid-save does not leave a
            // half-written room.
            AtomicFile.WriteAllText(Path.Combine(folder, UserRoomFile.FileName), UserRoomFile.Serialize(document, manifest));

            return new UserRoomRecord { Document = document, Manifest = manifest, FolderPath = folder };
        }

        /// <summary>No-op when the draft does not exist.</summary>
        public void Delete(string roomId)
        {
            string folder = GetRoomFolder(roomId);
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }

        public string GetRoomFolder(string roomId)
        {
            // Throws on null or empty ids, so Load, Delete and the preview methods throw for them
            // too.
            if (string.IsNullOrEmpty(roomId))
                throw new ArgumentException(nameof(roomId));
            // roomId is used as a path segment unchanged.
            return Path.Combine(rootDirectory, roomId);
        }

        /// <summary>Null when the draft has no saved preview image.</summary>
        public string GetPreviewPath(string roomId)
        {
            string path = Path.Combine(GetRoomFolder(roomId), PreviewFileName);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Writes the preview image beside the draft. Size-capped at 1 MB.
        /// </summary>
        public void SavePreviewImage(string roomId, byte[] png)
        {
            if (png == null || png.Length == 0)
                throw new ArgumentException(nameof(png));
            // 1024 * 1024 = 1,048,576 bytes; larger images are rejected, not scaled.
            if (png.Length > 1024 * 1024)
                throw new ArgumentException($"Preview image is {png.Length} bytes (max {1024 * 1024}).");
            string folder = GetRoomFolder(roomId);
            Directory.CreateDirectory(folder);
            // Unlike the room file this is a plain write, and it creates the folder even when no
            // draft exists yet.
            File.WriteAllBytes(Path.Combine(folder, PreviewFileName), png);
        }
    }
}

namespace Syretec
{
    /// <summary>
    /// Quick-start presets for new drafts ("build from a template, edit it, publish").
    /// Templates are the canonical campaign room JSONs shipped with the game
    /// (StreamingAssets/grid/rooms/*.json); a new draft is a deep copy of the
    /// chosen one under a fresh user.* id, sanitized so the room is self-contained.
    /// </summary>
    public static class UserRoomTemplates
    {
        /// <summary>
        /// UI metadata for one starter template: its room id and friendly label.
        /// </summary>
        public sealed class TemplateInfo
        {
            public string TemplateRoomId;
            public string Label;
        }

        /// <summary>
        /// The stock templates, in dropdown order.
        /// </summary>
        public static readonly IReadOnlyList<TemplateInfo> Starters = new TemplateInfo[]
        {
            new TemplateInfo { TemplateRoomId = "labyrinth_two_guards_reward", Label = "Treasure Room" },
            new TemplateInfo { TemplateRoomId = "labyrinth_two_guards_danger", Label = "Ambush Room" },
            new TemplateInfo { TemplateRoomId = "labyrinth_monty_hall_first", Label = "Hall of Doors" },
        };

        public static bool IsKnown(string templateRoomId)
        {
            for (int index = 0; index < Starters.Count; index++)
                if (Starters[index].TemplateRoomId == templateRoomId) return true;
            return false;
        }

        /// <summary>
        /// Deep copy of the canonical template under <paramref name="freshRoomId"/>
        /// with campaign plumbing removed (see <see cref="Sanitize"/>), always ending
        /// with one stairs object so the draft is immediately self-contained. Throws
        /// <see cref="ArgumentException"/> for an unknown template and
        /// <see cref="InvalidOperationException"/> when the canonical file cannot be read.
        /// </summary>
        public static UserRoomDocument BuildDraftDocument(string templateRoomId, string freshRoomId, string title,
            Func<string, bool> combatantAllowed = null)
        {
            if (!IsKnown(templateRoomId))
                throw new ArgumentException("'" + templateRoomId + "' is not a starter template.");

            string path = Path.Combine(Application.streamingAssetsPath, "grid", "rooms",
                templateRoomId + ".json");
            // A missing template file throws from File.ReadAllText here, not
            // InvalidOperationException.
            RoomData room = RoomJson.ParseRoom(File.ReadAllText(path));
            if (room?.grid == null)
                throw new InvalidOperationException("Template '" + templateRoomId + "' could not be read.");

            room.roomId = freshRoomId;
            // With no filter given, the default validation context decides which characters may
            // stay.
            Sanitize(room, combatantAllowed ?? RoomValidationContext.CreateDefault().CombatantAllowed);

            return new UserRoomDocument
            {
                def = new UserRoomDefinition
                {
                    title = string.IsNullOrWhiteSpace(title)
                        ? Starters.First(template => template.TemplateRoomId == templateRoomId).Label
                        : title.Trim()
                },
                room = room
            };
        }

        /// <summary>
        /// Strips campaign plumbing from a room: clears <c>behaviorId</c>, <c>sceneName</c>
        /// and <c>narrationKey</c>, removes <c>exit</c>/<c>trigger</c> objects, keeps only the
        /// first <c>stairs</c>, drops characters that <paramref name="combatantAllowed"/>
        /// rejects, clears per-object links, inventories and action requirements, and
        /// replaces restricted item keys with Gold. When no stairs remain, a return
        /// stairs object is added at the grid's centre.
        /// </summary>
        public static void Sanitize(RoomData room, Func<string, bool> combatantAllowed)
        {
            room.behaviorId = null;
            room.sceneName = null;
            room.narrationKey = null;
            if (room.objects == null)
                room.objects = new List<RoomObject>();
            var restricted = new HashSet<string>(RoomValidationContext.RestrictedItemIds, StringComparer.Ordinal);
            bool stairsKept = false;
            // Null entries, exits and triggers go; the first stairs is kept; other objects are
            // removed only when they have a characterId the filter rejects.
            room.objects.RemoveAll(obj =>
            {
                if (obj == null) return true;
                switch (obj.type)
                {
                    case "exit":
                    case "trigger":
                        return true;
                    case "stairs":
                        // Keep exactly one: the first stairs survives, extras are stripped.
                        if (stairsKept) return true;
                        stairsKept = true;
                        break;
                }
                // Characters the combatant filter rejects are removed.
                return !string.IsNullOrEmpty(obj.characterId) && combatantAllowed != null
                    && !combatantAllowed(obj.characterId);
            });
            foreach (RoomObject obj in room.objects)
            {
                obj.enterable = false;
                obj.leadsTo = null;
                obj.dialogueId = null;
                obj.merchant = false;
                obj.hasInventory = false;
                obj.container = false;
                obj.containerKind = null;
                obj.vision = null;
                obj.equipment = null;
                obj.ownerId = null;
                obj.guardedBy = null;
                obj.drops = null;
                obj.visualVariants = null;
                obj.sealLocked = false;
                if (obj.actions != null)
                {
                    foreach (RoomObjectAction action in obj.actions)
                    {
                        if (action == null) continue;
                        action.requires = null;
                        if (action.skillCheck != null) action.skillCheck.rawRoll = false;
                    }
                }
                if (obj.items != null)
                {
                    // Entries carrying an inline item object are dropped; only key-based entries
                    // remain.
                    obj.items.RemoveAll(entry => entry == null || entry.item != null);
                    foreach (ItemEntry entry in obj.items)
                    {
                        // Restricted keys are replaced with Gold rather than removed, so the entry
                        // count stays the same.
                        if (!string.IsNullOrEmpty(entry.itemKey) && restricted.Contains(entry.itemKey))
                            entry.itemKey = "Gold";
                    }
                }
            }
            // Objects are added only after removal, so the new stairs are never filtered. Integer
            // division: a 9 by 6 grid puts them at (4, 3).
            if (!stairsKept)
            {
                room.objects.Add(new RoomObject
                {
                    id = "return_stairs",
                    type = "stairs",
                    prefab = "Shared/Stairs",
                    pos = new[] { room.grid.width / 2, room.grid.height / 2 }
                });
            }
        }
    }
}

namespace Syretec
{
    /// <summary>
    /// Loads ability-icon sprites from the AbilityIcons addressable group on demand.
    /// Each abilityId maps to "&lt;group root&gt;/&lt;abilityId&gt;.png".
    /// </summary>
    public class AbilityIconAddressableService : SyretecAddressableService<Sprite>
    {
        public const string AbilityIconsRootAddress = "Assets/MelsaVik/Addressable Groups/AbilityIcons";

        private static AbilityIconAddressableService _instance;
        public static AbilityIconAddressableService Instance
        {
            get
            {
                // Created lazily on first access, with no locking.
                if (_instance == null)
                {
                    _instance = new AbilityIconAddressableService();
                }
                return _instance;
            }
        }

        public AbilityIconAddressableService() : base()
        {
        }

        public AbilityIconAddressableService(IAddressableLoader<Sprite> loader) : base(loader)
        {
        }

        public static string BuildAddress(string abilityId)
        {
            // Example: "fireball" gives ".../AbilityIcons/fireball.png"; the id goes in unescaped.
            return AbilityIconsRootAddress + "/" + abilityId + ".png";
        }

        public async Task<Sprite> GetOrLoadIconAsync(string abilityId)
        {
            // A null or empty id gives null without a load.
            if (string.IsNullOrEmpty(abilityId))
            {
                return null;
            }
            return await LoadAndCacheAsync(BuildAddress(abilityId));
        }

        public async Task PreloadAsync(IEnumerable<string> abilityIds)
        {
            if (abilityIds == null)
                return;
            var addresses = new List<string>();
            foreach (string id in abilityIds)
            {
                // Null or empty ids are skipped rather than failing the whole preload.
                if (!string.IsNullOrEmpty(id))
                    addresses.Add(BuildAddress(id));
            }
            await LoadAndCacheAllAsync(addresses);
        }

        public Sprite GetCachedIcon(string abilityId)
        {
            if (string.IsNullOrEmpty(abilityId))
                return null;
            // Only reads the cache; returns null until the icon has been loaded.
            return TryGetCached(BuildAddress(abilityId), out var sprite) ? sprite : null;
        }
    }
}
