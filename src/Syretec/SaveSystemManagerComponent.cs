using Syretec;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A monobehavior component wrapper for the singleton SaveSystemManager so it will
    /// have access to Awake and for the procedures to be easily called with "new test", "save",
    /// and "load" game test UI button designs.
    /// </summary>
    public class SaveSystemManagerComponent : MonoBehaviour
    {
        private void Awake()
        {
            // Initialize is also called by the Instance getter, so this second call returns
            // immediately.
            SaveSystemManager.Instance.Initialize();
            // Loads straight away, before Steam is ready, so it may read the root-level file; the
            // Steam callback reloads later from the user folder.
            SaveSystemManager.Instance.LoadData();
        }

        /// <summary>
        /// A "TestMe" method style - a test concern that the save data's "completedQuestDictionary" has a way to update
        /// from testing concerns outside of the save system manager.
        /// </summary>
        public void DeveloperTest_AddQuestDictionaryEntry(string questId)
        {
            SaveSystemManager.Instance.DeveloperTest_AddQuestDictionaryEntry(questId);
        }

        public void DeveloperTest_LogLiveDataQuestDictionary()
        {
            SaveSystemManager.Instance.DeveloperTest_LogLiveDataQuestDictionary();
        }

        public void DeveloperTest_SaveData()
        {
            SaveSystemManager.Instance.SaveData();
        }

        public void DeveloperTest_LoadData()
        {
            SaveSystemManager.Instance.LoadData();
        }
    }
}
