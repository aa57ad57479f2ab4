using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Achievements;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Owns grid combat semantics: resolves player action intents into damage/heal,
/// decrements cooldowns, checks death, and tracks combat state.
/// </summary>
public partial class GridCombatCoordinator : IDisposable
{
    /// <summary>Choreography grace before an enemy's death void-out.</summary>
    private const float EnemyDeathChoreoSeconds = 1.5f;

    private readonly StatsService stats;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly GridTurnBasedCoordinator turns;
    private readonly GridEnemyRoster roster;
    private readonly GridActionResolver actionResolver;
    private readonly ICoroutineRunner coroutineRunner;

    /// <summary>Player IDs to watch for wipe-on-all-dead. Supplied by caller.</summary>
    private readonly Func<IEnumerable<string>> humanPlayerIds;

    /// <summary>Whether a player is downed (0 HP, recoverable).</summary>
    private readonly Func<string, bool> isDowned;

    /// <summary>Shows a transient on-screen line (e.g. "X disengages from battle."). Optional.</summary>
    private readonly Action<string> showSystemLine;

    /// <summary>
    /// Shows the combat start/end banner card: `(kind, header, subheader, leadInSeconds)`, where
    /// the lead-in seconds are the time the story-beat line reads before the card.
    /// Null falls back to `showSystemLine` alone.
    /// </summary>
    private readonly Action<GridCombatBannerKind, string, string, float> showCombatBanner;

    /// <summary>Resolves an actionId (from a player's actionList) to its loaded ActionDefinition. Optional — defaults to the global ActionCatalog.</summary>
    private readonly Func<string, ActionDefinition> actionLookup;

    /// <summary>Tracks each actor's remaining cooldown/recharge uses between turns. Optional, supplied by the scene owner.</summary>
    private readonly GridActionChargeTracker chargeTracker;

    /// <summary>Syncs object and hostility changes to the other players. Optional.</summary>
    private readonly IGridCommunicator communicator;

    private GridPortalCoordinator portalCoordinator;
    private GridJumpCoordinator jumpCoordinator;

    /// <summary>Owner handler for loot objects authored without bespoke drops. Scene lifetime.</summary>
    private Action<string, RoomObject, int, int, int> fallbackCorpseLoot;

    /// <summary>XP earned from kills in the current fight; shown in the victory banner and cleared in EndCombatCleanup.</summary>
    private int combatXpEarned;

    private const float XpFloatFontSize = 64f;

    private bool pvpOccurred;

    /// <summary>
    /// Advances when a room leaves, so work that finished after a choreography wait
    /// can see that its paired room state has gone instead of mutating the next one.
    /// </summary>
    private int actionEpoch;

    private bool disposed;

    public const string CombatStartedLineKey = "gridCombat.combatStarted";
    public const string VictoryTitleLineKey = "gridCombat.victoryTitle";
    public const string VictoryXpSubtitleLineKey = "gridCombat.victoryXpSubtitle";

    private GridReactionTracker reactionTracker;

    /// <summary>Fires once per enemy that truly dies, with the enemy's entityId, object id, and XP value.</summary>
    public event Action<string, string, int> OnEnemyDefeated;

    /// <summary>Fires when combat fully ends (victory or defeat).</summary>
    public event Action OnCombatEnded;

    /// <summary>Fires once when a fight begins, after the start announcement is shown.</summary>
    public event Action OnCombatStarted;

    /// <summary>Seconds the combat-start announcement banner held before turn order began — 0 when combat began silently.</summary>
    public float OpeningAnnouncementSeconds { get; private set; }

    /// <summary>Corpses mid death-choreography. They are still counted as an active enemy side until their death completes.</summary>
    private readonly HashSet<string> dyingEnemies = new HashSet<string>();

    /// <summary>
    /// Deaths that spawn no corpse — enemies killed through KillWithoutCorpse.
    /// Their death skips the body wait and the drops.
    /// </summary>
    private readonly HashSet<string> corpselessDeaths = new HashSet<string>();

    /// <summary>Entities that left this fight — disengaged players and retired or yielding enemies — kept out of turn order.</summary>
    private readonly HashSet<string> disengaged = new HashSet<string>();

    /// <summary>Actors whose action choreography is still playing.</summary>
    private readonly HashSet<string> actionInFlight = new HashSet<string>();

    /// <summary>
    /// Game-level turn takeovers keyed by entity id — a game installs one to run
    /// a given entity's turn itself instead of GridEnemyTurnAI's standard routines.
    /// Checked live at every turn handoff.
    /// </summary>
    private readonly Dictionary<string, Func<string, IEnumerator>> aiTurnOverrides =
        new Dictionary<string, Func<string, IEnumerator>>();

    /// <summary>
    /// Game-level defeat takeovers keyed by enemy id — when such an enemy
    /// is defeated it yields instead of dying, and the game's routine runs
    /// the defeat its own way.
    /// </summary>
    private readonly Dictionary<string, Func<string, IEnumerator>> defeatOverrides =
        new Dictionary<string, Func<string, IEnumerator>>();

    /// <summary>Enemies currently running an intercepted defeat routine — keeps a second killing blow from re-firing it.</summary>
    private readonly HashSet<string> interceptedDefeats = new HashSet<string>();

    public GridCombatCoordinator(
        StatsService stats,
        GridManager gridManager,
        GridPlayerController playerController,
        GridTurnBasedCoordinator turns,
        GridEnemyRoster roster,
        GridActionResolver actionResolver,
        GridEnemyTurnAI enemyAi,
        ICoroutineRunner coroutineRunner,
        Func<IEnumerable<string>> humanPlayerIds,
        Func<string, bool> isDowned,
        GridActionChargeTracker chargeTracker = null,
        IGridCommunicator communicator = null,
        Action<string> showSystemLine = null,
        Func<string, ActionDefinition> actionLookup = null,
        GridEnemyTurnAI companionAi = null,
        Action<GridCombatBannerKind, string, string, float> showCombatBanner = null)
    {
        this.stats = stats;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.turns = turns;
        this.roster = roster;
        this.actionResolver = actionResolver;
        this.coroutineRunner = coroutineRunner;
        this.humanPlayerIds = humanPlayerIds;
        this.isDowned = isDowned;
        this.chargeTracker = chargeTracker;
        this.communicator = communicator;
        this.showSystemLine = showSystemLine;
        this.showCombatBanner = showCombatBanner;
        this.actionLookup = actionLookup ?? ActionCatalog.Get;

        Func<string, bool> isAiControlledId = delegate(string id)
        {
            return GridEnemyRoster.IsEnemyId(id) || CompanionPartyManager.IsCompanionId(id);
        };
        // Companion turns run through the same GridEnemyTurnAI flow as enemies — the
        // coordinator just needs to know which AI to hand each turn off to.
        Action<string> aiTurnHandler = null;
        // With neither AI supplied, the handler stays null and AI turns are left to the turn
        // coordinator's own handling of a null handler.
        if (enemyAi != null || companionAi != null)
        {
            aiTurnHandler = delegate(string id)
            {
                // Installed overrides are checked before the default AI, so an override wins even
                // for an enemy or companion that has its own AI.
                if (aiTurnOverrides.TryGetValue(id, out Func<string, IEnumerator> installed))
                {
                    this.coroutineRunner.StartCoroutine(RunAiTurnOverride(id, installed));
                    return;
                }

                // Any non-enemy AI id, which here means a companion, goes to companionAi.
                GridEnemyTurnAI ai = GridEnemyRoster.IsEnemyId(id) ? enemyAi : companionAi;
                if (ai != null)
                {
                    ai.TakeTurn(id);
                    return;
                }

                // Without an AI to run it, the turn is ended at once so turn order does not stall
                // on this actor.
                this.turns.EndAiTurn(id);
            };
        }
        this.turns.SetAiTurnHandler(isAiControlledId, aiTurnHandler);
        this.turns.SetExclusionFilter(IsCombatExcluded);
        this.turns.SetEnemiesPresentProbe(() => EnemiesPresent);

        this.playerController.OnActionIntentReceived += HandlePlayerActionIntent;
        this.playerController.OnDisengageRequested += HandleDisengageRequested;
        this.stats.OnEntityChanged += HandleEntityChanged;
        if (this.gridManager != null)
        {
            this.gridManager.RoomObjects.OnHiddenObjectRevealed += HandleHiddenObjectRevealed;
        }
    }

