/*
 * Holds the numeric caps that quest content is checked against and the codes a check can report.
 * The byte caps are long and built from long literals: 512 * 1024 = 524288 bytes for a quest file,
 * 4 * 1024 * 1024 = 4194304 for a workshop item, and 1024 * 1024 = 1048576 for a preview image.
 * Count and length caps are plain int values, and difficulty classes span 1 to 30.
 */
namespace Syretec
{
	public static class QuestLimits
	{
		public const long MaxQuestFileBytes = 512L * 1024L;
		public const long MaxWorkshopItemBytes = 4L * 1024L * 1024L;
		public const long MaxPreviewImageBytes = 1024L * 1024L;
		public const int MaxScenes = 25;
		public const int MaxMessagesPerScene = 40;
		public const int MaxObjectsPerScene = 30;
		public const int MaxCharactersTotal = 20;
		public const int MaxDialogueLinesPerMessage = 12;
		public const int MaxDrawingOptionsPerMessage = 10;
		public const int MaxSkillChecksPerObject = 8;
		public const int MaxSearchableItemsPerObject = 12;
		public const int MaxConnectionsPerScene = 8;
		public const int MaxTitleLength = 80;
		public const int MaxDescriptionLength = 300;
		public const int MaxFullDetailsLength = 6000;
		public const int MaxSceneDisplayNameLength = 60;
		public const int MaxSceneDescriptionLength = 1500;
		public const int MaxCharacterDisplayNameLength = 40;
		public const int MaxCharacterInfoLength = 1500;
		public const int MaxDialogueLineLength = 500;
		public const int MaxSpatialHintLength = 200;
		public const int MaxObjectDisplayNameLength = 60;
		public const int MaxObjectDescriptionLength = 500;
		public const int MaxSkillCheckDescriptionLength = 300;
		public const int MaxSearchableItemTextLength = 300;
		public const int MaxDrawingPromptLength = 200;
		public const int MinDifficultyClass = 1;
		public const int MaxDifficultyClass = 30;
		public const int MaxIdLength = 64;
	}

	/// <summary>
	/// Codes are implicitly numbered from 0 in declaration order, from MissingQuestId = 0 to
	/// SuspiciousInitialState = 31. Adding a code anywhere but the end renumbers the later ones for
	/// anything that stores them as integers.
	/// </summary>
	public enum QuestValidationCode
	{
		MissingQuestId,
		IdMismatch,
		BadIdNamespace,
		ReservedQuestId,
		MissingTitle,
		MissingDescription,
		NoScenes,
		BadFirstScene,
		SceneKeyMismatch,
		UnreachableScene,
		BadConnectionTarget,
		BadEnvironmentId,
		DuplicateMessageId,
		BrokenMessageChain,
		MessageChainCycle,
		BadDrawingOption,
		BadCombatantId,
		BadSkill,
		BadIdFormat,
		DuplicateId,
		LimitExceeded,
		StringTooLong,
		QuestTooLarge,
		UnknownVisibleCharacter,
		UnknownSpeaker,
		UnknownPartyMessage,
		SuspiciousDifficultyClass,
		NamedDrawingSlotHint,
		RoomIdIgnored,
		BadVoiceSettings,
		CrossSceneMessageJump,
		SuspiciousInitialState
	}
}
