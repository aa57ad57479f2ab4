/*
 * Keeps a per-room registry from object id to spawned GameObject, filled both from authored room
 * data and from runtime grid state. After Bind supplies the grid logic, communicator and room
 * data, SpawnRoomObjects builds visuals for every visible state-backed object. Character entries
 * go to the character visual manager; everything else is instantiated, parented under the room
 * container and registered by id. Reveal and authoring paths change or create state, persist it
 * through the communicator, then spawn a visual and play a scale-and-fade tween. The async paths
 * check the bound fields again after each await and stop early when they are null.
 */
using Syretec;
using Syretec.Dungeon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Spawns and packs in-room grid object GameObjects and character visuals for the dungeon grid view.
/// Stateful: bound per tile room via <see cref="Bind"/>.
/// </summary>
public class GridRoomObjectSpawner
{
    readonly GridCoordinateConverter coordinates;
    readonly GridCharacterVisualManager characterVisuals;
    /// <summary>
    /// Invoked on every spawn, so visuals go under whichever container is current. A null provider
    /// or a null result leaves the instance at the scene root.
    /// </summary>
    readonly Func<Transform> roomContainerProvider;

    /// <summary>
    /// Set only by Bind and null before it; most methods return early or do nothing while gridLogic
    /// is null.
    /// </summary>
    GridLogic gridLogic;
    IGridCommunicator gridCommunicator;
    RoomData roomData;

    /// <summary>
    /// With RevealStartScale, an object whose localScale is (2,2,2) starts the reveal at
    /// (1.4,1.4,1.4) and grows back to (2,2,2) over this duration.
    /// </summary>
    const float RevealTweenDuration = 0.45f;
    const float RevealStartScale = 0.7f;
    private static readonly int RevealColorProperty = Shader.PropertyToID("_Color");

    /// <summary>
    /// Raised by RevealHiddenObjectAsync after the Hidden flag is persisted. Unless visualFirst is
    /// set, it fires before the visual is spawned.
    /// </summary>
    public event Action<string> OnHiddenObjectRevealed;
    public const string BookPileTemplateKey = "bookPile";

    /// <summary>
    /// Holds only non-character visuals; character visuals stay in characterVisuals. Entries can
    /// outlive their GameObject, so lookups also test for a Unity-null object.
    /// </summary>
    readonly Dictionary<string, GameObject> spawnedObjects = new Dictionary<string, GameObject>();

    public GridRoomObjectSpawner(GridCoordinateConverter coordinates, GridCharacterVisualManager characterVisuals, Func<Transform> roomContainerProvider)
    {
        this.coordinates = coordinates;
        this.characterVisuals = characterVisuals;
        this.roomContainerProvider = roomContainerProvider;
    }

    /// <summary>Bind per-room context (logic, transport, data). Used by Start / OnRoomLoaded.</summary>
    public void Bind(GridLogic logic, IGridCommunicator communicator, RoomData data)
    {
        gridLogic = logic;
        gridCommunicator = communicator;
        roomData = data;
        GridCreaturePoof.WarmAsync();
    }

    public void SpawnRoomObjects(GridPrefabService prefabService)
    {
        // Without Bind, or with no authored objects, nothing is spawned, including runtime-only
        // objects.
        if (roomData?.objects == null || gridLogic == null)
        {
            return;
        }
        int characterVisualCount = 0;

        foreach (RoomObject obj in roomData.objects)
        {
            // Authored objects with no runtime state are skipped, and hidden ones wait for a
            // reveal.
            if (!gridLogic.TryGetObject(obj.id, out var runtimeState))
            {
                continue;
            }

            if (runtimeState.Hidden)
            {
                continue;
            }

            // Only character visuals that actually spawned are counted.
            GameObject spawned = SpawnSingleRoomObject(obj, prefabService, out bool isCharacter);
            if (spawned != null && isCharacter)
            {
                characterVisualCount++;
            }
        }

        // Second pass: visible runtime states that have no authored entry and no visual yet, such
        // as drops placed during the run.
        foreach (var kvp in gridLogic.AllObjects)
        {
            RoomObjectState state = kvp.Value;
            if (state.Hidden || spawnedObjects.ContainsKey(state.Id) || roomData.GetObject(state.Id) != null)
            {
                continue;
            }

            SpawnRuntimeObjectVisual(state);
        }

        Debug.Log($"[{nameof(GridRoomObjectSpawner)}] Spawned {spawnedObjects.Count} room objects, {characterVisualCount} character visuals");
    }