    public bool InCombat => turns.IsActive && turns.Mode == GridTurnMode.Combat;

    /// <summary>Routes the given entity's turns through a game-supplied coroutine instead of GridEnemyTurnAI from the next handoff on. Overrides win over the default enemyAi/companionAi handler.</summary>
    public void RegisterAiTurnOverride(string entityId, Func<string, IEnumerator> turnRoutine)
    {
        if (string.IsNullOrEmpty(entityId) || turnRoutine == null) return;
        aiTurnOverrides[entityId] = turnRoutine;
    }

    /// <summary>Removes the entity's turn takeover — its turns fall back to the default enemy/companion handler.</summary>
    public void ClearAiTurnOverride(string entityId)
    {
        if (string.IsNullOrEmpty(entityId)) return;
        aiTurnOverrides.Remove(entityId);
    }

    private IEnumerator RunAiTurnOverride(string entityId, Func<string, IEnumerator> routine)
    {
        try
        {
            yield return routine(entityId);
        }
        finally
        {
            // finally ends the AI turn however the routine stops, including an exception or an
            // early exit, so the turn order always moves on.
            turns.EndAiTurn(entityId);
        }
    }

    /// <summary>Takes over the enemy's defeat: lethal damage runs the routine instead of a death.</summary>
    public void RegisterEnemyDefeatOverride(string entityId, Func<string, IEnumerator> routine)
    {
        if (string.IsNullOrEmpty(entityId) || routine == null) return;
        defeatOverrides[entityId] = routine;
    }

    /// <summary>Removes the defeat takeover — the entity's defeats void out normally again.</summary>
    public void ClearEnemyDefeatOverride(string entityId)
    {
        if (string.IsNullOrEmpty(entityId)) return;
        defeatOverrides.Remove(entityId);
    }

    /// <summary>
    /// Kills an enemy outright with no corpse. The death void-out runs without
    /// the body wait and drops. An enemy with a defeat override still runs its
    /// override instead.
    /// </summary>
    public void KillWithoutCorpse(string enemyId)
    {
        if (!GridEnemyRoster.IsEnemyId(enemyId))
        {
            return;
        }
        CombatantModel model = stats.Get(enemyId);
        if (model == null || !model.IsAlive)
        {
            return;
        }
        // An enemy with a defeat override yields instead of dying and never reaches RunEnemyDeath.
        // Flagging it corpseless would leave a stale entry in that set.
        if (!defeatOverrides.ContainsKey(enemyId))
        {
            corpselessDeaths.Add(enemyId);
        }
        stats.SetHp(enemyId, 0);
    }

    /// <summary>The resolver this coordinator drives actions through.</summary>
    public GridActionResolver ActionResolver => actionResolver;

    /// <summary>Re-derives turn order mid-fight, unless the active turn belongs to an enemy mid death-choreography.</summary>
    public void RefreshTurnOrder()
    {
        string activeId = turns.ActiveTurnId;
        // Refreshing while the active turn belongs to a dying enemy would pull the turn away
        // mid-choreography. RunEnemyDeath refreshes once the death completes.
        if (activeId != null && dyingEnemies.Contains(activeId))
        {
            return;
        }
        turns.RefreshOrder();
    }

    /// <summary>Shows a transient system line via the injected seam; no-op when none was supplied.</summary>
    public void ShowSystemLine(string line)
    {
        showSystemLine?.Invoke(line);
    }

    /// <summary>Whether there is anywhere to show a combat beat — the banner seam or the
    /// system-line fallback.</summary>
    private bool CanShowCombatBanner => showCombatBanner != null || showSystemLine != null;

    /// <summary>
    /// Shows the combat start/end announcement: the optional lead-in line reads first,
    /// then the banner card. Returns the seconds the announcement takes.
    /// </summary>
    private float ShowCombatBanner(GridCombatBannerKind kind, string leadIn, string header, string subheader, string fallbackLine)
    {
        if (showCombatBanner != null)
        {
            float leadInSeconds = 0f;
            // The lead-in is only timed when it can actually be shown through the system line.
            // Otherwise the card starts with no lead-in delay.
            if (!string.IsNullOrEmpty(leadIn) && showSystemLine != null)
            {
                showSystemLine(leadIn);
                leadInSeconds = GridDialogueManager.ReadingBeatSeconds(leadIn.Length);
            }

            showCombatBanner(kind, header, subheader, leadInSeconds);
            // The returned time is the lead-in reading time plus the card's own hold time. When
            // there is no banner seam, only the fallback line's reading time is returned.
            return leadInSeconds + GridCombatBannerPopup.HoldSecondsFor(header, subheader);
        }

        // With neither seam installed, the announcement takes no time and combat begins with no
        // delay.
        if (showSystemLine == null)
        {
            return 0f;
        }
        showSystemLine(fallbackLine);
        return GridDialogueManager.ReadingBeatSeconds(fallbackLine.Length);
    }

    /// <summary>Upwards float tint for XP on a kill pop.</summary>
    private static readonly Color XpFloatColor = new Color32(232, 201, 106, 255);

    private static readonly Color WithdrawFloatColor = new Color32(168, 195, 217, 255);

    public void SetPortalCoordinator(GridPortalCoordinator coordinator)
    {
        portalCoordinator = coordinator;
    }

    public void SetJumpCoordinator(GridJumpCoordinator coordinator)
    {
        jumpCoordinator = coordinator;
    }

    /// <summary>Installs the loot fallback for enemy bodies with no authored drop table.</summary>
    public void SetFallbackCorpseLoot(Action<string, RoomObject, int, int, int> handler)
    {
        fallbackCorpseLoot = handler;
    }

    public void SetReactionTracker(GridReactionTracker tracker)
    {
        reactionTracker = tracker;
    }

    /// <summary>Entities that left this fight are kept out of turn order.</summary>
    public bool IsCombatExcluded(string entityId)
    {
        return disengaged.Contains(entityId);
    }

    /// <summary>Whether this combatant is currently flagged hostile.</summary>
    public bool IsHostile(string entityId)
    {
        return stats.Get(entityId)?.hostile ?? false;
    }

    /// <summary>Call after room sync. Promotes the room's hostiles and starts combat
    /// when any living enemy results.</summary>
    public void OnRoomLoaded()
    {
        chargeTracker?.PublishAll();

        if (roster.PromoteAllHostilesInRoom().Count > 0 && roster.HasAliveEnemies)
        {
            StartCombat();
        }
    }

