namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Tiers are numbered 1 to 4, so a tier can be used as a rank number; there is no 0 member.
    /// </summary>
    public enum EnemyTier
    {
        T1 = 1,
        T2 = 2,
        T3 = 3,
        Boss = 4,
    }

    /// <summary>
    /// How many voters a card needs before it activates.
    /// </summary>
    public enum ActivationRuleKind
    {
        One,
        Few,
        Half,
        Majority,
        All,
        Fixed,
        Auto,
        Never,
    }

    public enum CardKind
    {
        Attack,
        Heal,
        Buff,
        Debuff,
        Loot,
        Utility,
        Flee,
        Companion,
    }

    public enum CardOutcome
    {
        Executed,
        Fizzled,
        Skipped,
        // The executor's name for a card that ran; the engine records it as Executed.
        Resolved = Executed,
    }

    public enum CardTargetRule
    {
        None,
        Self,
        Voters,
        SingleEnemy,
        LowestHpEnemy,
        HighestHpEnemy,
        StrongestEnemy,
        RichestEnemy,
        AllEnemies,
        AllEnemiesButOne,
        SingleAlly,
        LowestHpAlly,
        PoorestAlly,
        AllAllies,
        DeadAlly,
        RichestDeadAlly,
        Everyone,
        DeadEnemy,
        Random,
        Parry,
        Ward,
    }

    public enum CombatSide
    {
        Player,
        Enemy,
        // Other names the code uses for the player side; one value, so a side compares equal
        // whichever name it was written with.
        Players = Player,
        Party = Player,
        Friendly = Player,
        Human = Player,
    }

    public enum DefeatPenaltyScope
    {
        IndividualDeath,
        PartyWipe,
    }

    public enum EffectRecipient
    {
        Target,
        Voters,
        Actor,
        Allies,
        Opponents,
        DeadAllies,
        PoorestAlly,
        LootPile,
        Everyone,
    }

    public enum EndCombatResult
    {
        Flee,
        EnemiesFled,
    }

    public enum MagnitudeScope
    {
        FirstStep,
        AllSteps,
    }

    /// <summary>
    /// Where a card's effect size comes from: a fixed number, voter stats, counts, dice, or gold.
    /// </summary>
    public enum MagnitudeSourceKind
    {
        Fixed,
        VoterStatSum,
        SingleVoterStat,
        VoterCount,
        Dice,
        GoldOfVoter,
        BlockerCount,
        BlockerStatSum,
        // The kind of MagnitudeSource.Authored: the fixed value as authored.
        Authored = Fixed,
    }

    /// <summary>
    /// Phases of one combat turn, listed in the order they run.
    /// </summary>
    public enum VoteCombatPhase
    {
        Intro,
        Voting,
        Lockdown,
        Executing,
        Outcome,
        // The outcome has been shown (the result callout and end beat played); the encounter's
        // run is over.
        ResultDisplay,
    }

    public enum VoterRestriction
    {
        None,
        Target,
    }

    public enum VoterRole
    {
        None,
        Alive,
        Ghost,
        // No voter role; the wire's name for None.
        Unknown = None,
    }
}
