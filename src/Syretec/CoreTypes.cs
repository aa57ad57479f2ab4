/*
 * Shared enums, string constants and a serializable struct used across the game; none holds logic,
 * so the meaning of each value is set by the code that reads it.
 */
using System;
using UnityEngine;

namespace Syretec
{
    public enum SpawnableObjectType
    {
        Crate,
        Barrel,
        Potion,
        Rope,
        Key,
        Torch,
        Chest,
        Boulder,
        Ladder,
        Lever,
    }

    public enum SpeedTone
    {
        Slower,
        Default,
        Faster,
    }

    public enum StageCastPlacement
    {
        SceneCanvas,
        SceneInScene,
        PartyGrid,
    }

    public enum StageSpeakerCue
    {
        Neutral,
        Speaking,
        Holding,
        Listening,
    }

    public enum StatusAilmentType
    {
        /// <summary>
        /// None is 0, so a default or unassigned StatusAilmentType reads as None.
        /// </summary>
        None,
        Stunned,
        Slowed,
        Hasten,
        Poisoned,
        Shielded,
        Taunted,
        Immobile,
        ExtraAction,
        SkippedThisTurn,
        Stealthy,
        Strengthened,
        Weakened,
        Blessed,
        Invincible,
        Protecting,
        Protected,
        Buddy,
        Solo,
        Invisible,
        Fragile,
    }

    public enum StructuredResponseType
    {
        Narrative,
        SkillCheck,
        Choice,
    }

    public enum TargetType
    {
        /// <summary>
        /// None is 0 and so the value of an unassigned TargetType field.
        /// </summary>
        None,
        Self,
        SingleEnemy,
        SingleAlly,
        AllEnemies,
        AllAllies,
        Any,
        RandomEnemy,
        RandomAlly,
        SingleDeadAlly,
        // The acting combatant; vote-combat steps name it beside Self.
        Actor,
    }

    public enum Team
    {
        Players,
        Enemies,
    }

    /// <summary>
    /// Serializable lets Unity save the two public fields with whatever object holds a TeamMember;
    /// the Tooltip text appears only in the inspector.
    /// </summary>
    [Serializable]
    public struct TeamMember
    {
        [Tooltip("The person's display name exactly as it should appear in credits.")]
        public string name;

        [Tooltip("Localization key for their role, e.g. \"credits.role.director\".")]
        public string roleKey;
    }

    public enum ThrowStage
    {
        Screen,
        Grid,
    }

    public static class TongueID
    {
        /// <summary>
        /// These are const strings, so their values are copied into each caller at compile time;
        /// changing one needs every caller rebuilt.
        /// </summary>
        public const string Greenspeak = "Greenspeak";
        public const string Bluespeak = "Bluespeak";
    }

    public static class UnlockGrantSources
    {
        public const string QuestReward = "questReward";
        public const string UnlockShop = "unlockShop";
    }

    /// <summary>
    /// None is 0, so an unset UnlockableKind is None rather than Skin.
    /// </summary>
    public enum UnlockableKind
    {
        None,
        Skin,
        Dice,
        Account,
    }

    /// <summary>
    /// Local is 0 here and in UserRoomSource, so an unset source of either kind reads as Local.
    /// </summary>
    public enum UserQuestSource
    {
        Local,
        Workshop,
    }

    public enum UserRoomSource
    {
        Local,
        Workshop,
    }
}