    /// <summary>Call before the party leaves the current room, so enemies from the room being left never ride along. A room change mid-fight counts as fleeing.</summary>
    public void OnRoomUnloading()
    {
        // The epoch is advanced first, so every pending choreography and defeat routine sees that
        // its room has gone before the state below is torn down.
        actionEpoch++;
        actionInFlight.Clear();

        if (InCombat)
        {
            AchievementService.Unlock(AchievementId.FledCombat);
            turns.ExitTurnMode();
            EndCombatCleanup();
        }

        // These sets are cleared after EndCombatCleanup. Pending death routines check the epoch, so
        // they stop instead of finishing against the cleared roster.
        dyingEnemies.Clear();
        interceptedDefeats.Clear();
        // Survivors are demoted back to room objects before the roster is cleared, so enemies from
        // the room being left never ride along into the next room.
        roster.DemoteSurvivorsToObjects();
        roster.Clear();
    }

    /// <summary>
    /// Promotes the given NPC to an enemy for a startCombat outcome and starts
    /// combat if that actually produced a living enemy.
    /// </summary>
    public void HandleStartCombatOutcome(string playerId, string objectId, string announcementKey = CombatStartedLineKey)
    {
        roster.PromoteNpc(objectId);
        if (roster.HasAliveEnemies)
        {
            StartCombat(announcementKey: announcementKey);
        }
        else
        {
            Debug.Log($"[GridCombatCoordinator] StartCombat outcome on '{objectId}' produced no enemy — combat not started");
            playerController.MovementPaused = false;
        }
    }

    /// <summary>
    /// Pulls a hostile enemy out of the fight on its own feet — it stays in the room,
    /// no longer hostile and off turn order for the rest of the fight. Returns false
    /// (no-op) for anything that isn't a currently rostered enemy.
    /// </summary>
    public bool RetireEnemy(string enemyId)
    {
        // Only ids that are both enemy-shaped and currently rostered can be retired. Anything else
        // returns false.
        if (string.IsNullOrEmpty(enemyId) || !GridEnemyRoster.IsEnemyId(enemyId))
        {
            return false;
        }
        if (!roster.EnemyIds.Contains(enemyId))
        {
            return false;
        }

        CombatantModel model = stats.Get(enemyId);
        if (model != null)
        {
            model.hostile = false;
        }
        // The retired enemy is marked disengaged as well as removed from the roster, so it stays
        // out of turn order until the fight's cleanup clears that set.
        disengaged.Add(enemyId);
        roster.RemoveEnemy(enemyId);
        chargeTracker?.Forget(enemyId);

        Debug.Log($"[GridCombatCoordinator] {enemyId} left the fight on its feet — retired without a kill");
        if (InCombat)
        {
            turns.RefreshOrder();
        }
        CheckCombatEnd();
        return true;
    }

    /// <summary>
    /// One-time combat-start announcement + turn order. When already in combat,
    /// only refreshes turn order.
    /// </summary>
    public void StartCombat(string initiatorId = null, string announcementKey = CombatStartedLineKey)
    {
        if (InCombat)
        {
            turns.RefreshOrder();
            return;
        }
        // If either side has nobody standing, the call is a no-op. OpeningAnnouncementSeconds and
        // OnCombatStarted are left untouched.
        if (!OpposingSidesStanding())
        {
            Debug.Log($"[GridCombatCoordinator] Combat not started{(initiatorId != null ? $" (initiator {initiatorId})" : string.Empty)} — no opposing side standing");
            return;
        }

        Debug.Log($"[GridCombatCoordinator] Combat started{(initiatorId != null ? $" (initiated by {initiatorId})" : string.Empty)}");
        combatXpEarned = 0;

        float announcementSeconds = 0f;
        if (!string.IsNullOrEmpty(announcementKey) && CanShowCombatBanner)
        {
            string announcement = Localization.T(announcementKey);
            // The default start line is the card's header itself; any other key is its
            // own story beat and reads as the lead-in.
            bool bakedStart = announcementKey == CombatStartedLineKey;
            // With the default key, the localized start line is the card header and there is no
            // lead-in. Any other key reads first as a lead-in, and the standard start line becomes
            // the header.
            string leadIn = bakedStart ? null : announcement;
            string header = bakedStart ? announcement : Localization.T(CombatStartedLineKey);
            announcementSeconds = ShowCombatBanner(GridCombatBannerKind.CombatStart, leadIn, header, null, announcement);
        }

        OpeningAnnouncementSeconds = announcementSeconds;
        OnCombatStarted?.Invoke();

        chargeTracker?.PublishAll();
        // Movement is unpaused here because a startCombat outcome may have paused it.
        // HandleStartCombatOutcome does the same when no enemy results.
        playerController.MovementPaused = false;
        if (!string.IsNullOrEmpty(initiatorId))
        {
            // The initiator's opening action is marked as spent before turn order begins, so
            // whoever started the fight does not act again in the first round.
            turns.MarkActionPreSpent(initiatorId);
        }
        // Turn order waits out the announcement before the first turn starts.
        turns.EnterCombat(announcementSeconds);
    }

    private void HandlePlayerActionIntent(string playerId, string actionId, int targetX, int targetY)
    {
        ActionDefinition action = actionLookup(actionId);
        if (action == null)
        {
            Debug.LogWarning($"[GridCombatCoordinator] Rejected unknown action '{actionId}' from {playerId}");
            return;
        }

        // The list check runs before the uses check, so an action the actor never had is logged as
        // a warning rather than as "no uses left".
        if (chargeTracker != null && !chargeTracker.HasAction(playerId, actionId))
        {
            Debug.LogWarning($"[GridCombatCoordinator] Rejected action '{actionId}' from {playerId} — not in their action list");
            return;
        }

        if (chargeTracker != null && !chargeTracker.CanUse(playerId, actionId))
        {
            Debug.Log($"[GridCombatCoordinator] Rejected action '{actionId}' from {playerId} — no uses left");
            return;
        }

        // Don't let a second action start while a prior one's move/animation chain
        // is still playing — otherwise rapid re-fires start moves on top of each
        // other and the sprite keeps cycling between their targets.
        if (actionInFlight.Contains(playerId))
        {
            Debug.Log($"[GridCombatCoordinator] Rejected action '{actionId}' from {playerId} — a prior action is still playing");
            return;
        }

        if (!string.IsNullOrEmpty(action.gridMovement))
        {
            // A disengaged player is only blocked during combat. Once the fight ends, the
            // disengaged set is cleared.
            if (InCombat && disengaged.Contains(playerId))
            {
                Debug.Log($"[GridCombatCoordinator] Rejected '{actionId}' from {playerId} — they disengaged from this fight");
                return;
            }

            if (action.gridMovement == "jump")
            {
                jumpCoordinator?.TryJump(playerId, targetX, targetY);
            }
            else
            {
                Debug.LogWarning($"[GridCombatCoordinator] '{actionId}' from {playerId} has unsupported gridMovement '{action.gridMovement}'");
            }
            // Grid-movement actions return here whether or not they are supported. They never fall
            // through to the damage paths.
            return;
        }

        if (!string.IsNullOrEmpty(action.placesObject))
        {
            HandlePlaceObjectAction(playerId, action, actionId, targetX, targetY);
            return;
        }

        if (!string.IsNullOrEmpty(action.gridEffect))
        {
            HandleGridEffectAction(playerId, action, actionId);
            return;
        }

        if (InCombat)
        {
            HandleInCombatAction(playerId, action, actionId, targetX, targetY);
        }
        else
        {
            HandleOutOfCombatAction(playerId, action, actionId, targetX, targetY);
        }
    }

