using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Syretec;
using Syretec.Dungeon;
using Syretec.Dungeon.Save;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Runs a blast item used on the grid.
///
/// The item's use action is resolved from the player's cell: everyone it reaches is hit, and
/// when the action destroys objects, whatever stands in its footprint is swept away (a swept
/// NPC leaves its loot behind).
///
/// The detonation plays in slow motion: screen flash, camera shake and a sound, one large
/// blast at the player's cell, then fire on every other affected cell in random order,
/// alternating between Fireball and Smoky Red explosions with a short real-time stagger.
/// Slow motion holds for at least a few seconds and a failsafe always restores game speed.
/// </summary>
public class GridNukeItemCoordinator
{
  /// <summary>
  /// Time scale while the detonation plays; fixed delta time is scaled by the same factor so
  /// physics steps stay just as fine in slowed time.
  /// </summary>
  public const float SlowMotionScale = 0.5f;
  public const float FlashSeconds = 0.25f;

  /// <summary>Minimum real-time length of the slow-motion detonation.</summary>
  public const float SlowMotionHoldSeconds = 3f;

  /// <summary>
  /// Safety net only — the release normally happens when the detonation sequence ends.
  /// The failsafe just guarantees the game can never stay slow.
  /// </summary>
  private const float SlowMotionFailsafeGraceSeconds = 10f;

  /// <summary>
  /// Shake, stagger and VFX tuning below are in real seconds or world units; the stagger uses
  /// realtime waits, so slow motion doesn't stretch it.
  /// </summary>
  private const float ShakeDurationSeconds = 2.5f;
  private const float ShakeAmplitude = 1.4f;
  private const float ShakeFrequency = 25f;
  /// <summary>
  /// Only every second shuffled cell gets a fire effect, which halves the spawns on large
  /// footprints.
  /// </summary>
  private const int FireCellStride = 2;
  private const float FireStaggerSeconds = 0.045f;
  private const float CenterBlastScale = 3f;
  private const float CellFireScale = 1.8f;
  private const string FireballExplosionVfxKey = "Dungeon/VFX_Fireball_Explosion";
  private const string SmokyExplosionVfxKey = "Dungeon/VFX_Explosion_Smoky_Red";

  private readonly Func<GridManager> gridManager;
  private readonly GridActionResolver actionResolver;
  private readonly IGridCommunicator gridCommunicator;
  private readonly GridPileCoordinator pileCoordinator;
  private readonly MonoBehaviour coroutineRunner;
  private readonly Action<RoomObjectState, string> onObjectSwept;
  private bool slowMotionActive;
  private float storedTimeScale = 1f;
  private float storedFixedDeltaTime;
  private int detonationGeneration;

  public GridNukeItemCoordinator(
    Func<GridManager> gridManager,
    GridActionResolver actionResolver,
    IGridCommunicator gridCommunicator,
    GridPileCoordinator pileCoordinator,
    MonoBehaviour coroutineRunner,
    Action<RoomObjectState, string> onObjectSwept = null)
  {
    this.gridManager = gridManager;
    this.actionResolver = actionResolver;
    this.gridCommunicator = gridCommunicator;
    this.pileCoordinator = pileCoordinator;
    this.coroutineRunner = coroutineRunner;
    this.onObjectSwept = onObjectSwept;
    // Warms both explosion prefabs up front so the first detonation doesn't wait on an
    // Addressables load mid-sequence.
    VfxPrefabAddressableService.Instance?.PreloadKeysAsync(new[] { FireballExplosionVfxKey, SmokyExplosionVfxKey });
  }

