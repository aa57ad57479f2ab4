/*
 * Holds the caps that room content is checked against and the codes a room check can report. The
 * byte caps use long arithmetic: 256 * 1024 = 262144 bytes per room file, with the same
 * 4194304-byte workshop cap and 1048576-byte preview cap as quests. Grid sides range from 4 to 16
 * wide and 4 to 12 high, so the largest grid has 16 * 12 = 192 cells. Effect amounts run from 1 to
 * 5.
 */
namespace Syretec
{
	public static class RoomLimits
	{
		public const long MaxRoomFileBytes = 256L * 1024L;
		public const long MaxWorkshopItemBytes = 4L * 1024L * 1024L;
		public const long MaxPreviewImageBytes = 1024L * 1024L;
		public const int MinGridWidth = 4;
		public const int MinGridHeight = 4;
		public const int MaxGridWidth = 16;
		public const int MaxGridHeight = 12;
		public const int MaxObjects = 40;
		public const int MaxSpawnPoints = 16;
		public const int MaxActionsPerObject = 4;
		public const int MaxItemsPerObject = 8;
		public const int MaxOnStepEffects = 3;
		public const int MinEffectAmount = 1;
		public const int MaxEffectAmount = 5;
		public const int MaxObjectHealth = 30;
		public const int MaxTitleLength = 60;
		public const int MaxDescriptionLength = 300;
		public const int MaxIdLength = 64;
		public const int MinDifficultyClass = 1;
		public const int MaxDifficultyClass = 30;
		public const int MaxRules = 24;
		public const int MaxActionsPerRule = 6;
		public const int MaxConditionsPerRule = 4;
		public const int MaxVars = 12;
		public const int MaxChoicesPerRound = 4;
		public const int MaxDialogues = 8;
		public const int MaxDialogueNodes = 20;
		public const int MaxDialogueChoicesPerNode = 4;
		public const int MaxLineLength = 200;
		public const int MaxDialogueGoldCost = 50;
	}

	/// <summary>
	/// Codes are implicitly numbered from MissingRoomId = 0 to DialogueNodeUnreachable = 44.
	/// Appending keeps the existing numbers, while inserting a code shifts every later one.
	/// </summary>
	public enum RoomValidationCode
	{
		MissingRoomId,
		BadIdNamespace,
		ReservedRoomId,
		MissingTitle,
		StringTooLong,
		NoGrid,
		GridOutOfRange,
		CellOutOfBounds,
		TooFewWalkableCells,
		MissingReturnStairs,
		ExtraReturnStairs,
		BadStairsPlacement,
		BadIdFormat,
		DuplicateId,
		LimitExceeded,
		MissingPosition,
		PositionOutOfBounds,
		BadSize,
		TypeNotAllowed,
		FieldNotAllowed,
		MissingFacing,
		BadFacing,
		BadCharacterId,
		BadItemId,
		ItemNotAllowed,
		BadTemplate,
		BadPrefab,
		BadEffect,
		EffectAmountOutOfRange,
		BadStatus,
		BadSkill,
		BadActionId,
		BadBaseStats,
		RoomTooLarge,
		UnknownObjectRef,
		BadDialogueRef,
		MissingRuleField,
		SuspiciousDifficultyClass,
		UnreachableCells,
		SpawnOnBlockedCell,
		RevealCheckOnVisibleObject,
		LockedWithoutLockpick,
		EmptyRoom,
		MinPlayersOutOfRange,
		DialogueNodeUnreachable
	}
}
