using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelsaVik.FirebaseRest;
using UnityEngine;
using Syretec;
using DG.Tweening;

/// <summary>
/// Phase manager for the BasicCharacterCustomization state.
/// All players roll a single D6 into the dice box; the target zone the die lands in
/// applies that zone's stat modifiers to that player's base stats, and the face value
/// becomes the player's available customization points.
/// </summary>
public class BasicCharacterCustomizationPhaseManager : BasePhaseManager
{
    private readonly BasicCharacterCustomizationPhaseUIManager phaseUI;
    private readonly NarratorManager narratorManager;
    private readonly IntroSkipVoteMonitor skipMonitor;
    
    // Dice roll tracking: PlayerId → PlayerRollState
    public readonly Dictionary<string, PlayerRollState> playerRolls = new Dictionary<string, PlayerRollState>();
    /// <summary>
    /// Tracks the zone currently highlighted for each die so that repeated landing callbacks only
    /// restyle on a change.
    /// </summary>
    private readonly Dictionary<string, DiceTargetZone> landedZoneByPlayerId = new Dictionary<string, DiceTargetZone>();
    private TargetZoneMap targetZoneMap;
    private StatIconAnimator statIconAnimator;
    private Camera objectLauncherCamera;

    /// <summary>
    /// Communicator for publishing the dice-roller setup to Firebase.
    /// Created just before publishing setup, disposed after clearing.
    /// </summary>
    private IDiceRollCommunicator diceComm;

    // Roll timeout in seconds of Unity time
    private const float RollTimeout = 60f;

    // Slot expand/collapse animation duration (also used as icon flight duration)
    private const float SlotExpandDuration = 0.5f;
    /// <summary>
    /// Also waited out once after the last player, so the final collapse finishes before the
    /// Firebase write begins.
    /// </summary>
    private const float SlotCollapseDuration = 0.4f;

    // Pause after dice icon flight before zone modifier animation.
    // The icon travels ~1s after expanding, so play zone effects when it arrives.
    private const float DiceIconFlightPause = 1.3f;

    // Brief pause after all animations before collapsing slot
    private const float PostAnimationPause = 0.3f;
    
