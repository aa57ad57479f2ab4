/*
 * Runs a room in which a Ghost placed at the grid centre invites the players to design an item,
 * lets a grid answer round choose the winning design, and sends its name, description and drawing
 * to an AI client as a user message. After scripted retry lines, it registers a custom item built
 * from whatever AI response has arrived (possibly none), shares the registry with peers and drops
 * a pickup object on the Ghost's cell. Shared state ties the steps together: roomData comes from
 * ConfigureRoom, winningAnswer from the winner callback, aiClient is prepared on entry, and the
 * copied sprite and texture live until OnRoomExit. Party memory flags (intro done, conjured,
 * taken) record progress, so re-entering the room skips finished steps or restores the pickup.
 */
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Custom Item Conjurer room: a Ghost offers to conjure the item the players
/// designed. A GridAnswerRound picks the winning design (its name, its
/// description and the drawing travel with the winning Answer). The Ghost hands
/// it to the AI, which DECIDES what the design is in game terms: a consumable
/// (heal, temporary status, or a portal), equippable gear (stat buff / status /
/// proficiency / speech), or a trinket. It uses the CustomItemAISchema payload.
/// While the AI hasn't resolved, the Ghost tries again up to twice. It then
/// conjures the item anyway.
///
/// The item spawns as a RoomObject on the Ghost's cell with the action id
/// "pickup" (no colliders) right after the Ghost finishes talking, and the
/// Ghost departs. Any player can walk up and take it with the room's normal
/// object interaction. OnRoomExit drops the temporary sprite/texture only;
/// CustomItemRegistry is left as it is.
/// </summary>
public class CustomItemRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// Null until a client is injected or until OnRoomEnter creates one on the first entry that
    /// gets past the memory checks.
    /// </summary>
    public DynamicAIClient<CustomItemAIResponse> AIClient => aiClient;

    /// <summary>
    /// OnRoomEnter only constructs its own client when this field is null, but it calls Prepare on
    /// an injected client just the same.
    /// </summary>
    public void InjectAIClient(DynamicAIClient<CustomItemAIResponse> client)
    {
        aiClient = client;
    }

    /// <summary>
    /// The registry entry, the pickup's item entry and the drawing lookup all use this fixed id.
    /// The pickup object id on the next line is what interaction results and despawn calls match
    /// against.
    /// </summary>
    public const string ConjuredItemId = "conjured_custom_item";
    public const string ConjuredPickupId = "conjured_item_pickup";
    /// <summary>
    /// These keys are read and written through partyMemory with the current context, so the flags
    /// persist across separate room entries.
    /// </summary>
    public const string IntroDoneMemoryKey = "customItemIntroDone";
    public const string ItemConjuredMemoryKey = "customItemConjured";
    public const string ItemTakenMemoryKey = "customItemTaken";
    /// <summary>
    /// Counts extra "tryAgain" rounds after the first grunts. With 2, the Ghost grunts at most
    /// three times before conjuring.
    /// </summary>
    public const int MaxConjureRetries = 2;
    /// <summary>
    /// Measured against Time.realtimeSinceStartup, so the wait does not scale with Time.timeScale.
    /// </summary>
    private const float SpawnVisualTimeoutSeconds = 5f;

    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    private RoomData roomData;
    private DynamicAIClient<CustomItemAIResponse> aiClient;
    /// <summary>
    /// Stays null until the winner callback runs. It is also set to null when the round reports a
    /// null winner.
    /// </summary>
    private Answer winningAnswer;
    /// <summary>
    /// The texture and sprite are copies owned by this behavior. OnRoomExit destroys them and nulls
    /// them, so the next ApplyConjuredDrawing builds them again.
    /// </summary>
    private Texture2D conjuredTexture;
    private Sprite conjuredSprite;

    /// <summary>
    /// A null room is ignored and roomData is left unchanged. Any later null checks on roomData
    /// depend on this.
    /// </summary>
    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData == null)
        {
            return;
        }

        this.roomData = roomData;
        // The objects list is created here so that later RemoveAll calls and object lookups always
        // have a list to work on.
        roomData.objects ??= new List<RoomObject>();

        if (roomData.grid == null)
        {
            Debug.LogWarning("[CustomItemRoomBehavior] RoomData has no grid; cannot place the Ghost");
            return;
        }

        // Integer division picks the centre cell: a 9x7 grid gives (4,3). GhostCell falls back to
        // the same formula once the Ghost has been removed.
        CustomItemGhostNpc.EnsurePlaced(
            roomData,
            roomData.grid.width / 2,
            roomData.grid.height / 2,
            "S");
    }

    /// <summary>
    /// There are three paths. If the item was already conjured, the Ghost is cleared and the pickup
    /// restored. If only the intro was done, nothing happens and the round is not restarted.
    /// Otherwise the intro plays and the design round starts.
    /// </summary>
    public System.Collections.IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        if (IsMarked(context, ItemConjuredMemoryKey))
        {
            RemoveGhost(context);
            RestoreConjuredPickup(context);
            yield break;
        }

        if (IsMarked(context, IntroDoneMemoryKey))
        {
            yield break;
        }

        if (aiClient == null)
        {
            aiClient = new DynamicAIClient<CustomItemAIResponse>(context.FunctionsCommunicator);
        }
        // Prepare runs before the intro lines, so the AI session already has its prompt and schema
        // when SendDesignToAI fires.
        aiClient.Prepare(BuildBackgroundPrompt(), CustomItemAISchema.Build());

        yield return CustomItemGhostNpc.PlayLineKeys(context, new List<string>
        {
            "lions-labyrinth.customItem.intro1",
            "lions-labyrinth.customItem.intro2",
            "lions-labyrinth.customItem.intro3",
            "lions-labyrinth.customItem.intro4",
        });

        // The flag is set only after the intro lines finish. Leaving mid-intro means the whole
        // intro replays on the next entry.
        Mark(context, IntroDoneMemoryKey);

        // The last intro line's localized text doubles as the on-screen prompt and as the round's
        // question.
        string offer = Localization.T("lions-labyrinth.customItem.intro4");
        context.UIManager?.ShowPrompt(offer);

        // Local functions capture context, so the round's callbacks act on the entry that started
        // it.
        void OnWinner(Answer answer)
        {
            HandleWinnerPicked(answer, context);
        }
        void OnDone(Answer answer)
        {
            context.Game.StartCoroutine(ConjureSequence(context));
        }

        // If StartRound fails, the intro flag is already set, so later entries return early and no
        // round is ever offered again.
        if (!context.Game.GridAnswerRound.StartRound(context.Game, offer, OnWinner, OnDone))
        {
            Debug.LogWarning("[CustomItemRoomBehavior] Could not start the item-design round; the Ghost's offer is lost");
        }
    }

    /// <summary>
    /// The answer is stored before the null check. A null winner therefore makes ConjureSequence
    /// skip the retry loop and conjure with no AI response.
    /// </summary>
    private void HandleWinnerPicked(Answer answer, GridExplorationContext context)
    {
        winningAnswer = answer;
        if (answer == null)
        {
            return;
        }

        context.Game.StartCoroutine(SendDesignToAI(answer, context));
    }

    /// <summary>
    /// Runs in parallel with ConjureSequence. attachedDrawingUri stays null unless the resolver's
    /// callback sets it, and that choice also selects the drawing sentence in the message.
    /// </summary>
    private System.Collections.IEnumerator SendDesignToAI(Answer answer, GridExplorationContext context)
    {
        string attachedDrawingUri = null;
        yield return WinningDrawingPngResolver.Resolve(answer,
            context.DrawingCommunicator,
            resolved => attachedDrawingUri = resolved,
            512,
            10f);

        // Blank fields get placeholder text and others are trimmed, so "  Flame Sword " is sent as
        // "Flame Sword".
        string itemName = string.IsNullOrWhiteSpace(answer.ItemName) ? "(unnamed)" : answer.ItemName.Trim();
        string itemDescription = string.IsNullOrWhiteSpace(answer.ItemDescription) ? "(no description)" : answer.ItemDescription.Trim();

        string message =
            "The players voted for this item design.\n" +
            "Item name: \"" + itemName + "\"\n" +
            "What it does: \"" + itemDescription + "\"" +
            (attachedDrawingUri != null
                ? "\nTheir drawing of it is attached."
                : "\n(No drawing available.)");

        // Does nothing when no client exists, and ConjureSequence then falls back to a null
        // response.
        aiClient?.SendUserMessage(message, attachedDrawingUri);
    }

    /// <summary>
    /// The AI is checked after the first grunts. If it has resolved by then, there are no retries.
    /// If it never resolves, two tryAgain rounds play and the item is conjured with a null
    /// response.
    /// </summary>
    private System.Collections.IEnumerator ConjureSequence(GridExplorationContext context)
    {
        yield return CustomItemGhostNpc.PlayLineKeys(context,
            new List<string> { "lions-labyrinth.customItem.holdOn", "lions-labyrinth.customItem.letMeTry" });

        yield return PlayGrunts(context);

        bool awaitingResponse = winningAnswer != null;
        // Each pass replays the grunts, giving the AI more time. The loop stops early as soon as
        // IsAIResolved turns true.
        for (int retry = 0; awaitingResponse && !IsAIResolved() && retry < MaxConjureRetries; retry++)
        {
            yield return CustomItemGhostNpc.PlayLineKeys(context,
                new List<string> { "lions-labyrinth.customItem.tryAgain" });
            yield return PlayGrunts(context);
        }

        // The client's Response is read only after IsResolved, so a late reply after this point is
        // ignored for this conjuring.
        CustomItemAIResponse response = IsAIResolved() ? aiClient.Response : null;

        SpawnConjuredItem(response, context);
        // The conjured flag is set even when registration or spawning failed, so later entries
        // take the restore path instead of replaying the offer.
        Mark(context, ItemConjuredMemoryKey);

        // Prefers the registered definition's name and otherwise passes the player's raw name to
        // CustomItemRegistry.DisplayName.
        string itemName = CustomItemRegistry.All.TryGetValue(ConjuredItemId, out CustomItemDefinition def)
            ? def.name
            : CustomItemRegistry.DisplayName(winningAnswer?.ItemName);

        // Started as a separate coroutine so the drawing attaches while the departure lines play.
        context.Game?.StartCoroutine(ApplyConjuredDrawing(context));

        // The coloured item name appears only when the AI answered. Otherwise the Ghost uses the
        // generic line.
        var departure = new List<ScriptedLine>
        {
            response != null
                ? ScriptedLine.FromKey("lions-labyrinth.customItem.viola", ("item", $"<color=#2EA3FF>{itemName}</color>"))
                : ScriptedLine.FromKey("lions-labyrinth.customItem.thereItIs"),
            ScriptedLine.FromKey("lions-labyrinth.customItem.youreWelcome"),
        };
        yield return CustomItemGhostNpc.PlayLines(context, departure);

        // The Ghost is removed only after its last line, so it stays visible while it speaks.
        RemoveGhost(context);
        Debug.Log($"[CustomItemRoomBehavior] Conjured \"{itemName}\" (AI responded: {response != null})");
    }

    private System.Collections.IEnumerator PlayGrunts(GridExplorationContext context)
    {
        yield return CustomItemGhostNpc.PlayLineKeys(context,
            new List<string>
            {
                "lions-labyrinth.customItem.grunt1",
                "lions-labyrinth.customItem.grunt2",
                "lions-labyrinth.customItem.grunt3",
            });
    }

    private bool IsAIResolved()
    {
        return aiClient != null && aiClient.IsResolved;
    }

    // ===================== Conjuring =====================

    private void SpawnConjuredItem(CustomItemAIResponse response, GridExplorationContext context)
    {
        CustomItemTranslator.CustomItemTranslation translation =
            CustomItemTranslator.Translate(response, ConjuredItemId);

        var definition = new CustomItemDefinition
        {
            id = ConjuredItemId,
            name = winningAnswer?.ItemName,
            description = winningAnswer?.ItemDescription?.Trim(),
            drawingUrl = winningAnswer?.DrawingUrl,
            item = translation.Item,
            portalRoomName = translation.PortalRoomName,
            portalNpcs = translation.PortalNpcs
        };

        // Bail before the pickup spawns when the registry refuses the definition,
        // so the object and its registry entry stay consistent.
        if (!CustomItemRegistry.Register(definition))
        {
            return;
        }

        // Share the registered custom items with peers.
        context.GridCommunicator?.PublishCustomItems(CustomItemRegistry.ToWirePayload());

        // Conjure as a plain loose-on-the-floor pickup object; normal object
        // interaction is the way to take it.
        GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
        if (spawner == null)
        {
            Debug.LogWarning("[CustomItemRoomBehavior] No room object spawner in context; conjured item not spawned");
            return;
        }
        (int x, int y) = GhostCell();
        spawner.SpawnAuthoredObjectAsync(BuildConjuredPickup(x, y));
        Debug.Log($"[CustomItemRoomBehavior] Dropped the conjured item as a loose pickup at ({x},{y})");
    }

    /// <summary>
    /// The conjured item as a plain pickup object on the Ghost's spot: ItemPile
    /// prefab, "pickup" action, holding one conjured item.
    /// </summary>
    public static RoomObject BuildConjuredPickup(int x, int y)
    {
        return new RoomObject
        {
            id = ConjuredPickupId,
            type = "pickup",
            prefab = "Shared/ItemPile",
            pos = new[] { x, y },
            facing = "S",
            items = new List<ItemEntry> { new ItemEntry { itemKey = ConjuredItemId, qty = 1 } },
            actions = new List<RoomObjectAction>
            {
                new RoomObjectAction { id = "pickup", focus = false }
            }
        };
    }

    /// <summary>
    /// Falls back from the Ghost's position to the grid centre and then to (0,0). A pos array
    /// shorter than two entries counts as missing.
    /// </summary>
    private (int x, int y) GhostCell()
    {
        RoomObject ghost = roomData?.GetObject("conjurer_ghost");
        if (ghost?.pos != null && ghost.pos.Length >= 2)
        {
            return (ghost.pos[0], ghost.pos[1]);
        }
        if (roomData?.grid != null)
        {
            return (roomData.grid.width / 2, roomData.grid.height / 2);
        }
        return (0, 0);
    }

    /// <summary>
    /// Re-entering a conjured room with no Ghost: drop the pickup back on the
    /// floor if it is missing and the item is registered, unless it's been taken
    /// (ItemTakenMemoryKey), in which case any leftover pile is removed. The
    /// pile gets its drawing applied again.
    /// </summary>
    private void RestoreConjuredPickup(GridExplorationContext context)
    {
        // A taken item is cleared from room data, from the local spawner and from peers, so a
        // stale pile cannot be picked up twice.
        if (IsMarked(context, ItemTakenMemoryKey))
        {
            roomData?.objects?.RemoveAll(obj => obj != null && obj.id == ConjuredPickupId);
            context.GridManager?.RoomObjects?.DestroySpawnedObject(ConjuredPickupId);
            context.GridCommunicator?.RemoveObject(ConjuredPickupId);
            return;
        }

        GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
        if (spawner == null)
        {
            return;
        }

        if (roomData?.GetObject(ConjuredPickupId) == null && CustomItemRegistry.All.ContainsKey(ConjuredItemId))
        {
            (int x, int y) = GhostCell();
            spawner.SpawnAuthoredObjectAsync(BuildConjuredPickup(x, y));
        }

        // Runs even when nothing was respawned, because OnRoomExit destroyed the sprite and the
        // existing pile needs its drawing again.
        context.Game?.StartCoroutine(ApplyConjuredDrawing(context));
    }

    /// <summary>
    /// Puts a copy of the conjured design on the pickup visual
    /// (GridDrawnItemView). The sprite is owned by this behavior and destroyed
    /// in OnRoomExit. Waits up to SpawnVisualTimeoutSeconds for the pickup to
    /// spawn. Silent when there's no drawing.
    /// </summary>
    private System.Collections.IEnumerator ApplyConjuredDrawing(GridExplorationContext context)
    {
        if (!CustomItemRegistry.All.TryGetValue(ConjuredItemId, out CustomItemDefinition def)
            || string.IsNullOrWhiteSpace(def?.drawingUrl))
        {
            yield break;
        }

        GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
        if (spawner == null)
        {
            yield break;
        }

        GameObject pickupGo = null;
        float deadline = Time.realtimeSinceStartup + SpawnVisualTimeoutSeconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (spawner.TryGetSpawnedObject(ConjuredPickupId, out pickupGo) && pickupGo != null)
            {
                break;
            }
            yield return null;
        }
        if (pickupGo == null)
        {
            Debug.LogWarning("[CustomItemRoomBehavior] Conjured pickup never spawned a visual; no drawing to apply");
            yield break;
        }

        // A sprite still held from earlier in this visit is reused instead of being copied again.
        if (conjuredSprite == null)
        {
            yield return OwnDrawingSprite(def.drawingUrl, context);
            if (conjuredSprite == null)
            {
                Debug.LogWarning("[CustomItemRoomBehavior] Conjured drawing unavailable; the pickup stays a plain pile");
                yield break;
            }
        }

        // An existing view in the pile's hierarchy is used when present. Otherwise a new one is
        // added on the pile's root object.
        GridDrawnItemView drawnItemView = pickupGo.GetComponentInChildren<GridDrawnItemView>();
        if (drawnItemView == null)
        {
            drawnItemView = pickupGo.AddComponent<GridDrawnItemView>();
        }
        drawnItemView.SetDrawing(conjuredSprite, context.CameraController?.Camera);
    }

    /// <summary>
    /// Builds an OWNED copy of the conjured design's sprite: looks up the
    /// drawing sprite (preloading it once when absent), then copies its texture
    /// through DrawingPngEncoder.CopyWithAlpha. Leaves conjuredSprite null when
    /// unavailable.
    /// </summary>
    private System.Collections.IEnumerator OwnDrawingSprite(string drawingUrl, GridExplorationContext context)
    {
        IDrawingCommunicator drawings = context.DrawingCommunicator;
        if (drawings == null)
        {
            yield break;
        }

        // The sprite is looked up a second time only after one preload attempt. A second miss
        // leaves conjuredSprite null.
        if (!drawings.TryGetDrawingSprite(drawingUrl, out Sprite source) || source == null)
        {
            // Absent: preload once and look again.
            yield return drawings.PreloadDrawings(new List<Answer>
            {
                new Answer(winningAnswer?.PlayerId ?? string.Empty, string.Empty)
                {
                    ContainsDrawing = true,
                    DrawingUrl = drawingUrl
                }
            });
            if (!drawings.TryGetDrawingSprite(drawingUrl, out source) || source == null)
            {
                yield break;
            }
        }
        if (source.texture == null)
        {
            yield break;
        }

        // The sprite is built on this copy rather than the communicator's texture, so OnRoomExit
        // can destroy it without touching the shared source.
        conjuredTexture = DrawingPngEncoder.CopyWithAlpha(source.texture);
        if (conjuredTexture == null)
        {
            yield break;
        }
        conjuredSprite = Sprite.Create(
            conjuredTexture,
            new Rect(0f, 0f, conjuredTexture.width, conjuredTexture.height),
            new Vector2(0.5f, 0.5f),
            conjuredTexture.width);
    }

    /// <summary>
    /// The Ghost is cleared from the spawner, from peers and from room data, and is marked gone in
    /// skill-check memory under its dialogue key.
    /// </summary>
    private void RemoveGhost(GridExplorationContext context)
    {
        context.GridManager?.RoomObjects?.DestroySpawnedObject("conjurer_ghost");
        context.GridCommunicator?.RemoveObject("conjurer_ghost");
        roomData?.objects?.RemoveAll(obj => obj != null && obj.id == "conjurer_ghost");
        context.Game?.SkillCheckMemory?.MarkResolved(
            GridSkillCheckMemory.DialogueNpcGoneKey("conjurer_ghost"));
    }

    // ===================== Lifecycle =====================

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    // The conjured pickup is taken through the room's normal object interaction.
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        if (result?.Outcome != InteractionOutcome.ItemPickedUp || result.ObjectId != ConjuredPickupId)
        {
            return;
        }
        // Setting the taken flag makes a later RestoreConjuredPickup remove any leftover pile
        // instead of spawning a new one.
        Mark(context, ItemTakenMemoryKey);
        roomData?.objects?.RemoveAll(obj => obj != null && obj.id == ConjuredPickupId);
        Debug.Log($"[CustomItemRoomBehavior] '{playerId}' took the conjured item off the floor");
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    /// <summary>
    /// Only the copied sprite and texture are destroyed. The spawned pile and the registry entry
    /// remain.
    /// </summary>
    public void OnRoomExit(GridExplorationContext context)
    {
        SyretecObjectUtil.DestroySafely(conjuredSprite);
        SyretecObjectUtil.DestroySafely(conjuredTexture);
        conjuredSprite = null;
        conjuredTexture = null;
        Debug.Log("[CustomItemRoomBehavior] Room exit");
    }

    // ===================== Background prompt =====================

    public static string BuildBackgroundPrompt()
    {
        string characterIds = string.Join(", ", CustomRoomCharacterIds.Names());

        return "You are the game logic for a comedic tabletop-fantasy party game (RenraVo: Lion's Labyrinth). In this room, a friendly Ghost conjures ONE magical item the players designed themselves. You will receive the winning design: an item name, what the players say it does, and their drawing of it (a crude phone doodle — squint generously). Decide what the item actually is in game terms, using the structured response schema.\n\n"
             + "Guidelines:\n"
             + "- Honor the spirit of the design with the closest supported shape. Be playful and generous.\n"
             + "- Potions/food/scrolls/one-shot effects -> consumable with Heal and/or a temporary ApplyStatus.\n"
             + "- Wearables/weapons/jewelry/tools -> equippable: pick the placement that fits the drawing (a sword is OneHand, a bow is BothHands, a helmet is Hat, a ring or charm is Accessory), with StatBuff / ApplyStatus / GrantSkillProficiency effects.\n"
             + "- Stat buffs are meaningful at +1, strong at +2, exceptional at +3. Match the design's power fantasy but keep totals modest (1-2 effects). Cursed or silly designs may use negative buffs.\n"
             + "- If the design changes how the wearer TALKS (a cursed mask, a dumb ring, a pirate hat), add an InterceptSpeech effect: while equipped, EVERYTHING the wearer says becomes your short text line. Write that line in the same language as the players' design.\n"
             + "- If the design's whole point is TRANSPORTING the party somewhere made-up ('a ring that teleports us to Hooters', a door chalk, a portal scroll) -> consumable with ONE OpenPortal effect, and fill the portal object: roomName = what the players call the place, npcs = 0-3 inhabitants found there (characterId from the character list, one short line each that sells the location). Do this even when the design looks wearable — the transport IS the item. One use: a portal opens where the party stands, and the destination always has a portal back.\n"
             + "- Pure keepsakes with no plausible mechanics — or complete gibberish — -> trinket (no effects). The item is conjured NO MATTER WHAT; your only call is which shape and effects it gets, so prefer a weaker real item over a trinket when any mechanic plausibly fits.\n"
             + "- rarity should reflect how strong/special the final item is.\n\n"
             + "Valid characterId values: " + characterIds;
    }

    /// <summary>
    /// Thin wrappers so every memory flag goes through the single partyMemory instance with the
    /// caller's context.
    /// </summary>
    private bool IsMarked(GridExplorationContext context, string key)
    {
        return partyMemory.IsMarked(context, key);
    }

    private void Mark(GridExplorationContext context, string key)
    {
        partyMemory.Mark(context, key);
    }
}