    /// <summary>
    /// Spawn a visual for a runtime object that has state but no authored <see cref="RoomObject"/>
    /// (e.g. a placed demo icon). Resolves art via the object-template catalog, same as authored objects.
    /// Returns null (no-op) when the type has no template prefab.
    /// </summary>
    public GameObject SpawnRuntimeObjectVisual(RoomObjectState state)
    {
        // Pos needs at least x and y; a Pos of [3,4] spawns a 1x1 visual at grid cell (3,4).
        if (state == null || state.Pos == null || state.Pos.Length < 2)
        {
            return null;
        }

        var templateKey = SelectRuntimeTemplateKey(state);
        if (!ObjectTemplateCatalog.Instance.TryGetTemplate(templateKey, out RoomObject template))
        {
            Debug.Log($"[{nameof(GridRoomObjectSpawner)}] No '{templateKey}' template for runtime object '{state.Id}'; skipping visual");
            return null;
        }

        // A throwaway RoomObject carrying the state's id and the template's prefab and variants
        // lets the selector pick the art the same way it does for authored objects.
        string prefabName = RoomObjectPrefabSelector.Resolve(new RoomObject
        {
            id = state.Id,
            prefab = template.prefab,
            visualVariants = template.visualVariants
        });
        if (string.IsNullOrEmpty(prefabName))
        {
            Debug.Log($"[{nameof(GridRoomObjectSpawner)}] No '{templateKey}' template prefab for runtime object '{state.Id}'; skipping visual");
            return null;
        }

        // Runtime visuals are placed as 1x1 with identity rotation, and SpawnDropObject also
        // registers them.
        return SpawnDropObject(state.Id, prefabName, state.Pos[0], state.Pos[1]);
    }

    /// <summary>
    /// The object-template catalog key whose art a runtime state should wear. Piles bind by content: a
    /// non-empty book-only pile (registry book items) wears the reusable book-stack art when that template
    /// exists; any other pile wears the plain pile art. An empty pile also wears the plain art.
    /// Every other type keys its own template directly.
    /// </summary>
    internal static string SelectRuntimeTemplateKey(RoomObjectState state)
    {
        // Example: type "chest" returns "chest". A pile holding only book items returns "bookPile"
        // when that template exists, and "pile" otherwise.
        if (state.Type != "pile")
        {
            return state.Type;
        }

        if (state.Items == null || state.Items.Count == 0)
        {
            return state.Type;
        }

        foreach (string itemId in state.Items.Keys)
        {
            // An item id unknown to ItemCatalog counts as a non-book, so one unknown or non-book
            // item gives the plain pile art.
            if (!(Syretec.ItemCatalog.Get(itemId)?.book ?? false))
            {
                return state.Type;
            }
        }

        return ObjectTemplateCatalog.Instance.TryGetTemplate(BookPileTemplateKey, out _)
            ? BookPileTemplateKey
            : state.Type;
    }