    /// <summary>
    /// Constructor for BasicCharacterCustomizationPhaseManager.
    /// </summary>
    /// <param name="gm">GameManager instance</param>
    /// <param name="ui">GameUIManager instance</param>
    /// <param name="roomService">RoomService instance</param>
    /// <param name="narratorManager">NarratorManager instance</param>
    public BasicCharacterCustomizationPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService, NarratorManager narratorManager) : base(gm, ui, roomService, GameState.BasicCharacterCustomization)
    {
        phaseUI = new BasicCharacterCustomizationPhaseUIManager(ui);
        this.narratorManager = narratorManager;
        skipMonitor = new IntroSkipVoteMonitor(roomService);
    }

    /// <summary>
    /// Wires in the target zone map and camera references from the scene.
    /// Must be called before EnterRoutine.
    /// </summary>
    public void SetSceneReferences(TargetZoneMap targetZoneMap, StatIconAnimator statIconAnimator, Camera objectLauncherCamera)
    {
        this.targetZoneMap = targetZoneMap;
        this.statIconAnimator = statIconAnimator;
        this.objectLauncherCamera = objectLauncherCamera;
    }

    /// <summary>
    /// Sets up initial UI elements for this phase:
    /// - PlayerGridUI visible with silhouettes and names
    /// - PromptText hidden
    /// - Game code container visible per GameSettings
    /// - TimerText hidden initially (shown during roll polling)
    /// - TurnCounter hidden
    /// - QuestBoard hidden
    /// - SettingsMenu hidden
    /// - ObjectLauncherCanvasView shown below the player grid
    /// </summary>
    public override void SetInitialUI()
    {
        // Call base to handle null checks and common setup
        base.SetInitialUI();

        // BCC-specific UI setup delegated to phase UI manager
        phaseUI.SetInitialUI();
    }

    /// <summary>
    /// Entry point for this phase — runs narrator intro, waits for all dice to settle,
    /// determines which target zones each player landed on, applies stat modifiers,
    /// writes customization data to Firebase, then transitions to the next state.
    /// </summary>
    /// <returns>Coroutine that completes when phase setup is finished</returns>
    public override IEnumerator EnterRoutine()
    {
        Debug.Log($"[BasicCharacterCustomizationPhaseManager] Entering BasicCharacterCustomization phase");

        // Preload icons and stat rows to avoid runtime loading and flickering
        var iconPreload = StatIconAddressableService.Instance.PreloadAsync();
        var rowPreload = PlayerSlotStatPanel.PreloadStatRowPrefabAsync();
        yield return new WaitUntil(() => iconPreload.IsCompleted && rowPreload.IsCompleted);

        // Clear state from any previous run
        playerRolls.Clear();
        // Cleared before the communicator is created so that no poll from this run can see stale
        // rolls from a previous entry.
        landedZoneByPlayerId.Clear();

        // Create the dice communicator before publishing setup so we subscribe to Firebase
        diceComm = roomService.GenerateDiceRollCommunicator();

        // Assign characters to players who don't have one yet
        if (gameManager.PlayerRosterManager != null)
        {
            // Characters are assigned before any base stats are read, because the reveal and the
            // write both look up each player's Character.
            gameManager.PlayerRosterManager.AssignCharactersToUnassignedPlayers(gameManager.players);
        }

        // Play narrator intro -> dice box slides in -> roller setup is published
        yield return NarratorIntroAndShowDiceBox();

        // Wait for all players to roll and settle
        yield return WaitForAllRolls();
        
        // Determine which zone each player's dice landed on
        var playerZones = DeterminePlayerZones();
        
        // Animate stat modifiers one player at a time: expand slot -> show modifier -> collapse
        yield return AnimateStatDistribution(playerZones);
        
        // Write StatCustomization data to Firebase so late joiners and reconnections get stats
        yield return WriteCustomizationSetupToFirebase(playerZones);
        
        // Clean up icons, clear dice animation data from Firebase, then transition
        yield return CleanUpAndTransition();
    }
    
    /// <summary>
    /// Plays narrator intro audio then reveals the dice box while narrating the basic roll instructions.
    /// The roller setup is published once the narrator finishes BCCRollInstructions.
    /// </summary>
    private IEnumerator NarratorIntroAndShowDiceBox()
    {
        // Randomize target zones on ALL devices (client and host) so positions match
        if (targetZoneMap != null)
        {
            // Runs on every device before anything is shown, so all devices present the same zone
            // positions.
            targetZoneMap.PrepareRandomLayout();
        }

        // The skip vote spans only the narration and ends before the setup is published, so a skip
        // cannot cut the rolling itself.
        skipMonitor.Begin();

        // Play intro audio
        bool shouldPlayIntro1 = !GameManager.HasCompletedIntroThisSession;
        // Intro1 is spoken only on the first run of the session; the two BCC lines always play.
        var introDialogues = shouldPlayIntro1
            ? new[] { NarratorDialogue.Intro1, NarratorDialogue.BCCIntro, NarratorDialogue.BCCRollInstructions }
            : new[] { NarratorDialogue.BCCIntro, NarratorDialogue.BCCRollInstructions };
        skipMonitor.PrepareLines(narratorManager, introDialogues);

        // Intro1 — welcome to the game (first time only)
        if (shouldPlayIntro1)
        {
            yield return skipMonitor.Speak(narratorManager, NarratorDialogue.Intro1, hideAtEnd: false);
        }

        // BCC intro — explains stat customization at this stage
        yield return skipMonitor.Speak(narratorManager, NarratorDialogue.BCCIntro, hideAtEnd: false);

        // Dice box flies in as narration covers the device rolling mechanics
        if (targetZoneMap != null)
        {
            targetZoneMap.SlideOnScreenFromBelow();
        }

        yield return skipMonitor.Speak(narratorManager, NarratorDialogue.BCCRollInstructions, hideAtEnd: true);

        skipMonitor.End();

        // Publish the roller setup to Firebase
        var setupTask = diceComm.PublishRollerSetup(
            DiceRollManager.UniformRollSpecs(gameManager.players.Keys, DiceType.D6));

        // Polling starts only once the setup write completes, so no phone can submit before its
        // roller entry exists.
        yield return new WaitUntil(() => setupTask.IsCompleted);
    }
    
    /// <summary>
    /// Polls Firebase for dice roll data, launches individual dice per player,
    /// and waits until every player's dice has landed OR the roll timeout expires.
    /// A 60 second Unity-time countdown displays on the timer text and plays a
    /// countdown sound effect during the final 5 seconds.
    /// When the timeout expires, any player whose dice hasn't landed receives a default roll.
    /// </summary>
    private IEnumerator WaitForAllRolls()
    {
        // Subscribe to late joiners
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined += OnLateJoinDuringRolling;

        float timeRemaining = RollTimeout;
        // With 60 seconds this shows 60 first; the display changes whenever the ceiling drops, as
        // when 59.98 reads 60 and 58.99 reads 59.
        int previousTimerInt = Mathf.CeilToInt(timeRemaining);

        // Show timer text with initial countdown value
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);
        uiManager.SetTimerText($"{previousTimerInt}");

        // Poll loop: drive the roller until every player has settled
        // (or the shared roll timeout lapses), then assign defaults.
        while (!DiceRollManager.AreAllDiceSettled(gameManager.players.Keys, playerRolls) && timeRemaining > 0f)
        {
            // Play newly submitted results since the last poll
            DiceRollManager.PollNewSubmissions(
                diceComm, gameManager.players.Keys, playerRolls, LaunchDiceForPlayer);

            // Countdown tick with final-seconds sound
            timeRemaining -= Time.deltaTime;
            int newTimerInt = Mathf.CeilToInt(timeRemaining);
            if (newTimerInt != previousTimerInt)
            {
                uiManager.SetTimerText($"{newTimerInt}");
                // The sound plays on each whole-second change while five or fewer seconds remain,
                // which covers the displayed values 5 down to 1.
                if (timeRemaining <= 5f && timeRemaining > 0f &&
                    SoundEffectManager.Instance != null)
                {
                    SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey(), 1f, 1f);
                }
            }
            // This is updated every frame, so a change is detected only once per whole second.
            previousTimerInt = newTimerInt;

            yield return null;
        }

        // Clean up late-join subscription
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringRolling;

        // Hide timer text
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        // If timeout expired, any still-spinning dice get a default roll
        if (timeRemaining <= 0f && !DiceRollManager.AreAllDiceSettled(gameManager.players.Keys, playerRolls))
        {
            Debug.LogWarning($"[BasicCharacterCustomizationPhaseManager] Roll timeout - assigning default rolls");
            // Defaults are assigned only on timeout; settled rolls keep their values.
            DiceRollManager.AssignDefaultRolls(gameManager.players.Keys, playerRolls);
        }

        // Brief pause so players can see all results
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Late joiner callback during dice rolling - adds them to the roller setup
    /// with a D6 spec.
    /// </summary>
    private async void OnLateJoinDuringRolling(Player player)
    {
        Debug.Log($"[BasicCharacterCustomizationPhaseManager] Late joiner {player.Id} added to dice rolling");
        try
        {
            // The exception is caught here because an async void handler would otherwise surface
            // it unobserved.
            await diceComm.AddRoller(player.Id, new PlayerRollSpec(DiceType.D6), false, null);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[BasicCharacterCustomizationPhaseManager] Failed to update roller setup for late joiner: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Determines which DiceTargetZone each player's die landed on.
    /// Returns null for players whose dice didn't land in any zone.
    /// </summary>
    private Dictionary<string, DiceTargetZone> DeterminePlayerZones()
    {
        var result = new Dictionary<string, DiceTargetZone>();

        foreach (var kvp in playerRolls)
        {
            DiceTargetZone zone = null;

            // A player with no launched die, such as one given a default roll, maps to a null
            // zone.
            if (kvp.Value.LaunchedDice != null && targetZoneMap != null)
            {
                zone = targetZoneMap.GetZoneForDice(kvp.Value.LaunchedDice);
            }

            // Null entries are kept on purpose so that every rolled player has a key.
            result[kvp.Key] = zone;

            string zoneName = zone != null ? zone.ZoneNameKey : "none";
            Debug.Log($"[BasicCharacterCustomizationPhaseManager] Player {kvp.Key}: rolled {kvp.Value.FaceValue}, zone: {zoneName}");
        }

        return result;
    }

    /// <summary>
    /// Iterates over players one at a time, expanding each player's slot to reveal their stat panel,
    /// animating the modifier (if any), then collapsing the slot back before moving to the next player.
    /// </summary>
    private IEnumerator AnimateStatDistribution(Dictionary<string, DiceTargetZone> playerZones)
    {
        foreach (var player in PlayerGridOrder.Order(gameManager.players.Values))
        {
            // When the lookup fails the zone stays null, and the player then gets the reveal
            // without modifiers.
            playerZones.TryGetValue(player.Id, out var zone);
            yield return AnimateStatsForPlayer(player.Id, zone);
        }

        // Allow final collapse animation to complete
        yield return new WaitForSeconds(SlotCollapseDuration);
    }

    /// <summary>
    /// Animates a single player's stat reveal sequence:
    /// 1. Populate stat panel with base stats from CombatantCatalog
    /// 2. Expand slot vertically (shows stat panel with base stats)
    /// 3. Pause briefly for the layout to settle, then animate dice icon flying from die
    ///    to the stat panel
    /// 4. Animate zone modifier icons and apply each modifier to the stat panel
    /// 5. Collapse slot vertically after brief pause
    /// </summary>
    private IEnumerator AnimateStatsForPlayer(string playerId, DiceTargetZone zone)
    {
        // Players without a roll state are skipped, so they get no slot expansion at all.
        if (!playerRolls.TryGetValue(playerId, out var rollState)) yield break;

        var slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
        if (slot?.StatPanel == null) yield break;

        // Populate stat panel with base stats from CombatantCatalog
        if (gameManager.players.TryGetValue(playerId, out var playerData))
        {
            var baseStats = CombatantCatalog.GetBaseStats(playerData.Character);
            var statDict = new List<(CharacterStat, int)>();
            foreach (CharacterStat stat in System.Enum.GetValues(typeof(CharacterStat)))
            {
                // A character missing from the catalog shows zeros for every stat, matching
                // BuildBaseStatsFromCatalog.
                int value = baseStats != null ? baseStats.GetStat(stat) : 0;
                statDict.Add((stat, value));
            }
            slot.StatPanel.ShowWithStats(statDict.ToArray());
        }
        else
        {
            slot.StatPanel.Show();
        }

        // Expands with a fixed height of 625; the stat panel must fit inside it.
        slot.ExpandVertically(625f, SlotExpandDuration);

        // Brief wait for stat panel to be visible and layout to settle
        yield return new WaitForSeconds(SlotExpandDuration * 0.5f); 

        if (statIconAnimator != null && rollState.LaunchedDice != null)
        {
            // Launch dice icon from die to stat panel
            Vector3 dieScreenPos = rollState.LaunchedDice.transform.position;
            RectTransform statLabelRect = slot.StatPanel.GetComponent<RectTransform>();
            Sprite dieIcon = StatIconAddressableService.Instance.GetDiceNumberIcon(rollState.FaceValue);

            if (dieIcon != null && statLabelRect != null)
            {
                rollState.LaunchedDice.TriggerPirouetteMotion();

                // Stat reveal SFX
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmation_Shimmer_1.ToSoundEffectKey(), SlotCollapseDuration, 0.8f + 0.1f * rollState.FaceValue);
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Percussion_Conga_3.ToSoundEffectKey(), 0.6f, UnityEngine.Random.Range(0.7f, 1f));
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Percussion_Guiro_2.ToSoundEffectKey(), 1f, UnityEngine.Random.Range(0.7f, 1f));

                statIconAnimator.LaunchSingleIcon(
                    dieIcon,
                    dieScreenPos,
                    objectLauncherCamera,
                    statLabelRect);

                // Wait for icon to arrive at the stat panel
                // Icon flight takes ~1s; pause matches so zone modifiers play when icon arrives
                yield return new WaitForSeconds(DiceIconFlightPause);
            }

            // Animate zone modifier icons and apply each modifier to the stat panel
            if (zone != null)
            {
                // Pulse the zone visuals while its modifiers apply.
                zone.PulsateVisualsAndSFXForApplyingStats();

                // Each modifier is applied to the panel as its icon arrives, so the panel ends at
                // the same totals that are written to Firebase.
                yield return statIconAnimator.AnimateZoneModifiers(
                    zone,
                    objectLauncherCamera,
                    stat => slot.StatPanel.GetRowRect(stat),
                    (stat, delta) => slot.StatPanel.IncrementStat(stat, delta));
            }
        }

        // Brief pause before collapsing
        yield return new WaitForSeconds(PostAnimationPause);

        // Collapse back — total time is expand + animation + collapse, driven by coroutine
        slot.CollapseVertically(SlotCollapseDuration);
    }

    /// <summary>
    /// Writes StatCustomization/{playerId}/baseStats, availablePoints, and accepted
    /// to Firebase for all players, ensuring late joiners and reconnections
    /// get correct stat values.
    /// </summary>
    /// <param name="playerZones">Dictionary mapping player ID to their landed target zone</param>
    public IEnumerator WriteCustomizationSetupToFirebase(Dictionary<string, DiceTargetZone> playerZones)
    {
        var updates = new Dictionary<string, object>();

        foreach (string playerId in gameManager.players.Keys)
        {
            // Players who have no roll state are skipped and receive no StatCustomization entry
            // from this write.
            if (!playerRolls.TryGetValue(playerId, out var rollState) ||
                !gameManager.players.TryGetValue(playerId, out var playerData)) continue;

            // Build stats from base + zone modifiers
            CharacterStats baseStats = BuildBaseStatsFromCatalog(playerData.Character);
            if (playerZones.TryGetValue(playerId, out var zone) && zone != null)
            {
                // These totals are computed from the catalog and the zone, not read back from the
                // animated panel.
                baseStats.ApplyModifiers(zone.StatModifiers);
            }

            // The face value becomes the player's point bank, from 1 to 6.
            AppendStatCustomizationUpdates(updates, playerId, baseStats, rollState.FaceValue);
        }

        if (updates.Count > 0)
        {
            // One multi-path patch writes every player's entries together.
            var task = roomService.ApplyPatch(updates, WriteDelivery.BestEffort);
            yield return new WaitUntil(() => task.IsCompleted);
        }
    }

    /// <summary>
    /// Cleans up after all dice rolls settle: clears icons, removes dice animation data,
    /// then transitions to the next game state.
    /// </summary>
    private IEnumerator CleanUpAndTransition()
    {
        // Clear any remaining floating icons
        statIconAnimator?.ClearAllIcons();

        // Clear this communicator's dice data
        var clearTask = diceComm.ClearRollerData();
        // Waits for the clear so the next state does not start while dice data is still present in
        // Firebase.
        yield return new WaitUntil(() => clearTask.IsCompleted);

        // Transition to next pre-quest state (Quest Stat Customization)
        gameManager.SetGameState(GameState.StatCustomization);
    }
    
    /// <summary>
    /// Launches individual dice for a player, registers landing detection.
    /// BCC uses non-deterministic user-thrown dice.
    /// Player velocity and X-offset from Firebase are used to set initial dice trajectory.
    /// </summary>
    private void LaunchDiceForPlayer(string playerId, PlayerRollState rollState)
    {
        // Resolve dice skins for the player
        var playerSlot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
        // playerData can be null here, and it is passed on to the skin resolver as is.
        gameManager.players.TryGetValue(playerId, out Player playerData);
        var (playerSkin, opponentSkin, skinSource) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(playerData, playerSlot, DiceType.D6);

        // Reset any previous zone highlight for this player
        landedZoneByPlayerId.Remove(playerId);

        // BCC uses user-thrown dice
        var launchedDice = ObjectLauncherManager.LaunchDiceNonDeterministic(
            new DiceType[] { DiceType.D6 },
            SkillGameSpecialEffect.Normal,
            ObjectLauncherManager.ConvertWebAppVelocityToUnityVelocity(rollState.WebAppVelocity),
            ObjectLauncherManager.ConvertWebAppNormalizedOffsetToUnityHorizontalSpawnOffset(rollState.WebAppXOffsetNormalized),
            playerSkin,
            opponentSkin,
            onDiceCameToRest: (dice, value) =>
            {
                // D6 settled: apply face value
                Debug.Log($"[BasicCharacterCustomizationPhaseManager] Player {playerId} D6 came to rest on {value}");
                // The settle callback can fire again for the same die, and each call overwrites
                // the face value and rechecks the zone.
                rollState.FaceValue = value;
                rollState.HasLanded = true;
                CheckTargetZonesOnDiceLanding(playerId, dice);
            },
            diceStyle: skinSource);
        
        // Store reference for icon animation
        if (launchedDice != null && launchedDice.Count > 0)
        {
            // Only the first die is kept, since exactly one D6 is launched per player.
            rollState.LaunchedDice = launchedDice[0];
        }
    }

    /// <summary>
    /// Clean up any resources when exiting this phase.
    /// </summary>
    public override void Exit()
    {
        // Repeats the unsubscription and cleanup from the normal path so that an early exit still
        // releases the handler and the communicator.
        skipMonitor.End();
        // Unsubscribe PlayerRosterManager for safety
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringRolling;
        
        // Clear state
        playerRolls.Clear();
        landedZoneByPlayerId.Clear();
        
        // Clean up animator
        statIconAnimator?.ClearAllIcons();
        
        // Dispose the communicator if still active
        diceComm?.Dispose();
        diceComm = null;
    }

    private void CheckTargetZonesOnDiceLanding(string playerId, DeterministicDice dice)
    {
        DiceTargetZone landedZone = targetZoneMap != null
            ? targetZoneMap.GetZoneForDice(dice)
            : null;

        bool hadPreviousZone = landedZoneByPlayerId.TryGetValue(playerId, out var previousZone);
        // The same zone as before, including null after null, leaves the outline untouched.
        if (hadPreviousZone && previousZone == landedZone)
            return;

        // Reset previous zone highlight when no longer inside
        if (previousZone != null)
        {
            if (dice != null)
            {
                dice.ResetWhiteOutlineColor();
                dice.ResetWhiteOutlineScale();
            }
            landedZoneByPlayerId.Remove(playerId);
        }

        // Apply highlight to newly landed zone. No SFX and no visual zone punch:
        // the dice itself signals "inside" via its white outline color and scale.
        if (landedZone != null)
        {
            landedZoneByPlayerId[playerId] = landedZone;
            // Mixing in 35% white keeps the zone's hue while making the outline brighter, for
            // example a pure red of (1,0,0) becomes (1,0.35,0.35).
            Color punchColor = Color.Lerp(landedZone.ZoneColor, Color.white, 0.35f);
            if (dice != null)
            {
                dice.SetWhiteOutlineColor(punchColor);
                // Scale is set to 1.07 over 0.2 seconds with an overshoot ease.
                dice.SetWhiteOutlineScale(1.07f, 0.2f, Ease.OutBack);
            }
        }
        else
        {
            if (dice != null)
            {
                dice.ResetWhiteOutlineColor();
                dice.ResetWhiteOutlineScale();
            }
        }
    }
    
    /// <summary>
    /// Builds CharacterStats from the combatant catalog base stats.
    /// </summary>
    public static CharacterStats BuildBaseStatsFromCatalog(CharacterId character)
    {
        CombatantCatalogEntry catalog = CombatantCatalog.GetBaseStats(character);
        CharacterStats stats = new CharacterStats();

        foreach (CharacterStat stat in System.Enum.GetValues(typeof(CharacterStat)))
        {
            // Every stat is written, so the result never has unset fields; an unknown character
            // gets zeros.
            stats.SetStat(stat, catalog != null ? catalog.GetStat(stat) : 0);
        }

        return stats;
    }

    /// <summary>
    /// Appends Firebase updates under StatCustomization/{playerId} for baseStats,
    /// availablePoints, and accepted. Shared by BCC and StatCustomization flows so
    /// both initial setup and late-join paths use the same schema.
    /// </summary>
    public static void AppendStatCustomizationUpdates(
        Dictionary<string, object> updates,
        string playerId,
        CharacterStats baseStats,
        int availablePoints)
    {
        // Keys are multi-location paths under a lowercase statCustomization root, and the stat
        // names are fixed rather than enumerated.
        string basePath = $"statCustomization/{playerId}";
        updates[$"{basePath}/baseStats/Health"] = baseStats.Health;
        updates[$"{basePath}/baseStats/Strength"] = baseStats.Strength;
        updates[$"{basePath}/baseStats/Speed"] = baseStats.Speed;
        updates[$"{basePath}/baseStats/Wisdom"] = baseStats.Wisdom;
        updates[$"{basePath}/baseStats/Charisma"] = baseStats.Charisma;
        updates[$"{basePath}/availablePoints"] = availablePoints;
        // accepted is reset to false on every write, so rewriting a player clears any earlier
        // acceptance.
        updates[$"{basePath}/accepted"] = false;
    }

    /// <summary>
    /// Builds the catalog-based Firebase update map for a mid-session late joiner,
    /// granting the late-joiner point bank.
    /// </summary>
    public static Dictionary<string, object> BuildLateJoinerStatCustomizationUpdates(Player player)
    {
        Dictionary<string, object> updates = new Dictionary<string, object>();
        CharacterStats baseStats = BuildBaseStatsFromCatalog(player.Character);
        // Late joiners get catalog stats with no zone modifiers and a fixed bank instead of a die
        // value.
        AppendStatCustomizationUpdates(updates, player.Id, baseStats, availablePoints: LateJoinerAvailablePoints);
        return updates;
    }

    /// <summary>The late-joiner point bank.</summary>
    public const int LateJoinerAvailablePoints = 1;

}
