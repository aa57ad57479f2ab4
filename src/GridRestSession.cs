/*
 * Holds the grid's camp and rest state as one lifetime. Ensure builds a DownedCoordinator and then
 * a RestController that depends on it, creating each only the first time. Downed and revived
 * events go first to the presentation handlers and then to the rest controller. Died events go
 * only to presentation. Track and untrack calls are passed to both controllers, and Dispose
 * detaches and disposes both.
 */
using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Container for the Grid scene's camp/rest state: owns the <see cref="RestController"/> and the
/// <see cref="DownedCoordinator"/> as one lifetime.
/// </summary>
public class GridRestSession : IDisposable
{
    /// <summary>
    /// Null until the first Ensure; built from the arguments of that call only.
    /// </summary>
    private RestController restController;
    private DownedCoordinator downedCoordinator;

    /// <summary>
    /// Set by SetPresentationHandlers; any of them may be null and is then skipped.
    /// </summary>
    private Action<string> onPlayerDownedPresentation;
    private Action<string> onPlayerRevivedPresentation;
    private Action<string> onPlayerDiedPresentation;

    /// <summary>
    /// Once set, Ensure throws, so a disposed session cannot be rebuilt and a new instance is
    /// needed.
    /// </summary>
    private bool disposed;

    public RestController Rest => restController;

    public DownedCoordinator Downed => downedCoordinator;

    /// <summary>Creates the controllers once from the game manager; later calls keep them.</summary>
    public void Ensure(
        GameManager gameManager,
        IGridCommunicator gridCommunicator,
        Action onBeginCamp,
        Action onEndCamp,
        Action onEmergencyReset,
        int initialCampsRemaining = 3,
        int initialNapsRemaining = 2,
        Func<GridActionChargeTracker> chargeTracker = null,
        Func<bool> allowUnlimitedCamps = null,
        Func<bool> isCampActive = null,
        int initialCampsConsumed = 0,
        Func<bool> isVotingSuspended = null)
    {
        if (gameManager == null)
        {
            throw new ArgumentNullException(nameof(gameManager));
        }

        // Current state and companion ids are passed as lambdas, so the controllers read them at
        // call time rather than at creation.
        Ensure(
            gameManager.Stats,
            () => gameManager.currentState,
            gridCommunicator,
            onBeginCamp,
            onEndCamp,
            onEmergencyReset,
            initialCampsRemaining,
            initialNapsRemaining,
            () => gameManager.Companions.Keys,
            chargeTracker,
            allowUnlimitedCamps,
            isCampActive,
            initialCampsConsumed,
            gameManager.RoomService,
            isVotingSuspended);
    }