    GameObject SpawnSingleRoomObject(RoomObject obj, GridPrefabService prefabService, out bool isCharacter)
    {
        isCharacter = false;
        if (obj == null)
        {
            return null;
        }

        // A disguised creature has a characterId but falls through to the ordinary prefab path
        // below.
        if (!string.IsNullOrEmpty(obj.characterId) && !obj.IsDisguisedCreature)
        {
            // An unknown id logs a warning and returns null with isCharacter still false.
            if (!Enum.TryParse(obj.characterId, out CharacterId characterId))
            {
                Debug.LogWarning($"[{nameof(GridRoomObjectSpawner)}] Unknown characterId '{obj.characterId}' for object '{obj.id}'");
                return null;
            }

            GridCharacterVisual visual = characterVisuals.SpawnCharacterVisual(
                prefabService,
                obj.id,
                characterId,
                obj.pos[0],
                obj.pos[1],
                isRoomScoped: true,
                PlayerEquipment.ParseFromStringDictionary(obj.equipment),
                obj.authoredLook,
                obj.facing);

            // isCharacter is true even when the manager returns no visual; the caller counts only
            // non-null results. Character visuals are not stored in spawnedObjects.
            isCharacter = true;
            return visual != null ? visual.gameObject : null;
        }

        string prefabName = RoomObjectPrefabSelector.Resolve(obj);
        if (string.IsNullOrEmpty(prefabName))
        {
            return null;
        }

        // This lookup is synchronous and room-scoped, so the prefab must already be loaded for
        // this room.
        GameObject prefab = prefabService.GetRoomObjectPrefab(prefabName, roomData.roomId);
        if (prefab == null)
        {
            Debug.LogWarning($"[{nameof(GridRoomObjectSpawner)}] No prefab found for '{prefabName}' (object '{obj.id}')");
            return null;
        }

        // The placer derives position, rotation and instance name from the object, the coordinate
        // converter and the room data.
        RoomObjectVisual placement = RoomObjectVisualPlacer.Resolve(obj, coordinates, roomData);
        GameObject instance = UnityEngine.Object.Instantiate(prefab, placement.Position, placement.Rotation);
        instance.name = placement.Name;
        MoveToRoomContainer(instance);
        // Registration by id is what lets the Notify, Detach and Destroy methods find this visual
        // later.
        spawnedObjects[obj.id] = instance;

        var interactable = instance.GetComponent<GridInteractable>();
        if (interactable != null)
        {
            interactable.Initialize(obj.id, obj.type);
            // The grid logic's current state is pushed into the interactable so the visual starts
            // in step with it.
            if (gridLogic.TryGetObject(obj.id, out var state))
            {
                interactable.SetInitialState(state);
            }
        }

        return instance;
    }

    /// <summary>
    /// Authors a brand-new object mid-run. Adds it to <see cref="RoomData.objects"/> when missing, registers
    /// its state when the grid logic has none yet, and persists that state. Spawns a visual too, unless the
    /// object is <see cref="RoomObjectState.Hidden"/> or already has one.
    /// </summary>
    public async Task<RoomObjectState> SpawnAuthoredObjectAsync(RoomObject obj)
    {
        if (obj == null || string.IsNullOrEmpty(obj.id) || roomData == null || gridLogic == null)
        {
            return null;
        }

        // A room with no object list gets an empty one, so the Add below cannot fail.
        roomData.objects ??= new List<RoomObject>();

        // An existing entry with the same id is kept, but the passed object is still used for
        // spawning below.
        if (roomData.GetObject(obj.id) == null)
        {
            roomData.objects.Add(obj);
        }

        // Existing state wins over a freshly built one, yet it is still persisted below.
        if (!gridLogic.TryGetObject(obj.id, out var state))
        {
            state = RoomObjectStateFactory.BuildRoomObjectState(obj);
            gridLogic.SetObject(state);
        }

        // Without a communicator the state stays local only.
        if (gridCommunicator != null)
        {
            await gridCommunicator.UpdateObject(obj.id, RoomObjectState.ToFirebaseDict(state));
        }

        if (gridLogic == null || roomData == null) // owning view tore down while awaiting Firebase
        {
            return state;
        }

        // Hidden objects only register state; a visible one also needs a visual, so an existing visual
        // keeps and only a missing one is spawned.
        if (!state.Hidden && FindSpawnedVisual(obj.id) == null)
        {
            // A runtime-authored object has no entry in its room's preloaded catalog; warm this one prefab so
            // SpawnSingleRoomObject's synchronous GetRoomObjectPrefab hits the cache rather than returning null.
            if (!string.IsNullOrEmpty(obj.prefab) || (obj.visualVariants is { Count: > 0 }))
            {
                await GridPrefabService.Instance.PreloadRoomAsync(new RoomData
                {
                    roomId = roomData.roomId,
                    objects = new List<RoomObject> { obj }
                });

                if (gridLogic == null || roomData == null)
                {
                    return state;
                }
            }

            GameObject spawned = SpawnSingleRoomObject(obj, GridPrefabService.Instance, out _);
            if (spawned != null)
            {
                // A missing size counts as 1, so a size of [2,3] gives a 2x3 footprint and an
                // empty size gives 1x1.
                int footprintW = obj.size is { Length: > 0 } ? obj.size[0] : 1;
                int footprintH = obj.size is { Length: > 1 } ? obj.size[1] : 1;
                GridCreaturePoof.AppearForObjectType(obj.type, spawned.transform.position, GridCreaturePoof.ScaleForFootprint(footprintW, footprintH));
                // The tween is not awaited, so the method returns while the reveal is still
                // animating.
                PlayRevealTweenAsync(spawned);
            }
        }

        Debug.Log($"[{nameof(GridRoomObjectSpawner)}] Spawned authored runtime object '{obj.id}' ({obj.type})");
        return state;
    }

