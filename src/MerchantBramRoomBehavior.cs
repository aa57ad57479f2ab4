using UnityEngine;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Bram's shop: the merchant, his cart and two trolls behind the counter, plus a bear
/// that leaves when it is given honey. A failed pickpocket or an attack on a shop body
/// turns the whole shop hostile; once every shop body is down the cart opens to a free,
/// repeatable Search. Once the bear is gone, Bram pays a one-time bounty: his Roaring
/// Seal while the one-per-run claim is unspent, otherwise gold.
///
/// Every cross-room fact lives in party memory (<c>partyMemory</c>), so a retry
/// restores the room rather than the fight.
/// </summary>
public class MerchantBramRoomBehavior : IRoomBehavior
{
    public const string BramId = "npc_merchant_bram";
    public const string CartId = "cart_npc_merchant_bram";
    public const CharacterId BramCharacter = CharacterId.MerchantBram;

    public const string Guard0Id = "bram_guard_0";
    public const string Guard1Id = "bram_guard_1";

    /// <summary>The two behind the counter.</summary>
    public static readonly string[] GuardIds = new[] { Guard0Id, Guard1Id };
    public const CharacterId GuardCharacter = CharacterId.Troll;

    /// <summary>Every body that belongs to the shop: Bram and his guards.</summary>
    public static readonly string[] ShopBodyIds = new[] { BramId, Guard0Id, Guard1Id };

    /// <summary>The bear — the shop's skirmish.</summary>
    public const string BearId = "bram_room_bear";
    /// <summary>The bear's own dialogue.</summary>
    public const string BearDialogueId = "bram_bear_dialogue";
    /// <summary>The bear's thanks when it is given honey.</summary>
    public const string BearThanksDialogueId = "bram_bear_dialogue_thanks";
    /// <summary>The bear's refusal when it is offered anything else.</summary>
    public const string BearRefuseDialogueId = "bram_bear_dialogue_refuse";

    private const string BearNameKey = "dialogues.bramRoom.bear.name";
    private const string BearTongue = "Greenspeak";

    /// <summary>Bram's opening dialogue id.</summary>
    public const string BramDialogueId = "bram_merchant_dialogue";

    /// <summary>The greeting node's "Let's trade" choice id.</summary>
    public const string TradeChoiceId = "trade";

    /// <summary>The bounty on the bear, paid in gold once the seal is already claimed.</summary>
    public const int BearBountyGold = 20;

    /// <summary>
    /// The seal handoff's one breath: between the moment Bram's dialogue closes and
    /// the item banner.
    /// </summary>
    public const float SealHandoffBeatSeconds = 1f;

    /// <summary>Party memory: the bear is gone — sated or slain.</summary>
    public const string BearGoneKey = "bramRoom:bearGone";
    /// <summary>Party memory: the one bounty is drawn — the seal or the bear's gold.</summary>
    public const string BountyPaidKey = "bramRoom:bearBountyPaid";
    /// <summary>
    /// Party memory: the one-per-run Roaring Seal opportunity is spent — sold,
    /// given, stolen, or forfeited with Bram's death.
    /// </summary>
    public const string SealClaimedKey = "bramRoom:sealClaimed";
    /// <summary>Prefix of the per-body down markers; suffixed with the object id.</summary>
    public const string DownKeyPrefix = "bramRoom:down:";
    /// <summary>Party memory: the cart's lid is open — the shop is down.</summary>
    public const string CartOpenKey = "bramRoom:cartOpen";

    /// <summary>The shout that opens the fight when the party is caught.</summary>
    public const string GuardsProvokedLineKey = "lions-labyrinth.bramRoom.guardsProvoked";
    /// <summary>The narrator's line when the last shop body falls — the cart is everyone's now.</summary>
    public const string CartUnguardedLineKey = "lions-labyrinth.bramRoom.cartUnguarded";

    private const string BramNameKey = "lions-labyrinth.bramRoom.bram.name";

    /// <summary>The Search action the opened cart answers to.</summary>
    private const string SearchActionId = "search";

    /// <summary>Party memory for this room.</summary>
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    private GridExplorationContext ctx;
    private GridCombatCoordinator subscribedCoordinator;
    private PartyInventory subscribedPartyInventory;
    private GridPileCoordinator subscribedPileCoordinator;
    private RoomData roomData;

    // Test seams: left null outside tests.
    internal System.Action<GridExplorationContext, string> GrantBountyOverride;
    internal System.Func<RoomObjectState> BramLiveStateOverride;
    internal System.Func<RoomObjectState> CartLiveStateOverride;
    internal System.Action<GridExplorationContext> ForfeitSealOverride;
    internal System.Action<GridExplorationContext> RecordSealGrantedOverride;
    internal System.Func<float, System.Collections.IEnumerator> BeatWaiterOverride;
    internal System.Action<GridExplorationContext, string> SealBannerPresenterOverride;
    internal System.Action<string, string, string> PromoteToHostileOverride;
    internal System.Func<string, bool> ObjectInRoomOverride;

    /// <summary>
    /// Bram's live stock as last seen while he stood — what his death spoils are
    /// measured from.
    /// </summary>
    private List<ItemEntry> stockLastSeenAlive;

    /// <summary>Recursion guard: <see cref="ProvokeShop"/> promotes every shop body.</summary>
    private bool provoking;

    /// <summary>The bear's cell count.</summary>
    private static int BearFootprintWidth => CharacterGridPresence.For(CharacterId.Bear).FootprintWidth;

    /// <summary>The guard's cell count — the trolls'.</summary>
    private static int GuardFootprintWidth => CharacterGridPresence.For(CharacterId.Troll).FootprintWidth;