    /// <summary>
    /// Places a persistent interactable (a portal) at a single aimed cell rather
    /// than hitting or helping anything. Mirrors HandleGridEffectAction's
    /// in-combat guards (disengaged check, action-economy check).
    /// </summary>
    private void HandlePlaceObjectAction(string playerId, ActionDefinition action, string actionId, int targetX, int targetY)
    {
        if (InCombat)
        {
            if (disengaged.Contains(playerId))
            {
                Debug.Log($"[GridCombatCoordinator] Rejected placement '{actionId}' from {playerId} — they disengaged from this fight");
                return;
            }
            if (!turns.CanSpendAction(playerId))
            {
                Debug.Log($"[GridCombatCoordinator] Rejected placement '{actionId}' from {playerId} — not their turn or no action left");
                return;
            }
        }

        // The caster must be on the grid and the target cell within the action's aim.
        GridLogic armLogic = gridManager?.Logic;
        if (armLogic?.GetPlayerPosition(playerId) == null)
        {
            return;
        }
        if (!GridRangeShapes.IsAimableCell(action, armLogic, playerId, targetX, targetY))
        {
            Debug.Log($"[GridCombatCoordinator] Placement '{actionId}' from {playerId} rejected — out of range/shape/sight");
            return;
        }

        FaceActorTowards(playerId, targetX, targetY);
        // The combat state is captured at cast time. An action that starts in or out of combat
        // whiffs if that state has flipped by the impact moment.
        bool wasInCombat = InCombat;

        RunActionWithChoreography(playerId, actionId,
            impactMoment: delegate
            {
                bool placed;
                string failReason;
                if (action.placesObject == "portal" && portalCoordinator != null)
                {
                    placed = portalCoordinator.TryPlacePortal(playerId, targetX, targetY, out failReason);
                }
                else
                {
                    placed = false;
                    failReason = $"unsupported-placement:{action.placesObject}";
                }

                if (!placed)
                {
                    Debug.Log($"[GridCombatCoordinator] Placement '{actionId}' from {playerId} failed: {failReason}");
                    return;
                }

                // Charges and the turn action are spent only on a successful placement. A failed
                // placement costs nothing.
                chargeTracker?.Spend(playerId, actionId);
                // InCombat is read again here rather than reusing wasInCombat. stillValid has
                // already required the two to match.
                if (InCombat)
                {
                    turns.TrySpendAction(playerId);
                }
            },
            actionTargets: () => GridActionTargets.AimedCellOnly(gridManager, targetX, targetY),
            // Re-checked at the impact — the situation can change during the wind-up.
            stillValid: () => InCombat == wasInCombat
                && ActorCanAct(playerId)
                && (!wasInCombat || turns.CanSpendAction(playerId)));
    }

    private void HandleGridEffectAction(string playerId, ActionDefinition action, string actionId)
    {
        if (InCombat)
        {
            if (disengaged.Contains(playerId))
            {
                Debug.Log($"[GridCombatCoordinator] Rejected effect '{actionId}' from {playerId} — they disengaged from this fight");
                return;
            }
            if (!turns.CanSpendAction(playerId))
            {
                Debug.Log($"[GridCombatCoordinator] Rejected effect '{actionId}' from {playerId} — not their turn or no action left");
                return;
            }
        }

        bool wasInCombat = InCombat;
        // Unknown grid effects are only logged. Nothing is spent.
        switch (action.gridEffect)
        {
            case "revealHidden":
                RunActionWithChoreography(playerId, actionId,
                    impactMoment: delegate
                    {
                        RevealAllHiddenObjects(playerId);
                        chargeTracker?.Spend(playerId, actionId);
                        if (InCombat)
                        {
                            turns.TrySpendAction(playerId);
                        }
                    },
                    stillValid: () => InCombat == wasInCombat
                        && ActorCanAct(playerId)
                        && (!wasInCombat || turns.CanSpendAction(playerId)));
                break;

            case "withdraw":
                // Withdraw has no meaning outside combat, so it is refused rather than treated as
                // a free action.
                if (!InCombat)
                {
                    Debug.Log($"[GridCombatCoordinator] Rejected Withdraw from {playerId} — not in combat");
                    return;
                }
                // Withdraw is only allowed while an enemy threatens the player within melee reach.
                if (!GridOpportunityAttackRules.IsThreatened(gridManager?.Logic, stats, playerId,
                        isDowned, IsCombatExcluded))
                {
                    Debug.Log($"[GridCombatCoordinator] Rejected Withdraw from {playerId} — no enemy within melee reach");
                    return;
                }
                RunActionWithChoreography(playerId, actionId,
                    impactMoment: delegate
                    {
                        // Marking no-provoke at the impact means the player's next move out of
                        // reach triggers no opportunity attack.
                        reactionTracker?.MarkNoProvoke(playerId);
                        ShowFloatOver(playerId, Localization.T("gridCombat.withdrawFloat"), WithdrawFloatColor);
                        chargeTracker?.Spend(playerId, actionId);
                        turns.TrySpendAction(playerId);
                    },
                    stillValid: () => InCombat && ActorCanAct(playerId) && turns.CanSpendAction(playerId));
                break;

            default:
                Debug.LogWarning($"[GridCombatCoordinator] Effect '{actionId}' from {playerId} has unsupported gridEffect '{action.gridEffect}'");
                break;
        }
    }

    /// <summary>
    /// Reveals the room's hidden objects at the impact moment of a reveal cast and
    /// announces it.
    /// </summary>
    private void RevealAllHiddenObjects(string playerId)
    {
        if (gridManager?.RoomObjects == null)
        {
            return;
        }

        gridManager.RoomObjects.RevealAllHiddenObjectsAsync();
        Debug.Log($"[GridCombatCoordinator] {playerId} cast a reveal — surfacing the room's hidden objects");
        showSystemLine?.Invoke(Localization.T("gridCombat.revealedSecrets", ("name", DisplayNameFor(playerId))));
    }

    private void HandleInCombatAction(string playerId, ActionDefinition action, string actionId, int targetX, int targetY)
    {
        if (action == null)
        {
            return;
        }
        if (disengaged.Contains(playerId))
        {
            Debug.Log($"[GridCombatCoordinator] Rejected action intent from {playerId} — they disengaged from this fight");
            return;
        }
        if (!turns.CanSpendAction(playerId))
        {
            Debug.Log($"[GridCombatCoordinator] Rejected action intent from {playerId} — not their turn or no action left");
            return;
        }

        bool damaging = action.IsDamaging();
        if (damaging)
        {
            GridLogic propLogic = gridManager?.Logic;
            // Only aimable targets promote NPCs. When new enemies join mid-fight, turn order is
            // re-derived so they get turns.
            if (propLogic != null
                && GridRangeShapes.IsAimableCell(action, propLogic, playerId, targetX, targetY)
                && PromoteNpcsInFootprint(targetX, targetY, Math.Max(0, action.gridAoeRadius)).Count > 0)
            {
                turns.RefreshOrder();
            }
        }

        bool friendlyFire = damaging && GameSettings.FriendlyFireEnabled;
        FaceActorTowards(playerId, targetX, targetY);

        // Recipients are fixed before the wind-up. The impact and the choreography's target
        // visuals then use the same list even if entities move in between.
        List<string> responseTargetIds = actionResolver.PreviewRecipientIds(
            playerId, action, targetX, targetY, friendlyFire);

        RunPacedActionWithChoreography(playerId, actionId,
            impactMoment: delegate
            {
                return InCombatActionImpactRoutine(playerId, action, actionId, targetX, targetY, damaging, friendlyFire, responseTargetIds);
            },
            actionTargets: () => GridActionTargets.ForRecipients(gridManager, responseTargetIds, targetX, targetY, action, playerId),
            // Re-checked at the impact: an actor who can no longer act, or has no
            // action left, whiffs.
            stillValid: () => ActorCanAct(playerId) && turns.CanSpendAction(playerId));
    }