  public bool TryUse(string playerId, string itemId)
  {
    Item item = ItemCatalog.Get(itemId);
    // Only items flagged as combat blasts resolve an action; any other item falls through to the
    // warning and a false return.
    ActionDefinition action = item != null && item.IsCombatBlast ? ActionCatalog.Get(item.useActionId) : null;
    if (action == null)
    {
      Debug.LogWarning($"[GridNukeItemCoordinator] '{itemId}' has no resolvable useActionId");
      return false;
    }

    GridManager manager = gridManager?.Invoke();
    GridLogic logic = manager?.Logic;
    (int gridX, int gridY, string facingAtUse)? origin = logic?.GetPlayerPosition(playerId);
    if (origin == null)
    {
      Debug.LogWarning($"[GridNukeItemCoordinator] No grid cell for '{playerId}'; cannot detonate '{itemId}'");
      return false;
    }

    // Preview first so the visuals can target the affected cells even when nobody is hit and
    // Resolve is skipped.
    List<string> recipients = actionResolver.PreviewRecipientIds(
      playerId, action, origin.Value.gridX, origin.Value.gridY,
      friendlyFire: true, includeActor: true, includeExcluded: true);

    ActionTargetData targets = GridActionTargets.ForRecipients(
      manager, recipients, origin.Value.gridX, origin.Value.gridY, action, playerId);
    Vector3 center = manager.Coordinates.GridToWorld(origin.Value.gridX, origin.Value.gridY);

    // The effects start before damage is resolved; the coroutine only reads the positions captured
    // here.
    coroutineRunner?.StartCoroutine(PlayDetonation(center, targets.AffectedCellPositions));

    int hit = 0;
    // With no recipients Resolve is never called, but the object sweep below still runs.
    if (recipients.Count > 0)
    {
      GridActionOutcome outcome = actionResolver.Resolve(
        playerId, action, origin.Value.gridX, origin.Value.gridY,
        friendlyFire: true, includeActor: true, includeExcluded: true);
      if (outcome.Success)
      {
        hit = outcome.AffectedEntityIds.Count;
      }
      else
      {
        Debug.LogWarning($"[GridNukeItemCoordinator] '{itemId}' found nobody to hit: {outcome.FailReason}");
      }
    }

    // The sweep is independent of whether anyone was hit, so a blast in an empty room still levels
    // objects.
    int destroyed = action.gridDestroysObjects
      ? DestroyObjectsInFootprint(manager, action, playerId, origin.Value.gridX, origin.Value.gridY)
      : 0;

    Debug.Log($"[GridNukeItemCoordinator] '{playerId}' detonated '{itemId}' at " +
      $"({origin.Value.gridX},{origin.Value.gridY}) — {hit} caught in the blast, {destroyed} object(s) leveled");
    return true;
  }

  /// <summary>
  /// Pure sweep rule: the blast destroys anything plainly in the way, except exits, stairs,
  /// portals, doors, triggers, pickups and piles, which survive the wreckage.
  /// </summary>
  public static bool SweepDestroysType(string type)
  {
    return type != "exit" && type != "stairs" && type != "portal" && type != "door"
      && type != "trigger" && type != "pickup" && type != "pile";
  }

  /// <summary>
  /// Pure per-object sweep rule: everything the type rule destroys, minus indestructible
  /// containers.
  /// </summary>
  public static bool SweepDestroys(string type, bool destructible)
  {
    // An indestructible container survives even though its type is otherwise swept.
    return !(type == "container" && !destructible) && SweepDestroysType(type);
  }

  /// <summary>
  /// Pure authoring read for the NPC sweep spill: the items a swept NPC leaves on the
  /// floor — its authored "items" list (simple NPC loot) when it has no inventory and no
  /// structured drops. Empty keys skipped; qty defaults to 1. Null when there's nothing.
  /// </summary>
  public static List<ItemEntry> SweptNpcItemSpill(RoomObject authoring)
  {
    // Explicit drops or an inventory take precedence, so authored items only spill for simple
    // NPCs.
    if (authoring?.items == null || authoring.hasInventory || authoring.drops != null)
    {
      return null;
    }
    List<ItemEntry> spill = new List<ItemEntry>();
    foreach (ItemEntry source in authoring.items)
    {
      if (source != null && !string.IsNullOrEmpty(source.itemKey))
      {
        // A qty of 0 or below becomes 1, so an authored entry without a count still spills one
        // item.
        spill.Add(new ItemEntry { itemKey = source.itemKey, qty = source.qty > 0 ? source.qty : 1 });
      }
    }
    return spill.Count > 0 ? spill : null;
  }

