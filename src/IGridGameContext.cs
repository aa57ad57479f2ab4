/// <summary>
/// Everything the grid classes (room lifecycle, transitions, dialogue, exits, perception, stealth,
/// skill checks...) reach on the host game: the roster and companions, the player-stats services,
/// the run's skill-check services, the run's session state, the session port they drive the phones
/// and game state through, and a coroutine runner. <see cref="GameManager"/> implements it.
/// </summary>
public interface IGridGameContext :
    IPlayerRoster,
    ICompanionRoster,
    ICompanionRecruiter,
    IPlayerStatsContext,
    IGridSkillCheckSession,
    IGridRunContext,
    IGameSessionPort,
    ICoroutineRunner
{
}