    private void HandleOutOfCombatAction(string playerId, ActionDefinition action, string actionId, int targetX, int targetY)
    {
        if (action == null)
        {
            return;
        }
        bool damaging = action.IsDamaging();

        GridLogic oocLogic = gridManager?.Logic;
        // The caster must be on the grid before anything can be aimed from their position.
        if (oocLogic?.GetPlayerPosition(playerId) == null)
        {
            return;
        }
        if (!GridRangeShapes.IsAimableCell(action, oocLogic, playerId, targetX, targetY))
        {
            Debug.Log($"[GridCombatCoordinator] OOC action '{actionId}' from {playerId} rejected — out of range/shape/sight");
            return;
        }

        // Promote NPCs in the blast footprint to enemies before recipients are
        // gathered, so the blast that starts the fight also lands on them. Only
        // damaging actions promote.
        List<string> promotedEnemyIds = damaging
            ? PromoteNpcsInFootprint(targetX, targetY, Math.Max(0, action.gridAoeRadius))
            : new List<string>();

        bool friendlyFire = damaging && GameSettings.FriendlyFireEnabled;
        FaceActorTowards(playerId, targetX, targetY);

        List<string> responseTargetIds = actionResolver.PreviewRecipientIds(
            playerId, action, targetX, targetY, friendlyFire);

        RunPacedActionWithChoreography(playerId, actionId,
            impactMoment: delegate
            {
                return OutOfCombatActionImpactRoutine(
                    playerId, action, actionId, targetX, targetY,
                    damaging, friendlyFire, promotedEnemyIds, responseTargetIds);
            },
            actionTargets: () => GridActionTargets.ForRecipients(gridManager, responseTargetIds, targetX, targetY, action, playerId),
            stillValid: () => !InCombat && ActorCanAct(playerId));
    }

    /// <summary>
    /// Whether an attack should mark the attacker hostile: it damaged a directly
    /// targeted, non-hostile party member other than the attacker.
    /// </summary>
    public static bool ShouldMarkAttackerHostile(
        string attackerId,
        IReadOnlyList<string> damagedEntityIds,
        Func<string, bool> isPartyMember,
        Func<string, bool> isHostile,
        Func<string, bool> isDirectlyTargeted)
    {
        // With no damage list or no targeting predicate, the attacker is never marked hostile.
        if (damagedEntityIds == null || isDirectlyTargeted == null)
        {
            return false;
        }
        foreach (string damagedId in damagedEntityIds)
        {
            // Self-damage, harm to non-party entities, harm to party members who are already
            // hostile, and splash damage on anyone not directly targeted never mark the attacker
            // hostile.
            if (damagedId != attackerId
                && isPartyMember(damagedId)
                && !isHostile(damagedId)
                && isDirectlyTargeted(damagedId))
            {
                return true;
            }
        }
        return false;
    }

    private HashSet<string> EntityIdsCoveringCell(int x, int y)
    {
        HashSet<string> covering = new HashSet<string>();
        GridLogic logic = gridManager?.Logic;
        if (logic == null)
        {
            return covering;
        }
        foreach (KeyValuePair<string, CombatantModel> entry in stats.Entities)
        {
            if (logic.EntityCovers(entry.Key, x, y))
            {
                covering.Add(entry.Key);
            }
        }
        return covering;
    }

    /// <summary>Whether any enemy is still alive or mid death-choreography.</summary>
    public bool EnemiesPresent => roster.HasAliveEnemies || dyingEnemies.Count > 0;

    /// <summary>A player may disengage only in combat, on their own turn, once no enemies remain.</summary>
    public static bool CanDisengage(bool inCombat, bool enemiesPresent, bool isActiveTurn)
    {
        // Disengaging needs all three conditions: the player is in combat, it is their turn, and
        // no enemy is alive or mid death-choreography.
        return inCombat && !enemiesPresent && isActiveTurn;
    }

    private void HandleDisengageRequested(string playerId)
    {
        bool inCombat = InCombat;
        bool enemiesPresent = EnemiesPresent;
        bool isActiveTurn = turns.ActiveTurnId == playerId;
        if (!CanDisengage(inCombat, enemiesPresent, isActiveTurn))
        {
            string reason = !inCombat
                ? "not in combat"
                : enemiesPresent ? "hostile enemies remain in the fight" : "not their turn";
            Debug.Log($"[GridCombatCoordinator] Rejected disengage from {playerId} — {reason}");
            return;
        }

        // A repeat request from someone already disengaged is dropped without a second
        // announcement or refresh.
        if (!disengaged.Add(playerId))
        {
            return;
        }

        Debug.Log($"[GridCombatCoordinator] {playerId} disengaged from combat");
        showSystemLine?.Invoke(Localization.T("gridCombat.disengaged", ("name", DisplayNameFor(playerId))));
        // The disengaged player is refreshed out of turn order before the end check. If they were
        // the last active party member, the fight ends.
        turns.RefreshOrder();
        CheckCombatEnd();
    }

    // Only HP changes matter here; downed state is read live through isDowned.
    private void HandleEntityChanged(string entityId, CombatantModel model, StatsService.ChangeKind kind)
    {
        if (kind != StatsService.ChangeKind.HpChanged)
        {
            return;
        }

        // Only a drop to zero HP or below matters. Heals and non-lethal damage are ignored.
        if (model.hp > 0)
        {
            return; // not dead
        }

        if (GridEnemyRoster.IsEnemyId(entityId))
        {
            if (defeatOverrides.TryGetValue(entityId, out Func<string, IEnumerator> defeatOverride))
            {
                HandleInterceptedDefeat(entityId, defeatOverride);
            }
            else
            {
                // Add deduplicates repeated zero-HP events, so only one death routine runs per
                // enemy. The position is read before it is removed, because the corpse cell is
                // needed later for drops, the vanish effect and the XP float.
                if (dyingEnemies.Add(entityId))
                {
                    (int x, int y, string locationId)? corpseCell = gridManager?.Logic?.GetPlayerPosition(entityId);
                    gridManager?.Logic?.RemovePlayerPosition(entityId);
                    coroutineRunner.StartCoroutine(RunEnemyDeath(entityId, corpseCell));
                }
            }
            return;
        }

        // Anyone else falling still needs a wipe-check.
        CheckCombatEnd();
    }