  /// <summary>
  /// Removes the swept objects that stand in the blast's footprint, minus those the sweep
  /// rules spare. A swept NPC spills its loot first: its drops spawned in place, else its
  /// authored items as a pile.
  /// </summary>
  private int DestroyObjectsInFootprint(GridManager manager, ActionDefinition action, string actorId, int x, int y)
  {
    GridLogic logic = manager?.Logic;
    if (logic == null)
    {
      return 0;
    }

    (int w, int h) footprint = logic.GetEntityFootprint(actorId);
    // Both the origin and the target passed to FootprintCells are the player's cell, so the
    // footprint is centred on the user.
    HashSet<(int x, int y)> affected = new HashSet<(int x, int y)>(
      GridActionResolver.FootprintCells(action, x, y, x, y, logic.Width, logic.Height, footprint.w, footprint.h));

    List<string> doomed = new List<string>();
    foreach (KeyValuePair<string, RoomObjectState> pair in logic.AllObjects)
    {
      RoomObjectState state = pair.Value;
      if (state?.Pos == null || state.Pos.Length < 2
        || !SweepDestroys(state.Type, state.Destructible))
      {
        continue;
      }

      // Size entries below 1 are clamped to 1, and a missing size means one cell; a 2x3 object
      // checks six cells.
      int width = state.Size != null && state.Size.Length >= 1 ? Math.Max(1, state.Size[0]) : 1;
      int height = state.Size != null && state.Size.Length >= 2 ? Math.Max(1, state.Size[1]) : 1;
      // The outer loop stops as soon as the object is marked, so it is added at most once.
      for (int dy = 0; dy < height && !doomed.Contains(pair.Key); dy++)
      {
        for (int dx = 0; dx < width; dx++)
        {
          if (affected.Contains((state.Pos[0] + dx, state.Pos[1] + dy)))
          {
            doomed.Add(pair.Key);
            break;
          }
        }
      }
    }

    List<RoomObjectState> swept = new List<RoomObjectState>();
    foreach (string objectId in doomed)
    {
      // The state is captured before removal because the callbacks below need it after the object
      // is gone.
      if (logic.TryGetObject(objectId, out RoomObjectState gone))
      {
        swept.Add(gone);
      }

      // The spill must come before the despawn, since it reads the NPC's position and authoring
      // from the live grid.
      SpillSweptNpcCorpse(manager, objectId);
      manager.RoomObjects.DestroySpawnedObject(objectId);
      gridCommunicator?.RemoveObject(objectId, new CancellationToken());
    }

    // Report each swept object once every removal above is done.
    foreach (RoomObjectState gone in swept)
    {
      onObjectSwept?.Invoke(gone, actorId);
    }

    return doomed.Count;
  }

  /// <summary>
  /// An NPC the blast kills yields its loot: its drops if it has any (spawned in place as
  /// pickups), otherwise its authored items as a pile. Runs before the despawn so position
  /// and authoring are still in hand.
  /// </summary>
  private void SpillSweptNpcCorpse(GridManager manager, string objectId)
  {
    GridLogic logic = manager?.Logic;
    if (logic == null || !logic.TryGetObject(objectId, out RoomObjectState state))
    {
      return;
    }

    if (state.Type != "npc" || state.Pos == null || state.Pos.Length < 2)
    {
      return;
    }

    RoomObject authoring = manager.FindRoomObjectById(objectId);
    if (authoring == null)
    {
      return;
    }

    int x = state.Pos[0];
    int y = state.Pos[1];
    if (authoring.drops != null)
    {
      foreach (RoomObjectDrop drop in authoring.drops)
      {
        if (drop == null || string.IsNullOrEmpty(drop.id))
        {
          continue;
        }

        manager.RoomObjects.SpawnDropObject(drop.id, drop.prefab, x, y);
        // A drop with no type becomes a pickup, which the sweep rule spares.
        RoomObjectState dropState = new RoomObjectState(drop.id, drop.type ?? "pickup",
          new int[] { x, y }, null, new List<GridAction> { new GridAction("pickup", false) });
        logic.SetObject(dropState);
        gridCommunicator?.UpdateObject(drop.id, RoomObjectState.ToFirebaseDict(dropState), new CancellationToken());
      }

      // An NPC with a drops list never also spills its authored items, even when every drop entry
      // is skipped.
      return;
    }

    List<ItemEntry> spill = SweptNpcItemSpill(authoring);
    if (spill != null)
    {
      pileCoordinator?.SpillLootAt(x, y, spill);
    }
  }