    public bool TryDetachSpawnedObject(string objectId, out GameObject go)
    {
        // Removing the entry without destroying the GameObject hands the object over to the
        // caller.
        if (spawnedObjects.TryGetValue(objectId, out go) && go != null)
        {
            spawnedObjects.Remove(objectId);
            return true;
        }

        // Missing ids and stale entries whose GameObject is already gone are both dropped, and the
        // method returns false with go null.
        spawnedObjects.Remove(objectId);
        go = null;
        return false;
    }

    public bool TryGetSpawnedObject(string objectId, out GameObject go)
    {
        return spawnedObjects.TryGetValue(objectId, out go) && go != null;
    }

    public GameObject SpawnHiddenObjectVisual(string objectId)
    {
        // Only still-hidden objects qualify. The visual is spawned without clearing Hidden or
        // persisting anything.
        if (gridLogic == null || !gridLogic.TryGetObject(objectId, out var state) || !state.Hidden)
        {
            return null;
        }

        GameObject existing = FindSpawnedVisual(objectId);
        if (existing != null)
        {
            return existing;
        }

        RoomObject revealObj = roomData?.GetObject(objectId);
        // Runtime-only objects have no authored entry, so this path returns null for them.
        if (revealObj == null)
        {
            return null;
        }

        GameObject spawned = SpawnSingleRoomObject(revealObj, GridPrefabService.Instance, out _);
        return spawned;
    }

    GameObject FindSpawnedVisual(string objectId)
    {
        // The registry is checked first, then the room-scoped character visuals.
        if (spawnedObjects.TryGetValue(objectId, out var spawnedObject) && spawnedObject != null)
        {
            return spawnedObject;
        }

        return characterVisuals.TryGetRoomCharacterVisual(objectId, out var characterVisual)
            ? characterVisual.gameObject
            : null;
    }

    /// <summary>
    /// Drive an object's animator without changing its state (same flavor path as OnTriggered). When the
    /// object is hidden, it is revealed first (without awaiting the reveal tween), then triggered.
    /// No-op when the object still has no visual.
    /// </summary>
    public async Task NotifyTriggerVisualAsync(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
        {
            return;
        }

        // Character visuals are not in spawnedObjects, so this branch never triggers them.
        if (spawnedObjects.TryGetValue(objectId, out var go) && go != null)
        {
            go.GetComponent<GridInteractable>()?.OnTriggered();
            return;
        }

        // Revealing a hidden object clears Hidden and persists it before the trigger runs. A
        // visible object without a visual gets nothing.
        if (gridLogic != null && gridLogic.TryGetObject(objectId, out var state) && state.Hidden)
        {
            await RevealHiddenObjectAsync(objectId, awaitRevealTween: false);
            // The lookup is repeated because the reveal may just have spawned the visual.
            if (spawnedObjects.TryGetValue(objectId, out go) && go != null)
            {
                go.GetComponent<GridInteractable>()?.OnTriggered();
            }
        }
    }

