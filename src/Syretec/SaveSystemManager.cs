/*
 * Keeps the player's SaveData in one static LiveData object and moves it to and from a JSON file.
 * The singleton subscribes to Steam's initialization event when it is created. When that event
 * fires, LoadData reads the file from the user's folder under PersistentStorage.RootPath, and
 * falls back to default data if the file is missing, empty, unparsable or unreadable. Quest
 * completions are written at once, while priority preferences change only in memory until the next
 * SaveData call.
 */
using System;
using System.Collections.Generic;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Tracks SaveData, subscribes to the SteamManager initialization callback, and writes JSON through
    /// PersistentStorage into a per-Steam-user subdirectory.
    /// </summary>
    public class SaveSystemManager
    {
        private static SaveSystemManager _instance;
        private static readonly object _lock = new object();

        public static SaveSystemManager Instance
        {
            get
            {
                // Double-checked locking. The unlocked test skips the lock once the instance
                // exists. The test inside the lock stops two threads from both creating and
                // subscribing an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SaveSystemManager();
                            _instance.Initialize();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Static and shared by every instance. It stays null until LoadData, InitializeLiveData or
        /// SetQuestPriorityPreferences assigns it.
        /// </summary>
        public static SaveData LiveData { get; private set; }
        private bool _isInitialized;

        public static string saveDataFileName = "SaveData.json";

        private SaveSystemManager() { }

        public void Initialize()
        {
            // Prevents a second subscription, since the Instance getter already calls Initialize
            // and the component's Awake calls it again.
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            SteamManager.OnSteamInitialized += UniqueUserIDBecameAvailableCallback;
        }

        public static void ResetInstance()
        {
            lock (_lock)
            {
                if (_instance != null)
                {
                    // Unsubscribes the old instance so the Steam event no longer loads through it.
                    // The next Instance access builds and subscribes a fresh one.
                    SteamManager.OnSteamInitialized -= _instance.UniqueUserIDBecameAvailableCallback;
                    _instance = null;
                }
                LiveData = null;
            }
        }

        public void InitializeLiveData()
        {
            if (LiveData == null)
            {
                LiveData = new SaveData();
            }
        }

        // Runs once Steam has initialized and the user's id is known; loads that user's save data.
        public void UniqueUserIDBecameAvailableCallback()
        {
            Debug.Log("SaveSystem: UniqueUserIDBecameAvailableCallback, attempting to load unique user's saved data.");
            LoadData();
        }

        public bool DoesSavedFileExist()
        {
            // Resolving the path creates the per-user directory as a side effect, even when only
            // checking for the file.
            return System.IO.File.Exists(GetFinalFullFilePathIncludingExtension());
        }

        public void SaveData()
        {
            if (LiveData == null)
            {
                Debug.LogWarning("SaveSystem: liveData was null when attempting to save data");
                return;
            }

            // Resolving this path creates the per-user directory when missing, so a first save
            // does not fail on an absent folder. It is the same path
            // GetFinalFullFilePathIncludingExtension returns.
            var path = System.IO.Path.Combine(GetSaveDataPathIncludingUniqueUserSubdirectory(), saveDataFileName);

            Debug.Log($"SaveSystem: Attempting to save data to path: {path}");
            var jsonString = JsonConvert.SerializeObject(LiveData, Formatting.Indented);
            System.IO.File.WriteAllText(path, jsonString);
            Debug.Log($"SaveSystem: Sucessfully saved to path: {path}");
        }

        public void LoadData()
        {
            // Path resolution sits outside the try, so a failure to create the user directory
            // propagates out of LoadData instead of falling back to defaults.
            var path = GetFinalFullFilePathIncludingExtension();
            Debug.Log($"SaveSystem: Attempting to load data from path: {path}");

            if (!System.IO.File.Exists(path))
            {
                Debug.LogWarning("SaveSystem: LoadData() called but no save file found. Generating default data.");
                LiveData = new SaveData();
            }
            else
            {
                try
                {
                    var jsonString = System.IO.File.ReadAllText(path);

                    if (string.IsNullOrWhiteSpace(jsonString))
                    {
                        Debug.LogWarning("SaveSystem: Save file is empty. Generating default data.");
                        LiveData = new SaveData();
                    }
                    else
                    {
                        // A JSON literal null deserializes to null, and the check below turns that
                        // into defaults.
                        LiveData = JsonConvert.DeserializeObject<SaveData>(jsonString);

                        if (LiveData == null)
                        {
                            Debug.LogWarning("SaveSystem: Failed to parse JSON. Save file may be corrupted. Generating default data.");
                            LiveData = new SaveData();
                        }
                        else
                        {
                            Debug.Log("SaveSystem: Successfully loaded data.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"SaveSystem: Exception while loading data: {ex.Message}\n{ex.StackTrace}");
                    LiveData = new SaveData();
                }
            }

            // Every branch above leaves LiveData non-null, so this hook runs on the data just
            // loaded or created.
            LiveData?.ProcessLoadingFromThisData();
        }

        public string GetFinalFullFilePathIncludingExtension()
        {
            var path = GetSaveDataPathIncludingUniqueUserSubdirectory();
            return System.IO.Path.Combine(path, saveDataFileName);
        }

        public string GetSaveDataPathIncludingUniqueUserSubdirectory()
        {
            var path = PersistentStorage.RootPath;

            var uniqueUserSubdirectory = GetPlatformSpecificUniqueUserSubDirectory();

            if (string.IsNullOrWhiteSpace(uniqueUserSubdirectory))
            {
                return path;
            }

            path = System.IO.Path.Combine(path, uniqueUserSubdirectory);

            if (!System.IO.Directory.Exists(path))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Unable to create subdirectory: {path}");
                    // Rethrows after logging, so the error reaches SaveData, LoadData or
                    // DoesSavedFileExist.
                    throw ex;
                }
            }

            return path;
        }

        public string GetPlatformSpecificUniqueUserSubDirectory()
        {
            try
            {
                string platformDependentUniqueUserID = SteamManager.GetUsersSteamID_As_Ulong().ToString() ?? "";
                // A Steam id of 42 gives SaveDataSteamUsers/42 under the root. If the lookup
                // throws, the empty string below puts the file directly in the root.
                return System.IO.Path.Combine("SaveDataSteamUsers", platformDependentUniqueUserID);
            }
            catch
            {
                Debug.LogWarning("SaveSystem: Unable to get Steam user-specific save file path (Steam may not have finished initializing). Using default save location");
            }

            return "";
        }

        public void AddCompletedQuestEntryAndSave(string completedQuestId)
        {
            // Before any data exists, the completion is not recorded at all.
            if (LiveData == null || LiveData.completedQuestDictionary == null)
            {
                return;
            }

            // A quest re-fired later does not overwrite its first completion timestamp.
            if (LiveData.completedQuestDictionary.TryAdd(completedQuestId, DateTime.Now))
            {
                // Writes only when the id is new, so repeat completions cause no disk write.
                this.SaveData();
            }
        }

        public Dictionary<string, DateTime> TryGettingCompletedQuestDictionary()
        {
            if (LiveData == null || LiveData.completedQuestDictionary == null)
            {
                return null;
            }

            // Returns the live dictionary, not a copy. A caller's edits change LiveData and are
            // written on the next save.
            return LiveData.completedQuestDictionary;
        }

        public void SetQuestPriorityPreferenceEntry(string questId, QuestPriorityPreference priority)
        {
            if (LiveData == null || LiveData.questPriorityPreferenceDictionary == null)
            {
                return;
            }

            // Overwrites any earlier preference for the id. Nothing is written until SaveData
            // runs.
            LiveData.questPriorityPreferenceDictionary[questId] = priority;
        }

        public void SetQuestPriorityPreferences(Dictionary<string, QuestPriorityPreference> preferences)
        {
            if (LiveData == null)
            {
                // Creates default data first, so this works even before any load.
                LiveData = new SaveData();
            }

            // Copies the argument so the caller's later edits don't reach LiveData. Passing null
            // leaves no dictionary, after which single-entry sets are ignored and lookups return
            // Default.
            LiveData.questPriorityPreferenceDictionary = preferences == null
                ? null
                : new Dictionary<string, QuestPriorityPreference>(preferences);
        }

        public Dictionary<string, QuestPriorityPreference> TryGettingQuestPriorityPreferenceDictionary()
        {
            if (LiveData == null || LiveData.questPriorityPreferenceDictionary == null)
            {
                return null;
            }

            return LiveData.questPriorityPreferenceDictionary;
        }

        public QuestPriorityPreference GetValueOrDefaultForQuestPriorityPreference(string questid)
        {
            if (LiveData == null || LiveData.questPriorityPreferenceDictionary == null)
            {
                return QuestPriorityPreference.Default;
            }

            // A quest with no stored preference gets Default, as does every lookup while no data
            // is loaded.
            if (LiveData.questPriorityPreferenceDictionary.TryGetValue(questid, out var preference))
            {
                return preference;
            }

            return QuestPriorityPreference.Default;
        }

        /// <summary>
        /// A "TestMe" method style - a test concern that the save data's "completedQuestDictionary" has a way to update
        /// from testing concerns outside of the save system manager.
        /// </summary>
        public void DeveloperTest_AddQuestDictionaryEntry(string questId)
        {
            // Uses the normal path, so a new id is saved to disk immediately.
            AddCompletedQuestEntryAndSave(questId);
        }

        public void DeveloperTest_LogLiveDataQuestDictionary()
        {
            if (LiveData?.completedQuestDictionary == null)
            {
                return;
            }

            foreach (var kvp in LiveData.completedQuestDictionary)
            {
                // Logs only the ids, not their completion timestamps.
                Debug.Log($"quest completed: {kvp.Key}");
            }
        }
    }
}
