/*
 * Holds the game's fixed limits and tuning values as compile-time constants. These include roster,
 * inventory and name sizes, quest and room file and content caps, and vote and audience timings.
 * Being const, each value is inlined into its callers when they compile.
 */
namespace Syretec
{
    public static class GameConstants
    {
        public const int MaxRosterCharacters = 8;
        public const int MaxInventoryStacks = 30;
        /// <summary>
        /// An int divisor of 2 halves a price; under integer division an odd price such as 15 gives
        /// 7.
        /// </summary>
        public const int MerchantSellPriceDivisor = 2;
        /// <summary>
        /// Same text as ActionID.UnarmedStrike but declared separately, so editing one does not
        /// change the other.
        /// </summary>
        public const string UnarmedActionId = "UnarmedStrike";
        /// <summary>
        /// A const false, so any branch on it is fixed at build time, and changing it needs a
        /// rebuild.
        /// </summary>
        public const bool DartSkillGameEnabled = false;
        public const int AnswerMaxLength = 200;
        public const int HeroNameMaxLength = 20;
        public const int PlayerNameMaxLength = 20;
        public const int GmQueueMaxEntries = 8;
        public const int CustomItemNameMaxLength = 24;
        public const int CustomItemDescriptionMaxLength = 90;
        public const int CustomDesignRoundMinSeconds = 120;
        public const int RandomEventTurn = 6;
        public const int RandomEventBoardSize = 100;
        /// <summary>
        /// 524288 bytes is 512 × 1024, that is 512 KiB.
        /// </summary>
        public const int QuestMaxFileBytes = 524288;
        public const int QuestMaxScenes = 25;
        public const int QuestMaxMessagesPerScene = 40;
        public const int QuestMaxObjectsPerScene = 30;
        public const int QuestMaxCharactersTotal = 20;
        public const int SceneMaxVisibleCharacters = 4;
        public const int QuestMaxDialogueLinesPerMessage = 12;
        public const int QuestMaxDrawingOptionsPerMessage = 10;
        public const int QuestMaxSkillChecksPerObject = 8;
        public const int QuestMaxSearchableItemsPerObject = 12;
        public const int QuestMaxConnectionsPerScene = 8;
        public const int QuestTitleMaxLength = 80;
        public const int QuestDescriptionMaxLength = 300;
        public const int QuestFullDetailsMaxLength = 6000;
        public const int QuestSceneDisplayNameMaxLength = 60;
        public const int QuestSceneDescriptionMaxLength = 1500;
        public const int QuestCharacterDisplayNameMaxLength = 40;
        public const int QuestCharacterInfoMaxLength = 1500;
        public const int QuestDialogueLineMaxLength = 500;
        public const int QuestSpatialHintMaxLength = 200;
        public const int QuestObjectDisplayNameMaxLength = 60;
        public const int QuestObjectDescriptionMaxLength = 500;
        public const int QuestSkillCheckDescriptionMaxLength = 300;
        public const int QuestSearchableItemTextMaxLength = 300;
        public const int QuestDrawingPromptMaxLength = 200;
        /// <summary>
        /// The quest difficulty range of 1 to 30 matches the room difficulty range below.
        /// </summary>
        public const int QuestMinDifficultyClass = 1;
        public const int QuestMaxDifficultyClass = 30;
        public const int QuestIdMaxLength = 64;
        /// <summary>
        /// 262144 bytes is 256 KiB, half the quest file cap.
        /// </summary>
        public const int RoomMaxFileBytes = 262144;
        public const int RoomMinGridWidth = 4;
        public const int RoomMinGridHeight = 4;
        /// <summary>
        /// Between the 4 × 4 minimum and the 16 × 12 maximum, a room grid spans 16 to 192 cells.
        /// </summary>
        public const int RoomMaxGridWidth = 16;
        public const int RoomMaxGridHeight = 12;
        public const int RoomMaxObjects = 40;
        public const int RoomMaxSpawnPoints = 16;
        public const int RoomMaxActionsPerObject = 4;
        public const int RoomMaxItemsPerObject = 8;
        public const int RoomMaxOnStepEffects = 3;
        public const int RoomMinEffectAmount = 1;
        public const int RoomMaxEffectAmount = 5;
        public const int RoomMaxObjectHealth = 30;
        public const int RoomTitleMaxLength = 60;
        public const int RoomDescriptionMaxLength = 300;
        public const int RoomIdMaxLength = 64;
        public const int RoomMinDifficultyClass = 1;
        public const int RoomMaxDifficultyClass = 30;
        public const int RoomMaxRules = 24;
        public const int RoomMaxActionsPerRule = 6;
        public const int RoomMaxConditionsPerRule = 4;
        public const int RoomMaxVars = 12;
        public const int RoomMaxChoicesPerRound = 4;
        public const int RoomMaxDialogues = 8;
        public const int RoomMaxDialogueNodes = 20;
        public const int RoomMaxDialogueChoicesPerNode = 4;
        public const int RoomLineMaxLength = 200;
        public const int RoomMaxDialogueGoldCost = 50;
        /// <summary>
        /// Votes have a 60-second window; the 3-second value that follows is the shorter timing
        /// named for when everyone has voted.
        /// </summary>
        public const int VoteCombatVoteWindowSeconds = 60;
        public const int VoteCombatAllVotedSeconds = 3;
        public const int QuestXpPerAnswerVote = 10;
        /// <summary>
        /// A float share; 0.5f halves whatever amount it scales.
        /// </summary>
        public const float QuestKillXpShare = 0.5f;
        public const int AudienceAnswerSeats = 8;
        public const int AudienceGoldCap = 10;
        public const int AudienceHeartbeatSeconds = 60;
        /// <summary>
        /// 180 seconds is three 60-second heartbeat periods.
        /// </summary>
        public const int AudienceStaleSeconds = 180;
    }
}