    internal enum RescueReward
    {
        None = 0,
        RoaringSeal = 1,
        Gold = 2
    }

    #region IRoomBehavior

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[MerchantBramRoomBehavior] RoomData has no grid; cannot build the shop");
            return;
        }
        this.roomData = roomData;

        roomData.objects ??= new List<RoomObject>();

        // One roster per room: present already means authored or built this session.
        if (roomData.GetObject(BramId) != null) return;

        // For a 20×12 grid: midX 10, centerY 7, Bram at x 7, the cart at x 6, the bear anchored at
        // x 9 and the trolls on row 8.
        int midX = roomData.grid.width / 2;
        int centerY = roomData.grid.height / 2 + 1;
        int bramX = midX - 3;
        int bearX = midX - 1;
        int guardRowY = centerY + 1;

        // The trolls take the free cells nearest Bram, a row behind him.
        List<(int x, int y)> guardAnchors = ChooseGuardAnchors(roomData, bramX, guardRowY);

        roomData.objects.Add(new RoomObject
        {
            id = BramId,
            type = "npc",
            pos = new[] { bramX, centerY },
            facing = "S",
            characterId = BramCharacter.ToString(),
            merchant = true,
            hasInventory = true,
            items = MerchantBramStock.ShopStock(),
            actions = new List<RoomObjectAction>
                      {
                          new RoomObjectAction { id = "talk", focus = false },
                          new RoomObjectAction
                          {
                              id = "pickpocket",
                              skillCheck = new SkillCheckData
                              {
                                  skill = Skill.Thievery.ToString(),
                                  difficultyClass = 13,
                                  manual = true,
                                  repeatable = true,
                                  perPlayer = true
                              }
                          },
                          new RoomObjectAction { id = "attack" }
                      }
        });
        RoomObject cart = ObjectTemplateCatalog.Instance.Instantiate("merchantCart", CartId, new[] { bramX - 1, centerY });
        // Without the cart template the shop is built cartless; the cart steps later find no cart
        // and return or warn.
        if (cart != null)
        {
            cart.guardedBy = BramId;
            cart.ownerId = BramId;
            cart.hasInventory = true;
            cart.items = MerchantBramStock.CartStock();
            roomData.objects.Add(cart);
        }
        // Fewer anchors than guard ids leaves the extra trolls unbuilt, although their ids still
        // count in ShopBodyIds and IsShopDown.
        for (int i = 0; i < GuardIds.Length && i < guardAnchors.Count; i++)
        {
            RoomObject guard = new RoomObject
            {
                id = GuardIds[i],
                type = "npc",
                characterId = GuardCharacter.ToString(),
                pos = new[] { guardAnchors[i].x, guardAnchors[i].y },
                facing = "S",
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } }
            };
            // The footprint has to be applied before adding, so the object carries its multi-cell
            // size into the grid.
            CharacterGridPresence.ApplyFootprint(guard);
            roomData.objects.Add(guard);
        }

        // The bear: talkable and attackable, with its own footprint.
        RoomObject bear = new RoomObject
        {
            id = BearId,
            type = "npc",
            characterId = CharacterId.Bear.ToString(),
            pos = new[] { bearX, centerY },
            facing = "W",
            dialogueId = BearDialogueId,
            actions = new List<RoomObjectAction>
                      {
                          new RoomObjectAction { id = "talk", focus = false },
                          new RoomObjectAction { id = "attack" }
                      }
        };
        CharacterGridPresence.ApplyFootprint(bear);
        roomData.objects.Add(bear);

        Debug.Log($"[MerchantBramRoomBehavior] Built Bram's shop on row {centerY} " +
                  $"(bear anchored at ({bearX},{centerY}), {BearFootprintWidth} cells wide; " +
                  $"{GuardIds.Length} trolls behind the counter on row {guardRowY} at " +
                  $"x {string.Join(",", guardAnchors.ConvertAll(a => a.x))}, " +
                  $"{GuardFootprintWidth} cells wide each)");
    }

    /// <summary>
    /// Where the counter block goes — <c>GuardIds.Length</c> trolls side by side on
    /// <paramref name="guardRowY"/>, each <see cref="GuardFootprintWidth"/> cells wide.
    /// The block sits centered on <paramref name="bramX"/> and each troll slides to
    /// the nearest clear slot when something already occupies its cells. Internal
    /// for tests (<c>MerchantBramRoomBehaviorTest</c>).
    /// </summary>
    internal static List<(int x, int y)> ChooseGuardAnchors(RoomData roomData, int bramX, int guardRowY)
    {
        int guardBlockWidth = Mathf.Max(1, GuardFootprintWidth);
        // Integer division: with two trolls three cells wide the block is 6 wide and starts 3 left
        // of Bram, so for bramX = 10 the ideal anchors are x 7 and x 10.
        int guardStartX = bramX - GuardIds.Length * guardBlockWidth / 2;
        HashSet<(int, int)> taken = TakenCells(roomData);
        int width = roomData?.grid?.width ?? 0;

        List<(int x, int y)> anchors = new List<(int, int)>();
        for (int i = 0; i < GuardIds.Length; i++)
        {
            int idealX = guardStartX + i * guardBlockWidth;
            int searchX = idealX;
            bool found = false;
            // Widens outward one cell per pass, trying the left side before the right, so a tie
            // between equally near slots goes left; the search ends once the distance passes the
            // grid width.
            for (int distance = 0; distance <= width && !found; distance++)
            {
                foreach (int candidate in distance == 0
                    ? new[] { idealX }
                    : new[] { idealX - distance, idealX + distance })
                {
                    if (IsBlockUsable(roomData, taken, candidate, guardRowY, guardBlockWidth))
                    {
                        searchX = candidate;
                        found = true;
                        break;
                    }
                }
            }
            // With no clear slot, searchX is still idealX, so the troll is placed on occupied or
            // edge cells rather than dropped.
            if (!found)
            {
                Debug.LogWarning($"[MerchantBramRoomBehavior] No clear {guardBlockWidth}-cell slot on row " +
                                 $"{guardRowY} for {GuardIds[i]}; using x {idealX} anyway");
            }
            // The chosen cells are reserved before the next troll searches, so the two trolls
            // never pick overlapping slots.
            for (int w = 0; w < guardBlockWidth; w++)
            {
                taken.Add((searchX + w, guardRowY));
            }
            anchors.Add((searchX, guardRowY));
        }
        return anchors;
    }

    /// <summary>
    /// Every cell some current spawn point or room object occupies, multi-cell
    /// objects expanded the same way the live grid expands them.
    /// </summary>
    private static HashSet<(int, int)> TakenCells(RoomData roomData)
    {
        HashSet<(int, int)> taken = new HashSet<(int, int)>();
        if (roomData == null) return taken;

        if (roomData.spawnPoints != null)
        {
            foreach (SpawnPoint point in roomData.spawnPoints)
            {
                if (point == null) continue;
                taken.Add((point.x, point.y));
            }
        }

        if (roomData.objects != null)
        {
            foreach (RoomObject roomObject in roomData.objects)
            {
                if (roomObject?.pos == null || roomObject.pos.Length < 2) continue;
                // Multi-cell objects reserve every cell they cover, not just their anchor, so a
                // troll is never placed half inside the bear or the cart.
                taken.UnionWith(GridLogic.ExpandMultiCellPositions(roomObject.pos, roomObject.size));
            }
        }

        return taken;
    }

    private static bool IsBlockUsable(RoomData roomData, HashSet<(int, int)> taken, int startX, int y, int blockWidth)
    {
        GridDimensions grid = roomData?.grid;
        if (grid == null) return false;
        // Row 0, the last row and the outer columns are never used, which keeps a body off the
        // room's border ring.
        if (y < 1 || y > grid.height - 2) return false;
        for (int dx = startX; dx < startX + blockWidth; dx++)
        {
            if (dx < 1 || dx > grid.width - 2) return false;
            if (taken.Contains((dx, y))) return false;
        }
        return true;
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;

        // Gives to the bear are decided and answered here while we are in the room.
        subscribedPileCoordinator = context.PileCoordinator;
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.GiveAcceptor = HandleGiveOffer;
            subscribedPileCoordinator.OnItemGivenToObject += HandleItemGiven;
        }

        subscribedCoordinator = context.CombatCoordinator;
        if (subscribedCoordinator != null)
        {
            subscribedCoordinator.OnEnemyDefeated += HandleEnemyDefeated;
            subscribedCoordinator.OnCombatStarted += HandleCombatStarted;
        }

        PartyInventory inv = context.Game?.PartyInventory;
        subscribedPartyInventory = inv;
        if (subscribedPartyInventory != null)
        {
            subscribedPartyInventory.OnChanged += HandlePartyInventoryChanged;
        }

        // Runs before the cart reconcile, so a seal bought or stolen while away is marked claimed
        // and Bram's live stock is snapshot before any spoils are measured.
        ReconcileSealState(context);

        ReconcileCartState(context);

        // While the bear is here, Bram warns the party off as they walk in.
        if (IsBearInRoom(context) && context.PlayerController != null)
        {
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.bramRoom.bram.stayAway" },
                context, BramNameKey,
                context.ObjectWorldPosition(BramId), 0f,
                BramId, null, false, GridCameraController.FocusProfile.Dialogue,
                true);
        }
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        // Failed interactions are ignored; a caught pickpocket comes through OnSkillCheckResolved
        // instead.
        if (!result.Success) return;

        // An attack on any shop body provokes the whole shop.
        if (result.Outcome == InteractionOutcome.StartCombat && IsShopBody(result.ObjectId))
        {
            ProvokeShop(playerId, context);
            return;
        }

        if (result.Outcome != InteractionOutcome.StartDialogue) return;

        // Bram is the one who opens the deal; other talks stay with the generic flows.
        if (result.ObjectId != BramId) return;

        StartBramDialogue(playerId, context);
    }

    /// <summary>
    /// The pickpocket's resolution: a clean lift is left alone; getting caught on Bram
    /// or his cart turns the shop hostile, with the alert shout first
    /// (<see cref="GuardsProvokedLineKey"/>).
    /// </summary>
    public void OnSkillCheckResolved(string playerId, string objectId, string actionId,
                                     SkillCheckResult result, GridExplorationContext context)
    {
        if (actionId != "pickpocket") return;
        if (objectId != BramId && objectId != CartId) return;

        // A successful lift leaves the shop calm; the seal taken that way is caught by the
        // inventory-change reconcile.
        if (result.Success) return;

        Debug.Log($"[MerchantBramRoomBehavior] {playerId} was caught lifting from {objectId} — the shop defends itself");
        ProvokeShop(playerId, context, announce: true);
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            // Both the acceptor and the event come off the same coordinator they were put on, so a
            // later room's coordinator is never touched.
            subscribedPileCoordinator.GiveAcceptor = null;
            subscribedPileCoordinator.OnItemGivenToObject -= HandleItemGiven;
            subscribedPileCoordinator = null;
        }
        if (subscribedCoordinator != null)
        {
            subscribedCoordinator.OnEnemyDefeated -= HandleEnemyDefeated;
            subscribedCoordinator.OnCombatStarted -= HandleCombatStarted;
            subscribedCoordinator = null;
        }
        if (subscribedPartyInventory != null)
        {
            subscribedPartyInventory.OnChanged -= HandlePartyInventoryChanged;
            subscribedPartyInventory = null;
        }
        // With ctx null, the give and defeat handlers turn into no-ops for any late calls.
        ctx = null;
        Debug.Log("[MerchantBramRoomBehavior] Room exit");
    }

    #endregion

    #region Bram (trade + the one bounty)

    /// <summary>
    /// The shop-talk dispatch: the party's rescue reward is drawn first (the seal, or
    /// the bear's gold once), then the dialogue goes up carrying the matching
    /// greeting. Internal for tests (<c>MerchantBramRoomBehaviorTest</c>).
    /// </summary>
    internal void StartBramDialogue(string playerId, GridExplorationContext context)
    {
        if (context.DialogueManager == null) return;

        // The pending reward is read before anything is claimed.
        RescueReward pending = PendingRescueReward(context);

        if (!context.DialogueManager.CanStartDialogueWith(playerId, BramId,
                false, null, pending == RescueReward.RoaringSeal))
        {
            Debug.Log($"[MerchantBramRoomBehavior] Dropped {playerId}'s talk — Bram (or the player) is busy");
            return;
        }

        // Claim before building the dialogue: the greeting line depends on which reward was
        // actually drawn.
        RescueReward reward = TryClaimRescueReward(playerId, context);
        context.DialogueManager.RegisterRuntimeDialogue(BuildBramDialogue(reward, context));
        context.Game.StartCoroutine(context.DialogueManager.StartDialogue(
            BramDialogueId, playerId, BramId));
        // The banner coroutine starts after the dialogue, and it waits for that dialogue to close
        // first.
        if (reward == RescueReward.RoaringSeal)
        {
            context.Game.StartCoroutine(SealHandoffSequence(playerId, context));
        }
    }

    /// <summary>
    /// The party's pending rescue reward, read from party memory without claiming it:
    /// nothing until the bear is gone or once the bounty is paid; the seal while its
    /// one-per-run claim is unspent, otherwise gold. Internal for tests.
    /// </summary>
    internal RescueReward PendingRescueReward(GridExplorationContext context)
    {
        // Order matters: bear gone, then bounty paid, then seal claimed. The bounty is drawn at
        // most once, and it is gold only when the seal is already spent.
        if (!partyMemory.IsMarked(context, BearGoneKey)) return RescueReward.None;
        if (partyMemory.IsMarked(context, BountyPaidKey)) return RescueReward.None;
        return partyMemory.IsMarked(context, SealClaimedKey)
            ? RescueReward.Gold
            : RescueReward.RoaringSeal;
    }

    /// <summary>
    /// Draws the party's pending rescue reward, if any (<see cref="PendingRescueReward"/>),
    /// marking the bounty paid and granting it. Internal for tests.
    /// </summary>
    internal RescueReward TryClaimRescueReward(string playerId, GridExplorationContext context)
    {
        RescueReward reward = PendingRescueReward(context);
        if (reward == RescueReward.None) return reward;

        // Marked paid before granting, so a re-entrant talk during the grant cannot draw a second
        // reward.
        partyMemory.Mark(context, BountyPaidKey);
        if (reward == RescueReward.RoaringSeal)
        {
            GrantSealReward(playerId, context);
        }
        else
        {
            GrantBearBounty(playerId, context);
        }
        return reward;
    }

    /// <summary>
    /// The seal as the bounty: the claim is marked and recorded in the ledger, the
    /// seal leaves Bram's stock, and it goes into the party inventory.
    /// </summary>
    internal void GrantSealReward(string playerId, GridExplorationContext context)
    {
        // Marking the claim first means the inventory change the Add below raises finds the claim
        // already marked and only strips the seal.
        partyMemory.Mark(context, SealClaimedKey);
        RecordSealGrantedInLedger(context);
        StripSealFromBram(context);
        // The seal goes to the party inventory, not to the player who talked.
        context.Game?.PartyInventory?.Add("RoaringSeal", 1, true);
        Debug.Log($"[MerchantBramRoomBehavior] Bram gave the party his Roaring Seal — {playerId} took his thanks");
    }

    /// <summary>
    /// Bram's opening dialogue. On the seal reward it is a single thanks line;
    /// otherwise a greeting with trade and leave choices, whose line depends on
    /// whether gold was paid and whether the bear is still in the room.
    /// </summary>
    internal DialogueData BuildBramDialogue(RescueReward reward, GridExplorationContext context)
    {
        if (reward == RescueReward.RoaringSeal)
        {
            return new DialogueData
            {
                dialogueId = BramDialogueId,
                npcId = BramDialogueId,
                npcNameKey = BramNameKey,
                focused = true,
                isPrivate = false,
                initialNodeId = "thanksSeal",
                nodes = new List<DialogueNode>
                {
                    new DialogueNode
                    {
                        id = "thanksSeal",
                        lineKey = "lions-labyrinth.bramRoom.bram.thanksSeal"
                    }
                }
            };
        }

        // Gold takes precedence over the bear greeting; the bear-present greeting is only used
        // when no reward was drawn.
        string firstLineKey =
            reward == RescueReward.Gold ? "lions-labyrinth.bramRoom.bram.thanks"
            : IsBearInRoom(context) ? "lions-labyrinth.bramRoom.bram.greetingBear"
            : "lions-labyrinth.bramRoom.bram.greeting";

        return new DialogueData
        {
            dialogueId = BramDialogueId,
            npcId = BramDialogueId,
            npcNameKey = BramNameKey,
            isPrivate = true,
            initialNodeId = "greeting",
            nodes = new List<DialogueNode>
            {
                new DialogueNode
                {
                    id = "greeting",
                    lineKey = firstLineKey,
                    choices = new List<DialogueChoice>
                    {
                        new DialogueChoice
                        {
                            id = TradeChoiceId,
                            textKey = "lions-labyrinth.bramRoom.bram.choice.trade",
                            opensShop = true
                        },
                        new DialogueChoice
                        {
                            id = "leave",
                            textKey = "lions-labyrinth.bramRoom.bram.choice.leave"
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The seal handoff: waits for Bram's dialogue to close, one beat
    /// (<see cref="SealHandoffBeatSeconds"/>), then the item banner over the player.
    /// </summary>
    internal IEnumerator SealHandoffSequence(string playerId, GridExplorationContext context)
    {
        // A null DialogueManager ends the wait at once instead of hanging the coroutine.
        yield return new WaitUntil(() => context.DialogueManager == null
                                         || !context.DialogueManager.IsNpcObjectInDialogue(BramId, null));

        yield return BeatWaiterOverride != null
            ? BeatWaiterOverride(SealHandoffBeatSeconds)
            : DefaultBeat(SealHandoffBeatSeconds);

        if (SealBannerPresenterOverride != null)
        {
            SealBannerPresenterOverride(context, playerId);
        }
        else
        {
            PresentSealBanner(context, playerId);
        }
    }

    private static IEnumerator DefaultBeat(float seconds)
    {
        yield return new WaitForSeconds(seconds);
    }

    private static void PresentSealBanner(GridExplorationContext context, string playerId)
    {
        GridCharacterVisual visual = null;
        if (!string.IsNullOrEmpty(playerId))
        {
            context?.GridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out visual);
        }
        if (visual != null)
        {
            GridItemGetBannerService.Present(visual, "RoaringSeal", 1);
        }
    }

    /// <summary>The bear's gold bounty, paid to the player who talked to Bram.</summary>
    internal void GrantBearBounty(string playerId, GridExplorationContext context)
    {
        if (GrantBountyOverride != null)
        {
            GrantBountyOverride(context, playerId);
            return;
        }

        EventEffectResolver resolver = context?.SessionControllers?.EventEffectResolver;
        if (resolver == null)
        {
            Debug.LogWarning("[MerchantBramRoomBehavior] No EventEffectResolver in context; bear bounty skipped");
            return;
        }

        resolver.ApplyEffects(new List<EventEffect>
        {
            new EventEffect
            {
                effect = EventEffectKind.GiveGold,
                amount = BearBountyGold,
                target = EventEffectTarget.Stepper
            }
        }, BramId, playerId);
        Debug.Log($"[MerchantBramRoomBehavior] Bram paid the {BearBountyGold}g bear bounty to {playerId}");
    }

    #endregion

    #region the bear

    /// <summary>
    /// Decides a give to the bear: only a Jar of Honey is accepted; anything else
    /// gets the bear's refusal line.
    /// </summary>
    internal bool HandleGiveOffer(string playerId, string objectId, string itemId, int qty)
    {
        GridExplorationContext context = ctx;
        // Returning false declines the give; for other objects this acceptor answers false as
        // well.
        if (context == null || objectId != BearId) return false;
        // Once the bear is gone or despawned, even honey is refused, and without the refusal line.
        if (!IsBearInRoom(context)) return false;

        if (itemId == "JarOfHoney") return true;

        context.DialogueManager?.ShowNpcReactionLine(BearRefuseDialogueId, BearId, BearNameKey,
            "dialogues.bramRoom.bear.refuse", playerId, BearTongue, true);
        return false;
    }

    /// <summary>The bear took its honey: it thanks the party and leaves the room.</summary>
    internal void HandleItemGiven(string playerId, string objectId, string itemId, int qty)
    {
        GridExplorationContext context = ctx;
        if (context == null || objectId != BearId) return;
        // The gone marker makes a repeated honey give a no-op, so the leave sequence never runs
        // twice.
        if (partyMemory.IsMarked(context, BearGoneKey)) return;

        partyMemory.Mark(context, BearGoneKey);
        context.DialogueManager?.ShowNpcReactionLine(BearThanksDialogueId, BearId, BearNameKey,
            "dialogues.bramRoom.bear.thanks", playerId, BearTongue, true);
        context.Game.StartCoroutine(BearLeaveSequence(context));
        Debug.Log($"[MerchantBramRoomBehavior] {playerId} gave the bear a Jar of Honey — it is leaving");
    }

    /// <summary>
    /// Once its thanks close, the bear walks to the nearest exit, is removed from the
    /// room, and Bram speaks his bear-gone line.
    /// </summary>
    private IEnumerator BearLeaveSequence(GridExplorationContext context)
    {
        yield return new WaitUntil(() => context.DialogueManager == null
                                         || !context.DialogueManager.IsNpcObjectInDialogue(BearId, null));

        GridCharacterVisual visual = null;
        context.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(BearId, out visual);
        RoomObject bear = context.GridManager?.CurrentRoom?.GetObject(BearId);
        RoomObject exit = NearestExit(context.GridManager?.CurrentRoom, bear?.pos);

        if (visual != null && exit?.pos != null && exit.pos.Length >= 2)
        {
            Vector3 target = context.GridToWorld(exit.pos[0], exit.pos[1]);
            float distance = Vector3.Distance(visual.transform.position, target);
            // Walk time scales with distance: 0.45 s per world unit, clamped to between 0.6 and 4
            // seconds; for example 5 units gives 2.25 s.
            visual.MoveTo(target, Mathf.Clamp(distance * 0.45f, 0.6f, 4f), 1, true, null);
            // The settle wait is capped, so a stuck walk still ends in removal.
            yield return visual.WaitUntilMoveSettles(5f);
        }

        // Removed both locally and on the shared room state, so every client loses the bear.
        context.GridManager?.RoomObjects?.DestroySpawnedObject(BearId);
        context.GridCommunicator?.RemoveObject(BearId, CancellationToken.None);
        Debug.Log("[MerchantBramRoomBehavior] The sated bear has left the room");

        yield return PlayBearGoneLine(context);
    }

    /// <summary>The visible exit closest (by grid steps) to <paramref name="fromPos"/>.</summary>
    private static RoomObject NearestExit(RoomData room, int[] fromPos)
    {
        if (room?.objects == null) return null;

        RoomObject nearest = null;
        int bestDistance = int.MaxValue;
        foreach (RoomObject candidate in room.objects)
        {
            if (candidate == null || candidate.type != "exit" || candidate.hidden) continue;
            if (candidate.pos == null || candidate.pos.Length < 2) continue;

            // With no bear position every exit scores 0, and the first visible exit in list order
            // wins.
            int distance = fromPos != null && fromPos.Length >= 2
                ? Mathf.Abs(candidate.pos[0] - fromPos[0]) + Mathf.Abs(candidate.pos[1] - fromPos[1])
                : 0;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                nearest = candidate;
            }
        }
        return nearest;
    }

    #endregion

    #region Hostile shop

    /// <summary>
    /// Promotes every shop body against the provoker, with the alert line first when
    /// <paramref name="announce"/> is set. The recursion guard keeps a combat start
    /// raised by one promotion from provoking the shop again mid-loop.
    /// </summary>
    internal void ProvokeShop(string playerId, GridExplorationContext context, bool announce = false)
    {
        // Re-entry is dropped: each promotion can raise OnCombatStarted, which would otherwise
        // call back in here.
        if (context == null || provoking) return;
        provoking = true;
        try
        {
            // Empty noise key = silent promotion.
            string shout = announce ? GuardsProvokedLineKey : string.Empty;
            foreach (string bodyId in ShopBodyIds)
            {
                if (PromoteToHostileOverride != null)
                {
                    PromoteToHostileOverride(playerId, bodyId, shout);
                }
                else
                {
                    // Every shop body is promoted, including ones already down; the coordinator is
                    // relied on to ignore those.
                    context.CombatCoordinator?.HandleStartCombatOutcome(playerId, bodyId, shout);
                }
            }
        }
        finally
        {
            provoking = false;
        }
    }

    /// <summary>
    /// A fight started: when a shop body is pulled into it, the whole shop joins.
    /// </summary>
    internal void HandleCombatStarted()
    {
        GridExplorationContext ctx = this.ctx;
        // Inside ProvokeShop this is exactly the callback the guard suppresses.
        if (ctx == null || provoking) return;
        if (!AnyShopBodyPulledIntoTheFight(ctx)) return;

        Debug.Log("[MerchantBramRoomBehavior] A fight started with the shop — the trolls join it");
        ProvokeShop(null, ctx);
    }

    /// <summary>
    /// Whether a shop body not marked down has left the live object layer.
    /// </summary>
    private bool AnyShopBodyPulledIntoTheFight(GridExplorationContext context)
    {
        foreach (string bodyId in ShopBodyIds)
        {
            // Bodies marked down have also left the layer, so without this skip every later fight
            // would re-provoke the shop.
            if (partyMemory.IsMarked(context, DownKey(bodyId))) continue;
            if (IsInObjectLayer(context, bodyId)) continue;
            return true;
        }
        return false;
    }

    /// <summary>Whether the body is in the live object layer (true without a live grid).</summary>
    private bool IsInObjectLayer(GridExplorationContext context, string objectId)
    {
        if (ObjectInRoomOverride != null) return ObjectInRoomOverride(objectId);
        GridLogic logic = context?.GridManager?.Logic;
        // Without a live grid every body counts as present, so no fight is inferred.
        return logic == null || logic.TryGetObject(objectId, out _);
    }

    #endregion

    #region spoils + cart guard

    /// <summary>
    /// A body is down. The bear marks itself gone and Bram's bear-gone line follows
    /// the fight; a shop body is marked down, Bram's death spills his estate into the
    /// cart, and the cart's guard and lid are reconciled to the bodies still
    /// standing. Internal for tests.
    /// </summary>
    internal void HandleEnemyDefeated(string enemyId, string sourceObjectId, int xpValue)
    {
        GridExplorationContext ctx = this.ctx;
        if (ctx == null) return;

        if (sourceObjectId == BearId)
        {
            // The bear can be gone by honey or by an earlier defeat event; either way the slain
            // beat plays only once.
            if (partyMemory.IsMarked(ctx, BearGoneKey)) return;
            partyMemory.Mark(ctx, BearGoneKey);
            ctx.Game.StartCoroutine(BearSlainSequence(ctx));
            return;
        }

        if (!IsShopBody(sourceObjectId)) return;
        // Duplicate defeat events are dropped, so the estate spills into the cart at most once.
        if (partyMemory.IsMarked(ctx, DownKey(sourceObjectId))) return;

        partyMemory.Mark(ctx, DownKey(sourceObjectId));
        Debug.Log($"[MerchantBramRoomBehavior] {sourceObjectId} is down");

        if (sourceObjectId == BramId)
        {
            // Spilling comes before the reconcile, so the loot is in the cart before it can open.
            SpillBramsEstate(ctx);
        }

        ReconcileCartState(ctx);
    }

    /// <summary>
    /// The bear's death beat: waits for the fight to close and a short pause, then
    /// Bram's bear-gone line.
    /// </summary>
    private IEnumerator BearSlainSequence(GridExplorationContext context)
    {
        yield return new WaitUntil(() => context.CombatCoordinator == null || !context.CombatCoordinator.InCombat);

        // A short pause after the fight so Bram's line does not overlap the combat close.
        yield return new WaitForSeconds(2f);

        yield return PlayBearGoneLine(context);
    }

    /// <summary>Bram's line once the bear is gone, sated or slain.</summary>
    private IEnumerator PlayBearGoneLine(GridExplorationContext context)
    {
        if (context.PlayerController == null) yield break;

        yield return ScriptedDialogueSequence.Play(
            new List<string> { "lions-labyrinth.bramRoom.bram.bearGone" },
            context, BramNameKey,
            context.ObjectWorldPosition(BramId), 0f,
            BramId, null, false, GridCameraController.FocusProfile.Dialogue,
            true);
    }

    internal static bool IsShopBody(string objectId)
    {
        return System.Array.IndexOf(ShopBodyIds, objectId) >= 0;
    }

    internal static string DownKey(string objectId) => DownKeyPrefix + objectId;

    /// <summary>
    /// Bram's death spoils into the cart — additive onto whatever it already holds.
    /// If he dies still holding the seal while its claim is unspent, the opportunity
    /// is recorded as forfeited.
    /// </summary>
    internal void SpillBramsEstate(GridExplorationContext context)
    {
        // The stock as last seen alive first, then the room data.
        List<ItemEntry> seed = stockLastSeenAlive ?? roomData?.GetObject(BramId)?.items;
        // Dying with the seal forfeits it only while the claim is unspent; an already claimed seal
        // was stripped from his stock.
        if (!partyMemory.IsMarked(context, SealClaimedKey) && seed != null
            && seed.Exists(entry => entry?.itemKey == "RoaringSeal"))
        {
            Debug.Log("[MerchantBramRoomBehavior] Bram died holding his seal — the opportunity is forfeited");
            if (ForfeitSealOverride != null) ForfeitSealOverride(context);
            else RoaringSealLedger.RecordForfeited(context);
        }

        List<ItemEntry> spoils = MerchantBramStock.DeathSpoils(seed);

        RoomObjectState cart = CartLiveState(context);
        if (cart == null)
        {
            Debug.LogWarning("[MerchantBramRoomBehavior] No live cart to hold Bram's estate; the spoils are lost");
            return;
        }

        // Quantities add to whatever is already there: a cart holding 2 Bread that gains 3 Bread
        // from spoils ends with 5.
        cart.Items ??= new Dictionary<string, int>();
        foreach (ItemEntry entry in spoils)
        {
            cart.Items[entry.itemKey] = cart.Items.TryGetValue(entry.itemKey, out int current) ? current + entry.qty : entry.qty;
        }
        // Pushed to the shared state so all clients see the spoils.
        context?.GridCommunicator?.UpdateObject(CartId, RoomObjectState.ToFirebaseDict(cart), CancellationToken.None);
        Debug.Log($"[MerchantBramRoomBehavior] Bram's estate ({spoils.Count} entries) spilled into the cart");
    }

    /// <summary>
    /// Reconciles the cart to the body set: with every shop body marked down it
    /// opens (announced once); otherwise its guard points at a body still standing.
    /// </summary>
    internal void ReconcileCartState(GridExplorationContext context)
    {
        // Once marked open the cart stays open, even if a down marker were somehow missing, and
        // OpenCart is reapplied on each reconcile.
        bool alreadyOpen = partyMemory.IsMarked(context, CartOpenKey);
        bool shopDown = IsShopDown(context);
        if (!alreadyOpen && !shopDown)
        {
            RepointCartGuard(context);
            return;
        }

        if (!alreadyOpen)
        {
            partyMemory.Mark(context, CartOpenKey);
            // The line plays only on the transition, never again after a retry.
            context?.DialogueManager?.ShowSystemLine(Localization.T(CartUnguardedLineKey));
            Debug.Log("[MerchantBramRoomBehavior] The whole shop is down — the cart is open to anyone");
        }

        OpenCart(context);
    }

    /// <summary>Whether every shop body is marked down.</summary>
    internal bool IsShopDown(GridExplorationContext context)
    {
        foreach (string bodyId in ShopBodyIds)
        {
            if (!partyMemory.IsMarked(context, DownKey(bodyId))) return false;
        }
        return true;
    }

    /// <summary>
    /// Points the cart's guard at the first shop body not marked down.
    /// </summary>
    private void RepointCartGuard(GridExplorationContext context)
    {
        RoomObject cart = roomData?.GetObject(CartId);
        if (cart == null) return;

        // Order follows ShopBodyIds: Bram first, then the guards.
        foreach (string bodyId in ShopBodyIds)
        {
            if (partyMemory.IsMarked(context, DownKey(bodyId))) continue;
            if (cart.guardedBy != bodyId)
            {
                // Only the authored room data changes here; the live cart's guard is left
                // untouched.
                cart.guardedBy = bodyId;
                Debug.Log($"[MerchantBramRoomBehavior] The cart is now watched by {bodyId}");
            }
            return;
        }
    }

    /// <summary>
    /// The cart's lid opens: it becomes a container with a free, repeatable Search,
    /// loses its guard and its merchant inventory, both in room data and live.
    /// </summary>
    private void OpenCart(GridExplorationContext context)
    {
        RoomObject room = roomData?.GetObject(CartId);
        if (room != null)
        {
            room.container = true;
            room.guardedBy = null;
            room.hasInventory = false;
            // Merchant items are dropped from the room data only; the live Items, holding Bram's
            // spoils, stay for the Search.
            room.items = null;
            room.actions = new List<RoomObjectAction>
            {
                new RoomObjectAction { id = SearchActionId, focus = false, repeatable = true }
            };
        }

        RoomObjectState live = CartLiveState(context);
        if (live == null) return;

        live.Container = true;
        live.Actions = new List<GridAction> { new GridAction(SearchActionId, false, null, true) };
        context?.GridCommunicator?.UpdateObject(CartId, RoomObjectState.ToFirebaseDict(live), CancellationToken.None);
    }

    private RoomObjectState CartLiveState(GridExplorationContext context)
    {
        if (CartLiveStateOverride != null) return CartLiveStateOverride();
        GridLogic logic = context?.GridManager?.Logic;
        return logic != null && logic.TryGetObject(CartId, out RoomObjectState state) ? state : null;
    }

    #endregion

    #region seal claim ledger

    /// <summary>
    /// Any change to the party inventory re-reads the seal's state.
    /// </summary>
    private void HandlePartyInventoryChanged()
    {
        // Runs on any inventory change while in the room, so a purchase or theft of the seal is
        // noticed at once.
        if (ctx != null) ReconcileSealState(ctx);
    }

    /// <summary>
    /// The seal's claim: once claimed, no seal stays in Bram's stock; while
    /// unclaimed, a seal missing from his live stock was bought or stolen, so the
    /// claim is marked and recorded. Internal for tests.
    /// </summary>
    internal void ReconcileSealState(GridExplorationContext context)
    {
        // The snapshot is taken on every reconcile so the spoils reflect the latest living stock.
        CaptureBramStock(context);

        if (partyMemory.IsMarked(context, SealClaimedKey))
        {
            StripSealFromBram(context);
            return;
        }

        RoomObjectState bram = BramLiveState(context);
        // With no live Bram (dead or not spawned) a missing seal proves nothing, so the claim is
        // left as it is.
        if (bram == null) return;

        if (bram.Items == null || !bram.Items.ContainsKey("RoaringSeal"))
        {
            Debug.Log("[MerchantBramRoomBehavior] Bram's seal left his stock (bought or stolen) — marking the one-per-run claim");
            partyMemory.Mark(context, SealClaimedKey);
            RecordSealGrantedInLedger(context);
            StripSealFromBram(context);
        }
    }

    /// <summary>Records the granted seal in the claim ledger.</summary>
    private void RecordSealGrantedInLedger(GridExplorationContext context)
    {
        if (RecordSealGrantedOverride != null) RecordSealGrantedOverride(context);
        else RoaringSealLedger.RecordGranted(context);
    }

    /// <summary>
    /// Last-alive stock snapshot (<see cref="stockLastSeenAlive"/>): copies Bram's
    /// live items with a positive count, sorted by item key.
    /// </summary>
    private void CaptureBramStock(GridExplorationContext context)
    {
        RoomObjectState bram = BramLiveState(context);
        if (bram?.Items == null) return;

        List<ItemEntry> snapshot = new List<ItemEntry>();
        foreach (KeyValuePair<string, int> entry in bram.Items)
        {
            // Entries with zero or negative counts are dropped; the sort makes the spoils order
            // deterministic.
            if (entry.Value > 0)
            {
                snapshot.Add(new ItemEntry { itemKey = entry.Key, qty = entry.Value });
            }
        }
        snapshot.Sort((a, b) => string.CompareOrdinal(a.itemKey, b.itemKey));
        stockLastSeenAlive = snapshot;
    }

    private RoomObjectState BramLiveState(GridExplorationContext context)
    {
        if (BramLiveStateOverride != null) return BramLiveStateOverride();
        GridLogic logic = context?.GridManager?.Logic;
        return logic != null && logic.TryGetObject(BramId, out RoomObjectState state) ? state : null;
    }

    /// <summary>
    /// Removes the seal from Bram's authored stock and from his live stock.
    /// </summary>
    private void StripSealFromBram(GridExplorationContext context)
    {
        // The > 0 test on a null chain is false, so a missing Bram or item list just skips the
        // log.
        if (roomData?.GetObject(BramId)?.items?.RemoveAll(entry => entry?.itemKey == "RoaringSeal") > 0)
        {
            Debug.Log("[MerchantBramRoomBehavior] Stripped the claimed seal from Bram's authored stock");
        }

        RoomObjectState bram = BramLiveState(context);
        if (bram?.Items != null && bram.Items.Remove("RoaringSeal"))
        {
            // The live state is only pushed when a seal was actually removed, so reconciles do not
            // spam updates.
            context.GridCommunicator?.UpdateObject(BramId, RoomObjectState.ToFirebaseDict(bram), CancellationToken.None);
        }
    }

    #endregion

    internal bool IsBearInRoom(GridExplorationContext context)
    {
        // The gone marker overrides both layers, so a despawn that has not landed yet still reads
        // as gone.
        if (partyMemory.IsMarked(context, BearGoneKey)) return false;
        GridLogic logic = context?.GridManager?.Logic;
        if (logic != null)
        {
            return logic.TryGetObject(BearId, out _);
        }
        // Room data answers before the live object layer exists.
        RoomData room = context?.GridManager?.CurrentRoom;
        // With no room data either, the bear is assumed present.
        return room == null || room.GetObject(BearId) != null;
    }
}
