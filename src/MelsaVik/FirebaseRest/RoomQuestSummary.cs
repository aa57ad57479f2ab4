using System.Collections.Generic;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Builds the room-doc patch that publishes the quest's id, title and
    /// description under the `quest` key.
    /// </summary>
    public static class RoomQuestSummary
    {
        /// <summary>
        /// The quest key is replaced as a whole, so any other fields under quest are removed; a
        /// null quest throws.
        /// </summary>
        public static Dictionary<string, object> Patch(QuestData quest) => new Dictionary<string, object>
        {
            ["quest"] = new Dictionary<string, object>
            {
                ["id"] = quest.QuestId,
                ["title"] = quest.Title,
                ["description"] = quest.Description,
            }
        };
    }
}
