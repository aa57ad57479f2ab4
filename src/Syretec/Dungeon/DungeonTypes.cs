/*
 * Enums and room-id constants for the dungeon, plus two interfaces: one that receives world
 * effects (spawns, gold and item grants, forced speech, a party teleport and portals) and a banner
 * that can only be dismissed.
 */
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    public enum Direction
    {
        /// <summary>
        /// Values are North 0, South 1, East 2, West 3; the order is not clockwise, so adding one
        /// to a Direction does not turn it a quarter.
        /// </summary>
        North,
        South,
        East,
        West,
    }

    public enum DoorColor
    {
        /// <summary>
        /// Red is 0 and Gold is 13 in declared order; inserting a colour mid-list renumbers every
        /// later one wherever colours are stored as numbers.
        /// </summary>
        Red,
        Orange,
        Yellow,
        Green,
        Blue,
        Purple,
        Black,
        White,
        Grey,
        Brown,
        Pink,
        Cyan,
        LightBlue,
        Gold,
    }

    public enum DoorType
    {
        /// <summary>
        /// Open is 0, so an unset DoorType is Open.
        /// </summary>
        Open,
        Locked,
        SealLocked,
    }

    public enum GridCombatBannerKind
    {
        CombatStart,
        Victory,
    }

    /// <summary>
    /// The first three members match BubbleFollowStep in ReadingPrompt by name and value; Expired
    /// and Lost extend it, so converting between the two by number only holds for 0 to 2.
    /// </summary>
    public enum GridSpeechStep
    {
        Stay,
        Shift,
        Replace,
        Expired,
        Lost,
    }

    /// <summary>
    /// Observed is 0 and there is no None member, so an unset HideRefusalReason still names a
    /// reason.
    /// </summary>
    public enum HideRefusalReason
    {
        Observed,
        InCombat,
        NoAction,
    }

    public interface IGridWorldEffectHandler
    {
        void SpawnItem(string itemId, int quantity, string sourceObjectId);
        void SpawnNpcs(string characterId, int count, string dialogueId, string sourceObjectId);
        void GiveGold(IReadOnlyList<string> playerIds, int amount);
        void GiveItem(IReadOnlyList<string> playerIds, string itemId, int quantity);
        void ForceSay(IReadOnlyList<string> playerIds, string text);
        void TeleportParty(string targetSectionId);
        /// <summary>
        /// arrivalCell is a nullable tuple, so a caller may pass null to give no arrival cell;
        /// otherwise it is an x, y pair.
        /// </summary>
        void OpenPortal(string sourceObjectId, string targetSectionId, (int x, int y)? arrivalCell);
    }

    public interface IWorldTextBanner
    {
        void Dismiss();
    }

    public static class LabyrinthRoomId
    {
        /// <summary>
        /// Every id starts with labyrinth_, and sub-rooms such as the first and second Monty Hall
        /// rooms have their own full strings.
        /// </summary>
        public const string Library = "labyrinth_library";
        public const string Prison = "labyrinth_prison";
        public const string ArtGallery = "labyrinth_art_gallery";
        public const string MontyHall = "labyrinth_monty_hall";
        public const string MontyHallFirst = "labyrinth_monty_hall_first";
        public const string MontyHallSecond = "labyrinth_monty_hall_second";
        public const string GnomishBridge = "labyrinth_gnomish_bridge";
        public const string GnomishBridgeUpper = "labyrinth_gnomish_bridge_upper";
        public const string Lottery = "labyrinth_lottery";
        public const string CustomTrap = "labyrinth_custom_trap";
        public const string CustomItem = "labyrinth_custom_item";
        public const string CustomEnemy = "labyrinth_custom_enemy";
        public const string RiddleRoom = "labyrinth_riddle_room";
        public const string MerchantBram = "labyrinth_merchant_bram";
        public const string TributeRoom = "labyrinth_tribute_room";
        public const string Trolls = "labyrinth_trolls";
        public const string MimicRoom = "labyrinth_mimic_room";
        public const string Ramparts = "labyrinth_ramparts";
        public const string TwoGuards = "labyrinth_two_guards";
        public const string TwoGuardsChamber = "labyrinth_two_guards_chamber";
        public const string TwoGuardsReward = "labyrinth_two_guards_reward";
        public const string TwoGuardsDanger = "labyrinth_two_guards_danger";
        public const string StartingHallway = "labyrinth_starting_hallway";
        public const string FinalRoom = "labyrinth_final_room";
        public const string FinalBoss = "labyrinth_final_boss";
        public const string DemoExit = "labyrinth_demo_exit";
    }

    public enum RoaringSealSlotVisual
    {
        /// <summary>
        /// Empty is 0 and so the value of an unset slot visual.
        /// </summary>
        Empty,
        Gained,
        JustGained,
    }

    public enum SectionType
    {
        Room,
        Hallway,
        FinalRoom,
        HiddenPassage,
        Entrance,
    }

    public enum SoundEffectDungeon
    {
        /// <summary>
        /// None is 0, so an unset SoundEffectDungeon holds None.
        /// </summary>
        None,
        Combat_Action_Fireball,
        Combat_Barrel_Explosion,
        Combat_GoldSnake_Attack_1,
        Combat_GoldSnake_Death,
        Combat_GoldSnake_Gulp_1,
        Combat_GoldSnake_Gulp_2,
        Combat_GoldSnake_Hiss_1,
        Combat_GoldSnake_Hurt_1,
        Combat_GoldSnake_Impact_Coins_1,
        Combat_GoldSnake_Intro_Scream,
        Combat_GoldSnake_Rattle_Coins_1,
        Combat_GoldSnake_Rattle_Coins_2,
        Combat_GoldSnake_Rattle_Coins_3,
        Combat_GoldSnake_Rattle_Movement_1,
        Combat_GoldSnake_Rattle_Movement_2,
        Combat_GoldSnake_Regurgitate_Buildup_1,
        Combat_GoldSnake_Wretch_1,
        TextLoop,
        UI_PerceptionReveal,
        UI_SkillCheck_Start,
        UI_SkillCheck_Success,
        UI_SkillCheck_Failure,
    }
}