  private IEnumerator PlayDetonation(Vector3 center, IReadOnlyList<Vector3> cellPositions)
  {
    // Each detonation gets a new generation, so a failsafe left over from an earlier one won't
    // restore time during a later one.
    int generation = ++detonationGeneration;
    EnterSlowMotion();
    coroutineRunner?.StartCoroutine(SlowMotionFailsafe(generation));

    try
    {
      GridScreenFlash.Play(Color.white, FlashSeconds);
      MMCameraShakeEvent.Trigger(ShakeDurationSeconds, ShakeAmplitude, ShakeFrequency);
      SoundEffectManager.Instance?.PlaySound(SoundEffectDungeon.Combat_Action_Fireball.ToSoundEffectKey());

      VfxSpawner spawner = VfxSpawner.Instance;
      spawner?.SpawnAt(FireballExplosionVfxKey, center, scaleOverride: Vector3.one * CenterBlastScale);

      if (spawner != null && cellPositions != null && cellPositions.Count > 0)
      {
        List<Vector3> order = new List<Vector3>(cellPositions);
        // Fisher–Yates shuffle, so fire breaks out across the footprint in random order instead of
        // row by row.
        for (int i = order.Count - 1; i > 0; i--)
        {
          int swapIndex = UnityEngine.Random.Range(0, i + 1);
          (order[i], order[swapIndex]) = (order[swapIndex], order[i]);
        }

        for (int i = 0; i < order.Count; i += FireCellStride)
        {
          // Alternates by spawn count, not by cell index: spawns 0, 2, 4 are Fireball and 1, 3, 5
          // are Smoky.
          string vfxKey = (i / FireCellStride) % 2 == 0 ? FireballExplosionVfxKey : SmokyExplosionVfxKey;
          spawner.SpawnAt(vfxKey, order[i], scaleOverride: Vector3.one * CellFireScale);
          yield return new WaitForSecondsRealtime(FireStaggerSeconds);
        }
      }

      // Stagger time already spent, counted from the input size. For example, 40 cells gives 20 ×
      // 0.045 = 0.9 s, so the hold waits another 2.1 s.
      float staggerElapsed = ((cellPositions?.Count ?? 0) / FireCellStride) * FireStaggerSeconds;
      if (staggerElapsed < SlowMotionHoldSeconds)
      {
        yield return new WaitForSecondsRealtime(SlowMotionHoldSeconds - staggerElapsed);
      }
    }
    finally
    {
      // Runs when the coroutine ends or is stopped with StopCoroutine, and restores speed on every
      // path that reaches it.
      ExitSlowMotion();
    }
  }

  /// <summary>
  /// Last-resort restore in case the sequence is cancelled mid-flight (e.g. scene change)
  /// and reaches neither its normal end nor the coroutine's finally. Only acts if this
  /// sequence is still the current one and slow motion is still on.
  /// </summary>
  private IEnumerator SlowMotionFailsafe(int generation)
  {
    // Waits in real time because game time is slowed; 3 + 10 = 13 real seconds.
    yield return new WaitForSecondsRealtime(SlowMotionHoldSeconds + SlowMotionFailsafeGraceSeconds);
    if (slowMotionActive && generation == detonationGeneration)
    {
      Debug.LogWarning("[GridNukeItemCoordinator] Detonation never completed — failsafe restoring game speed");
      ExitSlowMotion();
    }
  }

  private void EnterSlowMotion()
  {
    // Nested detonations keep the first saved values; storing them again would save the slowed
    // values as "normal".
    if (slowMotionActive)
    {
      return;
    }

    slowMotionActive = true;
    // A stored scale of 0, as when paused, is replaced by 1 so that leaving slow motion doesn't
    // freeze the game.
    storedTimeScale = Mathf.Approximately(Time.timeScale, 0f) ? 1f : Time.timeScale;
    storedFixedDeltaTime = Time.fixedDeltaTime;
    Time.timeScale = SlowMotionScale;
    Time.fixedDeltaTime = storedFixedDeltaTime * SlowMotionScale;
  }

  private void ExitSlowMotion()
  {
    if (!slowMotionActive)
    {
      return;
    }

    slowMotionActive = false;
    Time.timeScale = storedTimeScale;
    Time.fixedDeltaTime = storedFixedDeltaTime;
  }
}
