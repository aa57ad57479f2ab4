namespace Syretec {
    /// <summary>
    /// Source-string keys for narrative content.
    ///
    /// Key scheme:
    ///   quests.{questId}                          → quest
    ///   quests.{q}.scene.{sceneId}                → scene
    ///   {scenePrefix}.sign.{slotId}               → an interactive map sign
    /// </summary>
    public static class QuestLocalizationKey {
        public const string Root = "quests";

        public static string Quest(string questId) {
            return Root + "." + questId;
        }

        /// <summary>
        /// messageSegment: the message's explicit Id when present, else its 0-based index.
        /// </summary>
        public static string MessageSegment(string messageId, int messageIndex) {
            // A null or empty id falls back to the index, so messages without ids stay keyed by
            // position; reordering them changes their keys.
            return string.IsNullOrEmpty(messageId) ? messageIndex.ToString() : messageId;
        }

        public static string Sign(string scenePrefix, string slotId) {
            return scenePrefix + ".sign." + slotId;
        }

        /// <summary>
        /// Example: Scene("q1", "s2") gives "quests.q1.scene.s2".
        /// </summary>
        public static string Scene(string questId, string sceneId) {
            return Quest(questId) + ".scene." + sceneId;
        }
    }
}
