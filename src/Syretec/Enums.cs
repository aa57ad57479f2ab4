/*
 * Declares the game's shared enums. None assigns explicit values, so each member's value is its
 * position counting from zero, and the first member is what default(T) and an unset field hold.
 * Inserting or reordering members shifts every later value and changes any int that was stored or
 * cast.
 */
namespace Syretec
{
    public enum AnswerAbilityKind
    {
        Action,
        Tongue
    }

    public enum AnswerCardFace
    {
        Parchment,
        Polaroid
    }

    /// <summary>
    /// Allowed is zero, so an uninitialized verdict reads as success; the other members are ways an
    /// allow can be refused.
    /// </summary>
    public enum AudienceAllowVerdict
    {
        Allowed,
        NotAudienceHost,
        WrongPhase,
        NotAccepted,
        AlreadyAllowed,
        BallotFull,
        Duplicate,
        BreaksRule
    }

    /// <summary>
    /// As with AudienceAllowVerdict, the success value Removed is zero and therefore the default.
    /// </summary>
    public enum AudienceRemoveVerdict
    {
        Removed,
        NotAudienceHost,
        WrongPhase,
        NotTaken
    }

    public enum AudienceRoundMode
    {
        Hidden,
        Watch,
        Open
    }

    public enum BuildFlavor
    {
        Full,
        SteamDemo
    }

    /// <summary>
    /// None at zero is what an unset character holds; the members run up to Kobold at 46.
    /// </summary>
    public enum CharacterId
    {
        None,
        Ranger,
        Cleric,
        Tiefling,
        Wizard,
        Paladin,
        Rogue,
        Fighter,
        FighterGoblin,
        Witch,
        Wizard2,
        Bard,
        CatBurglar,
        TabaxiShowman,
        RogueBandit,
        Ghost,
        Bear,
        GiantBat,
        GiantRat,
        Imp,
        Mouse,
        Skeleton,
        SkeletonBoss,
        Slime,
        Troll,
        Wolf,
        Other,
        Custom,
        Beast,
        Mimic,
        MimicMoustache,
        MerchantBram,
        DungeonInspectorDoug,
        ArcherGuide,
        LabyrinthFrogBoss,
        GoldSnake,
        GameMaster,
        Goblin,
        TreeElemental,
        AbrahamLincoln,
        Narrator,
        Minotaur,
        RockElemental,
        Eloil,
        CultistLeader,
        CultistMinion,
        Kobold
    }

    public enum ChickenActivity
    {
        Dropping,
        Standing,
        Walking,
        Pecking,
        Fluttering,
        Leaving,
        Gone
    }

    public enum ChickenPose
    {
        Stand,
        Flap,
        PeckReach,
        PeckDown
    }

    public enum ChickenView
    {
        Profile,
        ThreeQuarter
    }

    public enum CombatEnvironment
    {
        Default,
        WoodenRoom,
        PirateShip
    }

    public enum CombatEventType
    {
        Damage,
        Heal,
        Revived,
        Died,
        Status,
        Skipped,
        ProtectedFromAttack
    }

    /// <summary>
    /// Win is zero, so a default CombatResult means Win.
    /// </summary>
    public enum CombatResult
    {
        Win,
        Loss,
        Flee
    }

    public enum CompanionRecruitResult
    {
        Recruited,
        UnknownCompanion,
        AlreadyRecruited,
        PartyFull
    }

    public enum CreditsPageKind
    {
        Team,
        TopBackers,
        Tier,
        Letter
    }

    /// <summary>
    /// None at zero stands for no skin; the colours start at one.
    /// </summary>
    public enum DiceSkinId
    {
        None,
        Red,
        Yellow,
        Green,
        Blue,
        Purple,
        Orange,
        Black,
        Brown,
        Rainbow,
        Obsidian,
        Sky,
        Golden
    }

    /// <summary>
    /// Values are positions, not face counts: (int)DiceType.D20 is 5 and (int)DiceType.D4 is 0, so
    /// a die's number of sides is not its cast value.
    /// </summary>
    public enum DiceType
    {
        D4,
        D6,
        D8,
        D10,
        D12,
        D20
    }

    public enum EquipPlacement
    {
        Hat,
        OneHand,
        BothHands,
        Body,
        Legs,
        Feet,
        Accessory
    }

    public enum HallOfHeroesEnding
    {
        OwnStoneOnly,
        PanBackThroughLocalWall,
        GuildWall
    }

    /// <summary>
    /// Steam is zero, so a default HostIdentityKind is Steam rather than an absent kind.
    /// </summary>
    public enum HostIdentityKind
    {
        Steam,
        AppStore,
        AppAttest,
        PlayStation
    }
}
