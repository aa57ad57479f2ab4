using Syretec;

/// <summary>
/// Keeps the companion party and the overworld room grid in step: joining or leaving the party refreshes the
/// player grid and spawns/despawns that companion in the active room.
/// </summary>
public class CompanionUIManager
{
    private readonly GameManager game;
    private readonly GridExplorationPhaseManager gridExploration;
    private readonly CompanionPartyManager party;

    public CompanionUIManager(GameManager game, GridExplorationPhaseManager gridExploration)
    {
        this.game = game;
        this.gridExploration = gridExploration;

        // A null game or party means no subscriptions; Dispose handles that case too.
        party = game?.CompanionParty;
        if (party != null)
        {
            party.OnRecruited += HandleCompanionRecruited;
            party.OnDismissed += HandleCompanionDismissed;
        }
    }

    /// <summary>
    /// A newly recruited companion joins the active room.
    /// </summary>
    private void HandleCompanionRecruited(CombatantModel companion)
    {
        // The grid is refreshed before spawning, including when the companion is null.
        RefreshPartyGridSlots();
        if (companion != null)
        {
            gridExploration?.SpawnCompanionInActiveRoom(companion.Id);
        }
    }

    /// <summary>
    /// A dismissed companion leaves the active room.
    /// </summary>
    private void HandleCompanionDismissed(string entityId)
    {
        RefreshPartyGridSlots();
        if (!string.IsNullOrEmpty(entityId))
        {
            gridExploration?.DespawnCompanionFromActiveRoom(entityId);
        }
    }

    private void RefreshPartyGridSlots()
    {
        game.RefreshPlayerGrid();
    }

    /// <summary>
    /// Unsubscribes from the companion party.
    /// </summary>
    public void Dispose()
    {
        // Call Dispose when this manager's lifetime ends. Otherwise the party's events keep this
        // instance alive and its handlers keep running.
        if (party != null)
        {
            party.OnRecruited -= HandleCompanionRecruited;
            party.OnDismissed -= HandleCompanionDismissed;
        }
    }
}
