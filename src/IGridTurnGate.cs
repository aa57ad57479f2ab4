/// <summary>
/// Who may act, and what they have left to spend.
/// </summary>
public interface IGridTurnGate
{
    bool CanMove(string playerId);
    void NotifyStepTaken(string playerId);
    int MoveRemainingFor(string playerId);
    /// <summary>
    /// The Try methods return false when the spend is refused. cells is the number of cells the
    /// move spends.
    /// </summary>
    bool TrySpendMovement(string playerId, int cells);
    bool IsCombatModeActive { get; }
    bool CanSpendAction(string actorId);
    bool TrySpendAction(string actorId);
}
