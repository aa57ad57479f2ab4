/// <summary>
/// Compact attack-roll result for one hit/hurt exchange, keyed by (actorId,
/// recipientId, actionId, stepIndex).
/// </summary>
public readonly struct GridAttackRollResult
{
    /// <summary>
    /// Values are stored as given with no range checks; D20, AttackBonus and Defense are kept
    /// separately so a breakdown can show each part of the roll.
    /// </summary>
    public GridAttackRollResult(
        string actorId,
        string recipientId,
        string actionId,
        int stepIndex,
        int d20,
        int attackBonus,
        int defense,
        GridAttackVerdict verdict,
        int damageDealt,
        int heightBonus = 0)
    {
        ActorId = actorId;
        RecipientId = recipientId;
        ActionId = actionId;
        StepIndex = stepIndex;
        D20 = d20;
        AttackBonus = attackBonus;
        Defense = defense;
        Verdict = verdict;
        DamageDealt = damageDealt;
        // Defaults to 0, so callers that have no height modifier can leave it out.
        HeightBonus = heightBonus;
    }

    public string ActorId { get; }
    public string RecipientId { get; }
    public string ActionId { get; }
    public int StepIndex { get; }
    public int D20 { get; }
    public int AttackBonus { get; }
    public int Defense { get; }
    public GridAttackVerdict Verdict { get; }
    public int DamageDealt { get; }

    /// <summary>Height bonus folded into the roll, for the breakdown.</summary>
    public int HeightBonus { get; }
}