    /// <summary>
    /// The open, unlock, close and damage notifiers share one shape: they do nothing for an empty
    /// id, for an id with no live registered visual, or for a visual without a GridInteractable,
    /// and none of them changes grid state.
    /// </summary>
    public void NotifyObjectOpened(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
        {
            return;
        }

        if (!spawnedObjects.TryGetValue(objectId, out var go) || go == null)
        {
            return;
        }

        go.GetComponent<GridInteractable>()?.OnOpened();
    }

    public void NotifyObjectUnlocked(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
        {
            return;
        }

        if (!spawnedObjects.TryGetValue(objectId, out var go) || go == null)
        {
            return;
        }

        go.GetComponent<GridInteractable>()?.OnUnlocked();
    }

    public void NotifyObjectClosed(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
        {
            return;
        }

        if (!spawnedObjects.TryGetValue(objectId, out var go) || go == null)
        {
            return;
        }

        go.GetComponent<GridInteractable>()?.OnClosed();
    }

    public void NotifyObjectDamaged(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
        {
            return;
        }

        if (!spawnedObjects.TryGetValue(objectId, out var go) || go == null)
        {
            return;
        }

        go.GetComponent<GridInteractable>()?.OnDamaged();
    }

    public void DestroySpawnedObject(string objectId)
    {
        // State is removed and character despawn is attempted even when no registered visual
        // exists.
        gridLogic?.RemoveObject(objectId);
        characterVisuals.DespawnRoomCharacterVisual(objectId);

        if (!spawnedObjects.TryGetValue(objectId, out var go))
        {
            Debug.Log($"[{nameof(GridRoomObjectSpawner)}] No spawned object found for '{objectId}' (grid logic cleared if present)");
            return;
        }

        // With an interactable, the GameObject's removal is left to its OnDestroyed; only objects
        // without one are destroyed here.
        var interactable = go.GetComponent<GridInteractable>();
        if (interactable != null)
        {
            interactable.OnDestroyed();
        }
        else
        {
            SyretecObjectUtil.DestroySafely(go);
        }

        // The entry is removed in both branches, so later lookups miss.
        spawnedObjects.Remove(objectId);
        Debug.Log($"[{nameof(GridRoomObjectSpawner)}] Destroyed spawned object '{objectId}'");
    }

    public async Task RevealHiddenObjectAsync(string objectId, bool awaitRevealTween = true, bool flourish = true, bool visualFirst = false)
    {
        if (gridLogic == null)
        {
            return;
        }

        if (!gridLogic.TryGetObject(objectId, out var state))
        {
            Debug.LogWarning($"[{nameof(GridRoomObjectSpawner)}] RevealHiddenObject: no object with id '{objectId}'");
            return;
        }

        if (!state.Hidden)
        {
            Debug.Log($"[{nameof(GridRoomObjectSpawner)}] RevealHiddenObject: '{objectId}' already visible, skipping");
            return;
        }
        

        // Hidden is cleared before the persist await, so a second reveal of the same id arriving
        // meanwhile sees it visible and skips.
        state.Hidden = false;

        // visualFirst starts the spawn and tween before the network round trip; otherwise they
        // start after it.
        Task revealTween = visualFirst ? ShowRevealedObject(objectId, flourish) : Task.CompletedTask;

        if (gridCommunicator != null)
        {
            await gridCommunicator.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
        }

        // If the bound logic went away during the await, the event is not raised and no visual
        // starts, though a visualFirst visual is already running.
        if (gridLogic == null)
        {
            return;
        }

        OnHiddenObjectRevealed?.Invoke(objectId);

        if (!visualFirst)
        {
            revealTween = ShowRevealedObject(objectId, flourish);
        }

        // With awaitRevealTween false, the call returns once the visual has started rather than
        // when its tween ends.
        if (awaitRevealTween)
        {
            await revealTween;
        }

        Debug.Log($"[{nameof(GridRoomObjectSpawner)}] Revealed hidden object '{objectId}'");
    }

