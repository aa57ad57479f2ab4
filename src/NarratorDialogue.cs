/// <summary>
/// The narrator's fixed read-aloud lines, selected by enum.
///
/// Each member's transcript and audio file are keyed off its name, so changing a member
/// name renames the key. Do not reorder.
/// </summary>
public enum NarratorDialogue
{
    /// <summary>
    /// Each name keys a transcript and an audio file. Renaming a member breaks both lookups, and
    /// the summary above warns against reordering, so add new lines at the end only.
    /// </summary>
    Welcome,
    TimeRunningOut,
    FiveTurnsLeft,
    GameOver,
    ViewPoints,
    NoAnswers,
    QuestSuccess,
    Intro1,
    Intro2,
    Intro3,
    Intro4,
    Intro5,
    Intro6,
    Intro7,
    Intro8,
    QuestFailed,
    Tiebreaker,
    WorkTogether1,
    WorkTogetherOnly1,
    WorkTogether2,
    DrawingTime,
    PairUp,
    BCCIntro,
    BCCRollInstructions,
    StatCustomizationInstructions,
    NameYourParty,
    NoCreatorQuests,
    GroupAnswerIntro,
    GroupAnswerExplain,
    GroupAnswerEncourage,
    RandomEventIntro,
    RandomEventTitle,
    RandomEventRollIntro,
    RandomEventDieName,
    RandomEventRollShort,
    RandomEventReveal,
    VoteCombatTutorialAttack,
    VoteCombatTutorialBlock,
    VoteCombatTutorialOneVote,
    DemoWishlist,
    QuestReward
}