    /// <summary>A game-intercepted defeat — HP pinned back to 1, the enemy pulled out of the fight, then the game's own defeat routine runs.</summary>
    private void HandleInterceptedDefeat(string enemyId, Func<string, IEnumerator> routine)
    {
        // Setting HP back to 1 raises another HpChanged. With hp > 0 that event returns early, so
        // the override does not run again.
        stats.SetHp(enemyId, 1);
        CombatantModel model = stats.Get(enemyId);
        // Hostility and the disengaged mark are set before the duplicate check below. A second
        // lethal hit during the defeat therefore re-pins HP and keeps the enemy out of the fight
        // without starting the routine twice.
        if (model != null)
        {
            model.hostile = false;
        }
        disengaged.Add(enemyId);

        // HashSet.Add returns false for an enemy already mid-defeat, so overlapping kill
        // recipients start only one routine.
        if (!interceptedDefeats.Add(enemyId))
        {
            return; // already mid-defeat (e.g. overlapping kill recipients)
        }

        Debug.Log($"[GridCombatCoordinator] {enemyId} was defeated but yields instead of dying — running its defeat override");
        coroutineRunner.StartCoroutine(RunInterceptedDefeat(enemyId, routine));
    }

    private IEnumerator RunInterceptedDefeat(string enemyId, Func<string, IEnumerator> routine)
    {
        // The epoch captured here lets the routine detect a room change or disposal during its
        // waits, and stop before touching the next room's state.
        int epoch = actionEpoch;
        // Let the lethal hit's visuals settle first.
        yield return new WaitForSeconds(0.5f);
        if (disposed || epoch != actionEpoch)
        {
            yield break;
        }

        // Refreshing order and checking the end before the routine runs lets the fight end at once
        // if this yield removed the last hostile.
        if (InCombat)
        {
            turns.RefreshOrder();
        }
        CheckCombatEnd();

        yield return routine(enemyId);
        if (disposed || epoch != actionEpoch)
        {
            yield break;
        }

        // The defeat routine may leave the body on the grid — only void it out if it's still in play.
        (int x, int y, string locationId)? leftover = gridManager?.Logic?.GetPlayerPosition(enemyId);
        // Only a body still on the grid is vanished. The routine may already have removed or moved
        // it.
        if (leftover != null)
        {
            if (gridManager?.Logic != null)
            {
                (int entityWidth, int entityHeight) = gridManager.Logic.GetEntityFootprint(enemyId);
                GridCreaturePoof.VanishAtCell(gridManager.Coordinates, leftover.Value.x, leftover.Value.y, entityWidth, entityHeight);
            }
        }

        // The enemy leaves the roster only after its routine finishes. It stays in
        // interceptedDefeats until then, so a repeat lethal hit is ignored.
        roster.RemoveEnemy(enemyId);
        interceptedDefeats.Remove(enemyId);
        if (InCombat)
        {
            turns.RefreshOrder();
        }
        CheckCombatEnd();
    }

    private void HandleHiddenObjectRevealed(string objectId)
    {
        RoomObject revealed = gridManager?.FindRoomObjectById(objectId);
        if (revealed == null || !revealed.hostile)
        {
            return;
        }

        // Only a revealed object flagged hostile is promoted. Combat starts only if that produced
        // a living enemy.
        if (roster.PromoteNpc(objectId) != null && roster.HasAliveEnemies)
        {
            StartCombat();
        }
    }

    private IEnumerator RunEnemyDeath(string enemyId, (int x, int y, string locationId)? corpseCell)
    {
        // Remove both reads and clears the corpseless flag, so it never carries over to a later
        // death under the same id.
        bool corpseless = corpselessDeaths.Remove(enemyId);
        int epoch = actionEpoch;

        if (!corpseless)
        {
            // Hold the body through its death choreography, then drop its loot.
            yield return new WaitForSeconds(DeathHoldSecondsFor(enemyId));
            if (disposed || epoch != actionEpoch)
            {
                yield break;
            }
            SpawnDeathDrops(enemyId, corpseCell);
        }

        string enemyObjectId = roster.ObjectIdFor(enemyId);
        int xpValue = XpValueFor(enemyId);

        // A corpseless death has already had its position removed and shows no vanish effect. It
        // still grants XP and fires OnEnemyDefeated.
        if (!corpseless && corpseCell != null)
        {
            // Vanish in the shape of the body's full footprint.
            if (gridManager?.Logic != null)
            {
                (int entityWidth, int entityHeight) = gridManager.Logic.GetEntityFootprint(enemyId);
                GridCreaturePoof.VanishAtCell(gridManager.Coordinates, corpseCell.Value.x, corpseCell.Value.y, entityWidth, entityHeight);
            }
        }

        // The enemy is removed from the roster before it leaves dyingEnemies. This keeps
        // EnemiesPresent true until both steps are done.
        roster.RemoveEnemy(enemyId);
        dyingEnemies.Remove(enemyId);
        // Negative XP values are clamped to 0 in the banner total. The raw value is still passed
        // to OnEnemyDefeated.
        combatXpEarned += Math.Max(0, xpValue);
        OnEnemyDefeated?.Invoke(enemyId, enemyObjectId, xpValue);

        // The XP float needs the captured corpse cell. An enemy that was off the grid at death
        // grants XP silently.
        if (xpValue > 0 && corpseCell != null && gridManager != null)
        {
            CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
                Localization.T("gridProgression.xpFloat", ("amount", xpValue)),
                gridManager.Coordinates.GridToWorldCharacter(corpseCell.Value.x, corpseCell.Value.y) + Vector3.up * 1.2f,
                XpFloatFontSize, XpFloatColor, 0.2f, 110f, 0.6f, 0.6f, null);
        }