    /// <summary>
    /// Returns the running reveal tween, or a completed task when there is no visual or no
    /// flourish.
    /// </summary>
    Task ShowRevealedObject(string objectId, bool flourish)
    {
        RoomObject obj = roomData?.GetObject(objectId);
        if (obj == null)
        {
            // Runtime-only objects have state but no authored entry; spawn them from their state.
            if (gridLogic != null && gridLogic.TryGetObject(objectId, out var runtimeState) && FindSpawnedVisual(objectId) == null)
            {
                GameObject runtimeInstance = SpawnRuntimeObjectVisual(runtimeState);
                // With flourish off, a runtime object still gets its visual but no poof or tween;
                // one that already had a visual gets neither.
                if (runtimeInstance != null && flourish)
                {
                    GridCreaturePoof.AppearForObjectType(runtimeState.Type, runtimeInstance.transform.position, 1f);
                    return PlayRevealTweenAsync(runtimeInstance);
                }
            }
            return Task.CompletedTask;
        }

        // If no visual exists (e.g. not spawned during initial load), create it now.
        GameObject instance = FindSpawnedVisual(objectId);
        if (instance == null)
        {
            instance = SpawnSingleRoomObject(obj, GridPrefabService.Instance, out _);
        }

        if (instance == null || !flourish)
        {
            return Task.CompletedTask;
        }

        // The poof scale here is fixed at 1, unlike the footprint-based scale used when authoring.
        GridCreaturePoof.AppearForObjectType(obj.type, instance.transform.position, 1f);
        return PlayRevealTweenAsync(instance);
    }

    public async Task<int> RevealAllHiddenObjectsAsync()
    {
        if (gridLogic == null)
        {
            return 0;
        }

        // Ids are collected first, so AllObjects is not iterated while the reveals run and await.
        var hiddenIds = new List<string>();
        foreach (var kvp in gridLogic.AllObjects)
        {
            if (kvp.Value != null && kvp.Value.Hidden)
            {
                hiddenIds.Add(kvp.Key);
            }
        }

        foreach (var objectId in hiddenIds)
        {
            // Reveals run one after another; each waits for its persist but not for its tween.
            await RevealHiddenObjectAsync(objectId, awaitRevealTween: false);
        }

        // The count covers every id found hidden, including reveals that stopped early.
        return hiddenIds.Count;
    }

