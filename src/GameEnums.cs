/*
 * Declares the shared enumerations used across the game. They cover message roles and response
 * kinds, game flow states, grid turn and attack outcomes, environment object states and event
 * effects. Two static classes hold fixed string values instead of enum members.
 */
using System;

public enum AIResponseType
{
    Narrative,
    SkillCheck,
    Choice,
}

public enum AIRole
{
    System,
    User,
    Assistant,
    Developer,
}

public enum ActionChoreographyPhase
{
    BeforeImpact,
    AfterImpact,
}

public enum ArrivalTriggerReason
{
    Ignored,
    AlreadyFired,
    NotFromLeftStrip,
    Fired,
}

/// <summary>
/// None is the zero member, so a field or default(CharacterEmotion) that was never set reads as
/// None.
/// </summary>
public enum CharacterEmotion
{
    None,
    Woozy,
}

/// <summary>
/// These are const strings rather than an enum, so they can be used wherever a plain string is
/// expected.
/// </summary>
public static class CustomItemAIKind
{
    public const string Consumable = "consumable";
    public const string Equippable = "equippable";
    public const string Trinket = "trinket";
}

public static class CustomTrapAIDestination
{
    public const string FinalRoomExit = "finalRoomExit";
    public const string NewRoom = "newRoom";
}

public enum DrawingOptionType
{
    Named,
    Enemy,
}

/// <summary>
/// Unity serializes enum fields by their underlying integer, so inserting or reordering members
/// here or in GameState changes what stored values mean.
/// </summary>
[Serializable]
public enum RenraVoScene
{
    StartingScene,
    GameSelection,
    MainScene,
}

public enum EnvironmentObjectState
{
    Locked,
    Closed,
    Open,
    Hidden,
    Unsearched,
    Searched,
}

public enum EventEffectKind
{
    Damage,
    Heal,
    ApplyStatus,
    Despawn,
    StatBuff,
    Unlock,
    GrantSkillProficiency,
    GrantSkill,
    Kill,
    Revive,
    SpawnItem,
    SpawnNpc,
    GiveGold,
    TeleportParty,
    OpenPortal,
    GiveItem,
    ForceSay,
    InterceptSpeech,
    RunBonus,
    OpportunityDefense,
    CombatVotes,
    StealGold,
    TakeFromLootPile,
    LootBody,
    SpendGold,
    EndCombat,
    Rename,
    JumpHeightMultiplier,
}

public enum EventEffectTarget
{
    Stepper,
    Self,
    AllPlayers,
    Host,
}

[Serializable]
public enum GameState
{
    PreGame,
    Lobby,
    BasicCharacterCustomization,
    StatCustomization,
    Intro,
    QuestSelection,
    ReadingPrompt,
    SubmittingAnswers,
    Voting,
    SpecialVoting,
    FinishedVoting,
    SpecialFinishedVoting,
    RevealingTopAnswer,
    SkillCheck,
    ChoiceVoting,
    Combat,
    GridExploration,
    GridCombat,
    GameOver,
}

public enum GridAttackVerdict
{
    Hit,
    Miss,
    Crit,
}

public enum GridTurnMode
{
    Explore,
    Combat,
}