    /// <summary>
    /// Creates the controllers once against the thin owners directly, without the full GameManager.
    /// </summary>
    public void Ensure(
        StatsService stats,
        Func<GameState> getCurrentState,
        IGridCommunicator gridCommunicator,
        Action onBeginCamp,
        Action onEndCamp,
        Action onEmergencyReset,
        int initialCampsRemaining = 3,
        int initialNapsRemaining = 2,
        Func<IEnumerable<string>> companionIds = null,
        Func<GridActionChargeTracker> chargeTracker = null,
        Func<bool> allowUnlimitedCamps = null,
        Func<bool> isCampActive = null,
        int initialCampsConsumed = 0,
        RoomService roomService = null,
        Func<bool> isVotingSuspended = null)
    {
        // Checks run in this order: disposed first, then the communicator, stats and state getter.
        // Stats and the state getter are checked even when both controllers already exist.
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(GridRestSession));
        }
        if (gridCommunicator == null)
        {
            throw new ArgumentNullException(nameof(gridCommunicator));
        }
        stats = stats ?? throw new ArgumentNullException(nameof(stats));
        getCurrentState = getCurrentState ?? throw new ArgumentNullException(nameof(getCurrentState));

        // Created before the rest controller because RestController takes it as a constructor
        // argument and needs its events wired first.
        if (downedCoordinator == null)
        {
            downedCoordinator = new DownedCoordinator(stats, gridCommunicator);
            downedCoordinator.OnPlayerDowned += HandlePlayerDowned;
            downedCoordinator.OnPlayerRevived += HandlePlayerRevived;
            downedCoordinator.OnPlayerDied += HandlePlayerDied;
        }

        // Later Ensure calls keep this controller. Their initial counts, callbacks and suspension
        // check are ignored, so a second call with five camps remaining changes nothing.
        if (restController == null)
        {
            restController = new RestController(
                stats,
                gridCommunicator,
                downedCoordinator,
                onBeginCamp,
                onEndCamp,
                onEmergencyReset,
                getCurrentState,
                initialCampsRemaining,
                initialNapsRemaining,
                companionIds,
                chargeTracker,
                allowUnlimitedCamps,
                isCampActive,
                initialCampsConsumed,
                roomService,
                isVotingSuspended);
        }
    }

    /// <summary>
    /// Removes the id from both controllers; before Ensure both calls do nothing.
    /// </summary>
    public void UntrackPlayer(string playerId)
    {
        downedCoordinator?.Untrack(playerId);
        restController?.UntrackPlayer(playerId);
    }

    /// <summary>
    /// Each call replaces all three handlers. Omitting the died handler clears any earlier one.
    /// </summary>
    public void SetPresentationHandlers(
        Action<string> onPlayerDownedPresentation,
        Action<string> onPlayerRevivedPresentation,
        Action<string> onPlayerDiedPresentation = null)
    {
        this.onPlayerDownedPresentation = onPlayerDownedPresentation;
        this.onPlayerRevivedPresentation = onPlayerRevivedPresentation;
        this.onPlayerDiedPresentation = onPlayerDiedPresentation;
    }

    /// <summary>
    /// Makes <paramref name="playerId"/> part of both the downed/death tracking and the
    /// session's rest vote.
    /// </summary>
    public void TrackPlayer(string playerId)
    {
        downedCoordinator?.Track(playerId);
        restController?.TrackPlayer(playerId);
    }

    /// <summary>
    /// Adds <paramref name="entityId"/> to downed/death tracking without adding a rest-vote
    /// requirement.
    /// </summary>
    public void TrackDownedOnly(string entityId)
    {
        downedCoordinator?.Track(entityId);
    }

    /// <summary>
    /// Presentation runs first, then the rest controller is told the downed set changed so it can
    /// re-evaluate.
    /// </summary>
    private void HandlePlayerDowned(string playerId)
    {
        onPlayerDownedPresentation?.Invoke(playerId);
        restController?.OnDownedStateChanged();
    }

    private void HandlePlayerRevived(string playerId)
    {
        onPlayerRevivedPresentation?.Invoke(playerId);
        restController?.OnDownedStateChanged();
    }

    /// <summary>
    /// Death does not notify the rest controller; only presentation hears of it.
    /// </summary>
    private void HandlePlayerDied(string entityId)
    {
        onPlayerDiedPresentation?.Invoke(entityId);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before teardown, so a repeated or re-entrant Dispose returns at once.
        disposed = true;

        if (downedCoordinator != null)
        {
            // Handlers are detached before disposing, so nothing the coordinator raises during or
            // after disposal reaches this session.
            downedCoordinator.OnPlayerDowned -= HandlePlayerDowned;
            downedCoordinator.OnPlayerRevived -= HandlePlayerRevived;
            downedCoordinator.OnPlayerDied -= HandlePlayerDied;
            downedCoordinator.Dispose();
            downedCoordinator = null;
        }

        if (restController != null)
        {
            restController.Dispose();
            restController = null;
        }

        // Dropping the handlers releases the presentation callbacks held by this session.
        onPlayerDownedPresentation = null;
        onPlayerRevivedPresentation = null;
        onPlayerDiedPresentation = null;
    }
}