        if (InCombat)
        {
            turns.RefreshOrder();
        }
        CheckCombatEnd();
    }

    /// <summary>
    /// Instantiates a slain enemy's drop-table objects at its corpse cell and registers them with the room, so they can be picked up like any authored object. Without a drop table the fallback loot handler is used. No-op if no corpse cell was captured.
    /// </summary>
    private void SpawnDeathDrops(string enemyId, (int x, int y, string locationId)? corpseCell)
    {
        if (corpseCell == null || gridManager == null)
        {
            return;
        }

        string lootObjectId = roster.ObjectIdFor(enemyId);
        RoomObject lootObject = lootObjectId != null ? gridManager.FindRoomObjectById(lootObjectId) : null;
        // Enemies with no rostered object are skipped entirely. The fallback handler may receive a
        // null RoomObject when the id no longer resolves.
        if (lootObject?.drops == null)
        {
            // No authored drop table — hand the body to the game's fallback loot handler.
            if (lootObjectId != null)
            {
                fallbackCorpseLoot?.Invoke(lootObjectId, lootObject, XpValueFor(enemyId),
                    corpseCell.Value.x, corpseCell.Value.y);
            }
            return;
        }

        foreach (RoomObjectDrop drop in lootObject.drops)
        {
            gridManager.RoomObjects.SpawnDropObject(drop.id, drop.prefab, corpseCell.Value.x, corpseCell.Value.y);

            // Each drop becomes a plain pickup at the corpse cell. Its type defaults to "pickup"
            // when the drop does not set one.
            RoomObjectState dropState = new RoomObjectState(
                drop.id,
                drop.type ?? "pickup",
                new[] { corpseCell.Value.x, corpseCell.Value.y },
                null,
                new List<GridAction> { new GridAction("pickup", false) },
                0,
                0,
                false,
                null,
                false,
                false,
                null,
                false,
                false,
                false);

            gridManager.Logic?.SetObject(dropState);
            // Every drop is synced to the other players so they can see it and pick it up.
            if (communicator != null)
            {
                communicator.UpdateObject(drop.id, RoomObjectState.ToFirebaseDict(dropState));
            }
        }
    }

    private void CheckCombatEnd()
    {
        if (!InCombat)
        {
            return;
        }

        // Dying enemies keep the enemy side active, so the fight cannot end before their death
        // choreography completes.
        bool enemiesActive = EnemySideActive();
        bool partyActive = PartySideActive();

        if (enemiesActive && partyActive)
        {
            return; // both sides still standing and engaged
        }

        // Defeat is checked before victory, so a fight where the last enemy and the last human
        // fall together counts as a defeat.
        if (AllHumansDown())
        {
            Debug.Log("[GridCombatCoordinator] Defeat — the whole party is down");
            turns.ExitTurnMode();
            EndCombatCleanup();
        }
        else if (!enemiesActive && !pvpOccurred)
        {
            Debug.Log("[GridCombatCoordinator] Victory — all enemies defeated");
            turns.ExitTurnMode();
            bool earnedXp = combatXpEarned > 0;
            ShowCombatBanner(
                GridCombatBannerKind.Victory,
                leadIn: null,
                header: Localization.T(VictoryTitleLineKey),
                subheader: earnedXp ? Localization.T(VictoryXpSubtitleLineKey, ("xp", combatXpEarned)) : null,
                fallbackLine: earnedXp
                    ? Localization.T("gridCombat.victoryXp", ("xp", combatXpEarned))
                    : Localization.T("gridCombat.victory"));
            EndCombatCleanup();
            playerController.MovementPaused = false;
        }
        else
        {
            Debug.Log("[GridCombatCoordinator] Combat ended — a side has no active combatants left");
            turns.ExitTurnMode();
            EndCombatCleanup();
            playerController.MovementPaused = false;
        }
    }

    /// <summary>True while a hostile combatant still stands or an enemy is still mid death-choreography.</summary>
    private bool EnemySideActive()
    {
        return dyingEnemies.Count > 0 || HostileStanding();
    }

    /// <summary>A hostile entity that is alive, not downed, and hasn't left the fight.</summary>
    private bool HostileStanding()
    {
        foreach (KeyValuePair<string, CombatantModel> entry in stats.Entities)
        {
            CombatantModel model = entry.Value;
            if (model == null || !model.hostile || !model.IsAlive || disengaged.Contains(entry.Key))
            {
                continue;
            }
            // Downed hostiles may recover, but they do not keep the enemy side active.
            if (isDowned?.Invoke(entry.Key) == true)
            {
                continue; // downed, recoverable
            }
            return true;
        }
        return false;
    }

    /// <summary>Whether both sides — something hostile standing AND something party-side still standing — are present, the gate for starting combat at all.</summary>
    private bool OpposingSidesStanding()
    {
        return HostileStanding() && PartySideActive();
    }

    /// <summary>A human player who is not hostile, hasn't disengaged, isn't downed and isn't dead.</summary>
    private bool PartySideActive()
    {
        foreach (string id in humanPlayerIds())
        {
            // A hostile human counts on the enemy side, through HostileStanding, not on the party
            // side.
            if (IsHostile(id) || disengaged.Contains(id))
            {
                continue;
            }
            if (isDowned?.Invoke(id) == true)
            {
                continue; // downed, recoverable
            }
            // An entity missing from stats still counts as standing. Only a known, dead one is
            // skipped.
            if (stats.HasEntity(id) && !stats.IsAlive(id))
            {
                continue; // dead
            }
            return true;
        }
        return false;
    }

    private void EndCombatCleanup()
    {
        // Combat-only status effects end with the fight.
        foreach (string entityId in new List<string>(stats.Entities.Keys))
        {
            GridCombatStatusRules.ClearCombatOnlyStatuses(stats, entityId);
        }

        // ClearHostility also resets pvpOccurred, so the next fight can end in victory again.
        ClearHostility();
        disengaged.Clear();
        combatXpEarned = 0;
        OnCombatEnded?.Invoke();
    }

    /// <summary>
    /// Marks a party member who attacked their own side as hostile for this fight,
    /// announces it, and syncs it to the other players.
    /// </summary>
    private void MarkHostile(string entityId)
    {
        CombatantModel model = stats.Get(entityId);
        // Already-hostile entities return early, so the traitor line and sync happen once per
        // fight.
        if (model == null || model.hostile)
        {
            return;
        }

        model.hostile = true;
        // pvpOccurred makes this fight end without a victory banner once the enemies are gone.
        pvpOccurred = true;
        Debug.Log($"[GridCombatCoordinator] {entityId} attacked their own side — marked hostile for this fight");

        showSystemLine?.Invoke(Localization.T("gridCombat.traitor", ("name", DisplayNameFor(entityId))));

        if (communicator != null)
        {
            communicator.SetCharacterHostile(entityId, true);
        }
    }

    /// <summary>Restores every hostile non-enemy to non-hostile after a fight.</summary>
    private void ClearHostility()
    {
        foreach (KeyValuePair<string, CombatantModel> entry in stats.Entities)
        {
            CombatantModel model = entry.Value;
            // Enemies keep their hostile flag. Only party members marked hostile for this fight
            // are restored.
            if (model == null || !model.hostile || GridEnemyRoster.IsEnemyId(entry.Key))
            {
                continue;
            }
            model.hostile = false;

            if (communicator != null)
            {
                communicator.SetCharacterHostile(entry.Key, false);
            }
        }

        pvpOccurred = false;
    }

    /// <summary>Promotes the NPCs in the footprint (optionally filtered) to enemies and returns the new enemy ids.</summary>
    public List<string> PromoteNpcsInFootprint(int targetX, int targetY, int radius, Func<RoomObjectState, bool> filter = null)
    {
        List<string> promotedIds = new List<string>();
        GridLogic logic = gridManager?.Logic;
        if (logic == null)
        {
            return promotedIds;
        }

        foreach (string objectId in GridPropSmasher.CollectObjectIdsInFootprint(logic, targetX, targetY, radius))
        {
            // When a filter is given, objects whose state cannot be read are skipped rather than
            // promoted.
            if (filter != null && !(logic.TryGetObject(objectId, out RoomObjectState state) && filter(state)))
            {
                continue;
            }
            // PromoteNpc returns null for objects it does not promote, and those are left out of
            // the result.
            string enemyId = roster.PromoteNpc(objectId);
            if (enemyId != null)
            {
                promotedIds.Add(enemyId);
            }
        }
        return promotedIds;
    }

    /// <summary>The objects in the aimed footprint that the action can smash.</summary>
    private List<string> SmashAttackableObjectsInFootprint(string playerId, ActionDefinition action, int targetX, int targetY)
    {
        return GridPropSmasher.SmashAttackableObjectsInFootprint(
            playerController?.InteractionResolver,
            gridManager?.Logic, playerId, action, targetX, targetY, null);
    }

    private static bool SwingReachedItsCell(GridActionOutcome outcome)
    {
        // "no-valid-target" still counts as the swing reaching its cell. The action landed but hit
        // nothing there.
        return outcome.Success || outcome.FailReason == "no-valid-target";
    }

    public bool StartCombatIfEnemiesAlive(string initiatorId = null)
    {
        // Once in combat this still calls StartCombat, which only refreshes turn order, and it
        // returns true.
        if (!InCombat && !OpposingSidesStanding())
        {
            return false;
        }
        StartCombat(initiatorId);
        return true;
    }

    private bool IsPartyMember(string entityId)
    {
        if (string.IsNullOrEmpty(entityId) || GridEnemyRoster.IsEnemyId(entityId))
        {
            return false;
        }
        if (CompanionPartyManager.IsCompanionId(entityId))
        {
            return true;
        }
        foreach (string id in humanPlayerIds())
        {
            if (id == entityId)
            {
                return true;
            }
        }
        return false;
    }

    private CombatantCatalogEntry CatalogEntryFor(string enemyId)
    {
        CombatantModel model = stats.Get(enemyId);
        if (model != null)
        {
            // The catalog is keyed by the model's character name, so every enemy of the same
            // character shares one death hold and XP value.
            return CombatantCatalog.GetBaseStats(model.Character.ToString(), true);
        }
        return null;
    }

    private float DeathHoldSecondsFor(string enemyId)
    {
        CombatantCatalogEntry entry = CatalogEntryFor(enemyId);
        // The negated comparison also sends NaN to the default hold, not just zero or negative
        // values.
        if (entry == null || !(entry.deathChoreographySeconds > 0f))
        {
            return EnemyDeathChoreoSeconds;
        }
        return entry.deathChoreographySeconds;
    }

    private int XpValueFor(string enemyId)
    {
        CombatantCatalogEntry entry = CatalogEntryFor(enemyId);
        // Any catalog xpValue of zero or below falls back to the configured default, so every
        // enemy kill is worth some XP unless the default is itself zero.
        if (entry == null || entry.xpValue <= 0)
        {
            return ProgressionConfig.DefaultEnemyXpValue;
        }
        return entry.xpValue;
    }

    private void FaceActorTowards(string playerId, int targetX, int targetY)
    {
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out GridCharacterVisual visual))
        {
            visual.SetFacingDirectionTowardsTargetPosition(gridManager.Coordinates.GridToWorldCharacter(targetX, targetY));
        }
    }

    private void RunActionWithChoreography(string actorId, string actionId, Action impactMoment,
        Func<ActionTargetData> actionTargets = null, Func<bool> stillValid = null)
    {
        RunPacedActionWithChoreography(actorId, actionId, () => InstantImpactRoutine(impactMoment), actionTargets, stillValid);
    }

    private void RunPacedActionWithChoreography(string actorId, string actionId, Func<IEnumerator> impactMoment,
        Func<ActionTargetData> actionTargets = null, Func<bool> stillValid = null)
    {
        coroutineRunner.StartCoroutine(ActionChoreographyRoutine(actorId, actionId, impactMoment, actionTargets, stillValid));
    }

    private static IEnumerator InstantImpactRoutine(Action impactMoment)
    {
        impactMoment?.Invoke();
        yield break;
    }

    private IEnumerator ActionChoreographyRoutine(string actorId, string actionId, Func<IEnumerator> impactMoment,
        Func<ActionTargetData> actionTargets, Func<bool> stillValid = null)
    {
        int epoch = actionEpoch;
        // Every impact runs through the epoch and stillValid guard, so a wind-up that outlives its
        // room or its context does nothing.
        Func<IEnumerator> guardedImpact = () => GuardedImpactRoutine(epoch, actorId, actionId, impactMoment, stillValid);
        actionInFlight.Add(actorId);
        try
        {
            // The actor's current step must land first, or the action's choreography would start
            // mid-move. The wait is capped at the default death-choreography duration.
            yield return playerController.WaitForStepToLand(actorId, EnemyDeathChoreoSeconds);
            if (gridManager != null
                && gridManager.CharacterVisuals.TryGetPlayerVisual(actorId, out GridCharacterVisual visual)
                && visual != null)
            {
                // Yaw settling lets the FaceActorTowards turn finish before the action animation
                // plays.
                yield return Model3DCharacterRepresentation.WaitUntilYawSettled(visual.Representation);
                yield return visual.PlayActionChoreography(actionId, guardedImpact, actionTargets);
            }
            else
            {
                // Without a visual, the impact still resolves, with no animation.
                yield return guardedImpact();
            }
        }
        finally
        {
            // OnRoomUnloading and Dispose clear this set and advance the epoch. A stale routine
            // must not remove an entry that a newer action for the same actor has since added, or
            // that action would lose its re-fire guard.
            if (epoch == actionEpoch)
            {
                actionInFlight.Remove(actorId);
            }
        }
    }

    private IEnumerator GuardedImpactRoutine(int epoch, string actorId, string actionId,
        Func<IEnumerator> impactMoment, Func<bool> stillValid)
    {
        // disposed is checked as well as the epoch. Dispose advances the epoch too, but the extra
        // check makes the intent explicit.
        if (disposed || epoch != actionEpoch)
        {
            yield break;
        }
        if (stillValid != null && !stillValid())
        {
            Debug.Log($"[GridCombatCoordinator] Action '{actionId}' from {actorId} whiffed — its context changed during the wind-up");
            yield break;
        }
        if (impactMoment != null)
        {
            yield return impactMoment();
        }
    }

    private bool ActorCanAct(string playerId)
    {
        if (isDowned != null && isDowned(playerId))
        {
            return false;
        }
        // An actor unknown to the stats service counts as able to act. Only a known, dead entity
        // is refused.
        return !stats.HasEntity(playerId) || stats.IsAlive(playerId);
    }

    private string DisplayNameFor(string entityId)
    {
        CombatantModel model = stats.Get(entityId);
        if (string.IsNullOrEmpty(model?.Name))
        {
            return entityId;
        }
        return model.Name;
    }

    private void ShowFloatOver(string entityId, string content, Color color)
    {
        if (gridManager == null)
        {
            return;
        }
        if (!gridManager.CharacterVisuals.TryGetPlayerVisual(entityId, out GridCharacterVisual visual) || visual == null)
        {
            return;
        }
        CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
            content,
            visual.FloatingTextPosition + Vector3.up * 0.35f,
            XpFloatFontSize, color, 0.2f, 110f, 0.6f, 0.6f, null);
    }

    private bool AllHumansDown()
    {
        bool anyHuman = false;
        foreach (string id in humanPlayerIds())
        {
            anyHuman = true;
            bool down = (isDowned != null && isDowned(id))
                || (stats.HasEntity(id) && !stats.IsAlive(id));
            if (!down)
            {
                return false;
            }
        }
        // An empty player list returns false, so a fight with no human players never counts as a
        // party wipe.
        return anyHuman;
    }

    public void Dispose()
    {
        // A second Dispose call returns early, so handlers are not unsubscribed twice and the
        // roster is not disposed twice.
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Advancing the epoch makes every pending routine exit at its next check instead of acting
        // on a torn-down scene.
        actionEpoch++;
        actionInFlight.Clear();

        playerController.OnActionIntentReceived -= HandlePlayerActionIntent;
        playerController.OnDisengageRequested -= HandleDisengageRequested;
        stats.OnEntityChanged -= HandleEntityChanged;
        if (gridManager != null)
        {
            gridManager.RoomObjects.OnHiddenObjectRevealed -= HandleHiddenObjectRevealed;
        }
        // Clearing the turn handlers stops the turn coordinator from calling back into this
        // disposed instance.
        turns.SetAiTurnHandler(null, null);
        turns.SetExclusionFilter(null);
        roster.Dispose();
    }
}
