/// <summary>
/// Kinds of result an interaction can resolve to, from object changes to dialogue and combat.
/// </summary>
public enum InteractionOutcome
{
    ObjectDestroyed,
    ObjectDamaged,
    ItemPickedUp,
    SearchComplete,
    ObjectOpened,
    ObjectUnlocked,
    ObjectClosed,
    ActionConsumed,
    StartDialogue,
    StartCombat,
    Investigated,
    AutomaticSkillCheck,
    ManualSkillCheckRequested,
    StealOpportunity
}
