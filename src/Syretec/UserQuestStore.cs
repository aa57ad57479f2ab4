using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Local storage for quest drafts as plain JSON files. Drafts live under
    /// PersistentStorage.RootPath/SaveDataSteamUsers/{SteamID64}/UserQuests/{quest_id}/. A quest
    /// folder holds:
    ///
    ///   quest.dbquest.json    the current file
    ///   preview.png           optional; at most 1 MB
    ///
    /// Quest files are written through AtomicFile.
    /// </summary>
    public sealed class UserQuestStore
    {
        public const string RootFolderName = "UserQuests";
        public const string PreviewFileName = "preview.png";

        private const long MaxPreviewPngBytes = 1048576L;

        private readonly string rootDirectory;

        /// <param name="rootDirectory">
        /// Already-resolved UserQuests folder. Tests pass a temp directory
        /// here rather than going through PersistentStorage.
        /// </param>
        public UserQuestStore(string rootDirectory)
        {
            // Rejecting a blank root keeps Path.Combine from resolving quest folders against the
            // working directory.
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("rootDirectory");
            }

            this.rootDirectory = rootDirectory;
        }

        /// <summary>
        /// Store for the logged-in Steam user, parallel to the save-file paths. Falls back to a
        /// shared folder when the Steam user is unavailable.
        /// </summary>
        public static UserQuestStore CreateDefault()
        {
            string root;
            try
            {
                // The folder sits beside the user's save data; for example, Steam user
                // 76561198000000000 gets RootPath/SaveDataSteamUsers/76561198000000000/UserQuests.
                string steamId = SteamManager.GetUsersSteamID_As_Ulong().ToString();
                root = Path.Combine(PersistentStorage.RootPath, "SaveDataSteamUsers", steamId, RootFolderName);
            }
            catch
            {
                // Steam not ready (e.g. editor play mode); use a shared fallback folder.
                UnityEngine.Debug.LogWarning("[UserQuestStore] Steam user unavailable; using shared UserQuests folder.");
                root = Path.Combine(PersistentStorage.RootPath, RootFolderName);
            }

            return new UserQuestStore(root);
        }

        public string RootDirectory => rootDirectory;

        /// <summary>
        /// All quest records found on disk, most recently modified first. Unreadable files are skipped and
        /// logged rather than thrown, so one corrupt draft does not hide the rest.
        /// </summary>
        public IReadOnlyList<UserQuestRecord> ListQuests()
        {
            var records = new List<UserQuestRecord>();
            if (!Directory.Exists(rootDirectory))
            {
                return records;
            }

            // Each subfolder is one quest; folders without quest.dbquest.json are skipped
            // silently, while failed parses are logged.
            foreach (string directory in Directory.GetDirectories(rootDirectory))
            {
                string filePath = Path.Combine(directory, UserQuestFile.FileName);
                if (!File.Exists(filePath))
                {
                    continue;
                }

                UserQuestParseResult parsed = UserQuestFile.ParseFile(filePath);
                if (!parsed.Success)
                {
                    UnityEngine.Debug.LogWarning($"[UserQuestStore] Skipping {directory}: {parsed.Error}");
                    continue;
                }

                records.Add(new UserQuestRecord
                {
                    Quest = parsed.Quest,
                    Manifest = parsed.Manifest,
                    FolderPath = directory,
                });
            }

            // Records without a manifest sort last, since DateTime.MinValue is the oldest value.
            return records.OrderByDescending(record => record.Manifest?.ModifiedUtc ?? DateTime.MinValue).ToList();
        }

        /// <summary>Null if no draft with that ID exists or the file cannot be read.</summary>
        public UserQuestRecord Load(string questId)
        {
            // GetQuestFolder throws for a null or empty id before any disk access.
            string filePath = Path.Combine(GetQuestFolder(questId), UserQuestFile.FileName);
            if (!File.Exists(filePath))
            {
                return null;
            }

            UserQuestParseResult parsed = UserQuestFile.ParseFile(filePath);
            if (!parsed.Success)
            {
                UnityEngine.Debug.LogWarning($"[UserQuestStore] Failed to load {questId}: {parsed.Error}");
                return null;
            }

            return new UserQuestRecord
            {
                Quest = parsed.Quest,
                Manifest = parsed.Manifest,
                FolderPath = GetQuestFolder(questId),
            };
        }

        /// <summary>Writes the in-memory quest to disk atomically and returns the saved record.</summary>
        /// <param name="quest">The quest; must have a user.* ID (validation is the editor's job).</param>
        /// <param name="manifest">
        /// Null synthesizes a default manifest. CreatedUtc is kept when already set
        /// on the given manifest. ModifiedUtc is always written
        /// by this method regardless of what is provided.
        /// </param>
        public UserQuestRecord SaveDraft(QuestData quest, UserQuestManifest manifest)
        {
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }

            // Only user.* ids may be written, so Workshop and shipped creator quests never get a
            // draft folder here.
            if (!UserQuestIds.IsLocal(quest.QuestId))
            {
                throw new ArgumentException(
                    $"Only local (user.*) quests can be saved as drafts, got '{quest.QuestId}'.");
            }

            if (manifest == null)
            {
                manifest = new UserQuestManifest();
            }
            // A default CreatedUtc marks a new draft; an existing timestamp is kept across saves.
            if (manifest.CreatedUtc == default)
            {
                manifest.CreatedUtc = DateTime.UtcNow;
            }
            // ModifiedUtc is set on every save, which is the key ListQuests sorts by.
            manifest.ModifiedUtc = DateTime.UtcNow;

            string folder = GetQuestFolder(quest.QuestId);
            // Creates the folder before writing so a first save of a new id succeeds.
            Directory.CreateDirectory(folder);

            string json = UserQuestFile.Serialize(quest, manifest);
            // The quest file goes through AtomicFile, unlike the preview image below, which is
            // written directly.
            AtomicFile.WriteAllText(Path.Combine(folder, UserQuestFile.FileName), json);

            return new UserQuestRecord
            {
                Quest = quest,
                Manifest = manifest,
                FolderPath = folder,
            };
        }

        /// <summary>Removes the quest folder and everything in it.</summary>
        public void Delete(string questId)
        {
            // Deleting a missing quest does nothing; an empty id still throws from GetQuestFolder.
            string folder = GetQuestFolder(questId);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }

        public string GetQuestFolder(string questId)
        {
            if (string.IsNullOrEmpty(questId))
            {
                throw new ArgumentException("questId");
            }
            // The id is used as a path segment as-is, so it must be a valid folder name.
            return Path.Combine(rootDirectory, questId);
        }

        public string GetPreviewPath(string questId)
        {
            string path = Path.Combine(GetQuestFolder(questId), PreviewFileName);
            // Returns null rather than the path when no preview exists.
            return File.Exists(path) ? path : null;
        }

        /// <summary>Caller must pre-validate the PNG; only the size (at most 1 MB) is checked here.</summary>
        public void SavePreviewImage(string questId, byte[] png)
        {
            if (png == null || png.Length == 0)
            {
                throw new ArgumentException("png");
            }
            if (png.Length > MaxPreviewPngBytes)
            {
                throw new ArgumentException(
                    $"Preview image is {png.Length} bytes (max {MaxPreviewPngBytes}).");
            }

            string folder = GetQuestFolder(questId);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, PreviewFileName), png);
        }
    }
}
