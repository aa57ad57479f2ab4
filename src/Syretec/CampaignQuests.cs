using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The campaign's quest ids: the room ids of any content file that carries room data and resolves.
    /// </summary>
    public static class CampaignQuests
    {
        /// <summary>Whether the campaign has this quest — the room ids of a shipped content file.</summary>
        public static bool IsCampaignQuest(string questId)
            => !string.IsNullOrEmpty(questId) &&
               UserRoomIds.IsUserRoom(questId) && UserRoomCatalog.Get(questId) != null;

        /// <summary>
        /// The wanted board / quest progression entries for the campaign's rooms, keyed by room id. Carries
        /// the title + description the room's content file declares, so the screens show the room's own text
        /// rather than bare ids.
        /// </summary>
        public static Dictionary<string, QuestData> BuildBoardEntries()
        {
            var entries = new Dictionary<string, QuestData>();
            foreach (var pair in UserRoomCatalog.Rooms)
            {
                UserRoomDocument document = pair.Value;
                // Entries whose document or room data is missing are skipped, so the board lists
                // only playable rooms.
                if (document?.room == null)
                {
                    continue;
                }
                // A blank or missing title falls back to the room id; a missing description
                // becomes empty.
                string title = string.IsNullOrWhiteSpace(document.def?.title) ? pair.Key : document.def.title;
                // The room id serves as both of the first two QuestData arguments. A later
                // duplicate key overwrites an earlier one.
                entries[pair.Key] = new QuestData(pair.Key, pair.Key, title, document.def?.description ?? string.Empty,
                    string.Empty, null, null, null, null);
            }
            return entries;
        }
    }
}