    async Task PlayRevealTweenAsync(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        // The current scale is the target, so any scale set on the instance before this call is
        // kept as the end size.
        Vector3 finalScale = instance.transform.localScale;
        instance.transform.localScale = finalScale * RevealStartScale;

        var fadeRenderers = new List<(Renderer renderer, Color originalColor)>();
        var sharedBlock = new MaterialPropertyBlock();
        // Inactive children are included. Renderers whose shared material lacks _Color are left
        // out of the fade.
        foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
        {
            // The start color comes from the shared material. The fade writes through per-renderer
            // property blocks, so the shared material itself is never changed.
            var mat = r.sharedMaterial;
            if (mat == null || !mat.HasProperty(RevealColorProperty))
            {
                continue;
            }

            var originalColor = mat.color;
            fadeRenderers.Add((r, originalColor));
            r.GetPropertyBlock(sharedBlock);
            // Every faded renderer starts fully transparent in its original RGB.
            sharedBlock.SetColor(RevealColorProperty,
                new Color(originalColor.r, originalColor.g, originalColor.b, 0f));
            r.SetPropertyBlock(sharedBlock);
        }

        var canvasGroups = instance.GetComponentsInChildren<CanvasGroup>(true);
        var canvasGroupOriginal = new Dictionary<CanvasGroup, float>();
        foreach (var cg in canvasGroups)
        {
            canvasGroupOriginal[cg] = cg.alpha;
            cg.alpha = 0f;
        }

        // The reveal sound plays once at the start when a SoundEffectManager instance exists.
        SoundEffectManager.Instance?.PlaySound(
            SoundEffectDungeon.UI_PerceptionReveal.ToSoundEffectKey(), 0.85f);

        var seq = DOTween.Sequence()
            .SetTarget(instance)
            .Append(instance.transform.DOScale(finalScale, RevealTweenDuration).SetEase(Ease.OutBack));

        // One float tweened from 0 to 1 drives all renderers. Alpha is original.a * a, so an
        // original alpha of 0.8 is 0.4 halfway through.
        if (fadeRenderers.Count > 0)
        {
            float a = 0f;
            seq.Join(DOTween.To(
                    () => a,
                    x =>
                    {
                        a = x;
                        foreach (var (r, originalColor) in fadeRenderers)
                        {
                            // Renderers destroyed mid-tween are skipped instead of throwing.
                            if (r == null)
                            {
                                continue;
                            }

                            r.GetPropertyBlock(sharedBlock);
                            sharedBlock.SetColor(RevealColorProperty, new Color(
                                originalColor.r, originalColor.g, originalColor.b,
                                originalColor.a * a));
                            r.SetPropertyBlock(sharedBlock);
                        }
                    },
                    1f,
                    RevealTweenDuration));
        }

        // Each canvas group fades from 0 back to its saved alpha alongside the scale.
        foreach (var kvp in canvasGroupOriginal)
        {
            seq.Join(DOTween.To(
                () => kvp.Key.alpha,
                x => kvp.Key.alpha = x,
                kvp.Value,
                RevealTweenDuration));
        }

        // The loop yields until the sequence completes or is killed. SetTarget(instance) means
        // killing tweens by that target also ends the wait.
        bool done = false;
        seq.OnComplete(() => done = true);
        seq.OnKill(() => done = true);

        while (!done)
        {
            await Task.Yield();
        }
    }

    public GameObject SpawnDropObject(string id, string prefab, int x, int y)
    {
        // Always uses the GridPrefabService singleton; the room id is null when nothing is bound.
        GridPrefabService svc = GridPrefabService.Instance;
        string roomId = roomData?.roomId;
        GameObject prefabAsset = svc.GetRoomObjectPrefab(prefab, roomId);
        if (prefabAsset == null)
        {
            Debug.LogWarning($"[{nameof(GridRoomObjectSpawner)}] No prefab found for drop '{prefab}' (id '{id}')");
            return null;
        }

        // Drops take a 1x1 footprint with identity rotation.
        Vector3 pos = coordinates.GridToWorldObject(x, y, 1, 1);
        GameObject go = UnityEngine.Object.Instantiate(prefabAsset, pos, Quaternion.identity);
        go.name = $"GridDrop_{id}";
        MoveToRoomContainer(go);
        // Registering drops lets the Notify, Detach and Destroy methods find them like authored
        // objects.
        spawnedObjects[id] = go;

        Debug.Log($"[{nameof(GridRoomObjectSpawner)}] Spawned drop '{id}' at ({x},{y})");
        return go;
    }

    /// <summary>Drops room-object registry; visuals are already parented to the dying room container.</summary>
    public void Clear()
    {
        // No GameObjects are destroyed here; registry entries are simply dropped.
        spawnedObjects.Clear();
    }

    void MoveToRoomContainer(GameObject go)
    {
        Transform parent = roomContainerProvider?.Invoke();
        if (parent != null)
        {
            // worldPositionStays keeps the world position computed at instantiation when the
            // instance is reparented.
            go.transform.SetParent(parent, worldPositionStays: true);
        }
    }
}
