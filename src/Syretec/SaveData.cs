using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

namespace Syretec
{
    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// The application version the data was created with.
        /// </summary>
        public string gameVersion;

        /// <summary>
        /// QuestIds that the player has completed, mapped to the first-completion timestamp
        /// (AddCompletedQuestEntryAndSave keeps it on re-fire).
        /// </summary>
        public Dictionary<string, DateTime> completedQuestDictionary;
        public Dictionary<string, QuestPriorityPreference> questPriorityPreferenceDictionary;

        /// <summary>
        /// Newtonsoft runs this constructor before filling fields, so keys missing from the JSON
        /// keep these defaults and gameVersion falls back to the running version.
        /// </summary>
        public SaveData()
        {
            gameVersion = Application.version;
            completedQuestDictionary = new Dictionary<string, DateTime>();
            questPriorityPreferenceDictionary = new Dictionary<string, QuestPriorityPreference>();
        }

        public void ProcessLoadingFromThisData()
        {
        }
    }
}
