/*
 * Sets up the final room in two stages: ConfigureRoom edits the room data before play, and
 * OnRoomEnter registers Eloil's runtime dialogue, an entry-node selector and a dialogue-choice
 * handler. Three paths lead into RunFinale. A resolved ObjectOpened result on the seal door starts
 * it, and so does the present-seals choice, which drives the door's own action. A give-up vote or
 * a hopeless check in TryInterceptInteraction starts it as a loss. All paths share the
 * finaleRunning flag, so only the first finale proceeds. The ctx field carries the context to the
 * dialogue event handler, which receives only the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;
using Syretec.Labyrinth;

// The roaring-key gate + finale of Lion's Labyrinth.
// The party brings the roaring seals and presents them at the sealed gate or
// through Eloil's dialogue; the handover choice only appears once every seal is
// in hand. Voting to give up (or running out of ways to win the seals) ends the
// run as a loss. Opening the gate arms the boss section and teleports the party
// there; if the boss section cannot be registered the run ends as a win.
// Injected by ConfigureRoom when the room data has no seal door yet.
public class FinalRoomBehavior : IRoomBehavior, IInteractionInterceptingRoomBehavior
{
    public const string SealDoorId = "final_seal_door";
    public const string ExitStairsPropId = "final_exit_stairs";
    /// <summary>
    /// InjectSealGate appends each bar's index 0 to 4 to this prefix to form the bar ids.
    /// </summary>
    public const string GateBarIdPrefix = "final_gate_bar_";
    public const string GateArchId = "final_gate_arch";
    /// <summary>
    /// Used both when building the arch and when EnsureGateArchFootprint decides whether a stored
    /// arch must be widened.
    /// </summary>
    public const int GateArchWidth = 3;
    public const string PresentSealsActionId = "present_seals";
    public const string EloilDialogueId = "final_eloil_dialogue";
    /// <summary>
    /// Entry node used while the party lacks seals or a finale runs; SealsReadyNodeId adds the
    /// present-seals choice.
    /// </summary>
    public const string RootNodeId = "root";
    public const string SealsReadyNodeId = "root_seals";
    public const string GiveUpChoiceId = "giveUp";
    public const string KeepGoingChoiceId = "keepGoing";
    public const string PresentSealsChoiceId = "presentSeals";
    public const string VoteGiveUpAnswerId = "final_vote_give_up";
    public const string VoteKeepGoingAnswerId = "final_vote_keep_going";
    public const string WinLineKey = "lions-labyrinth.finalRoom.eloil.win";
    public const string LoseLineKey = "lions-labyrinth.finalRoom.eloil.lose";
    public const string ReminderLineKey = "lions-labyrinth.finalRoom.eloil.reminder";
    public const string OneTrialLeftLineKey = "lions-labyrinth.finalRoom.eloil.oneTrialLeft";
    public const string SealsReadyLineKey = "lions-labyrinth.finalRoom.eloil.sealsReady";
    public const string KeepGoingChoiceKey = "lions-labyrinth.finalRoom.choice.keepGoing";
    public const string GiveUpChoiceKey = "lions-labyrinth.finalRoom.choice.giveUp";
    public const string PresentSealsChoiceKey = "lions-labyrinth.finalRoom.choice.presentSeals";
    /// <summary>
    /// Party memory key that limits Eloil's entry reminder to a single playback.
    /// </summary>
    public const string IntroDoneMemoryKey = "finalRoom:introDone";

    /// <summary>
    /// Saved by OnRoomEnter; OnDialogueChoiceSelected reads it because the dialogue event passes
    /// only the selection.
    /// </summary>
    private GridExplorationContext ctx;
    /// <summary>
    /// Prevents adding the choice handler twice on repeated entries; OnRoomExit clears it after
    /// unsubscribing.
    /// </summary>
    private bool choiceSubscribed;
    /// <summary>
    /// Set by RunFinale and never cleared in this class, so later interactions, choices and finale
    /// requests are swallowed or ignored.
    /// </summary>
    private bool finaleRunning;
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    public bool FinaleRunning
    {
        get { return finaleRunning; }
    }

    public void ConfigureRoom(RoomData roomData)
    {
        // Without a grid no center can be computed, so the room data is left untouched.
        if (roomData?.grid == null) return;

        if (roomData.objects == null) roomData.objects = new List<RoomObject>();

        // Integer halves: a 9x7 grid gives center (4,3), which places Eloil at (6,1) facing south.
        int centerX = roomData.grid.width / 2;
        int centerY = roomData.grid.height / 2;

        LabyrinthEloilNpc.EnsurePlaced(roomData, centerX + 2, centerY - 2, "S");
        // Runs even when the gate already exists, so stored room data still gets Eloil's dialogue
        // id and talk action.
        WireEloilTalkAction(roomData);

        // When the seal door is already in the data, only the arch footprint is corrected, and
        // stairs, bars and door are not added again.
        if (roomData.GetObject(SealDoorId) != null)
        {
            EnsureGateArchFootprint(roomData);
            return;
        }

        InjectSealGate(roomData, centerX, centerY);
        HallwayCenterSpawns.Replace(roomData, null);
        Debug.Log(string.Format("[FinalRoomBehavior] Injected the seal gate around ({0},{1})", centerX, centerY));
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        RegisterEloilDialogue(context);
        SubscribeChoiceSelected(context);

        // Dialogue registration and subscription above run on every entry; only the reminder is
        // skipped once the intro mark exists.
        if (partyMemory.IsMarked(context, IntroDoneMemoryKey)) yield break;

        List<ScriptedLine> lines = new List<ScriptedLine>();
        // The reminder is filled with the required seal count, which is 0 when the layout cannot
        // be reached.
        lines.Add(ScriptedLine.FromKey(ReminderLineKey, ("seals", (object)RequiredSealCount(context))));
        yield return LabyrinthEloilNpc.PlayLines(context, lines);
        // The mark is written only after PlayLines has finished.
        partyMemory.Mark(context, IntroDoneMemoryKey);
    }

    public bool TryInterceptInteraction(string playerId, string objectId, string actionId, GridExplorationContext context)
    {
        // Both present_seals and a plain open on the seal door count, as does talking to Eloil;
        // every other interaction passes through.
        bool isSealDoor = objectId == SealDoorId && (actionId == PresentSealsActionId || actionId == "open");
        bool isEloilTalk = objectId == "eloil" && actionId == "talk";
        if (!isSealDoor && !isEloilTalk) return false;

        // Returning true consumes the interaction, so the door and Eloil do nothing while a finale
        // plays.
        if (finaleRunning) return true;

        // On a hopeless run, the door or Eloil starts the loss finale instead of the normal
        // interaction.
        if (IsHopeless(context))
        {
            context.Game?.StartCoroutine(RunFinale(false, LoseLineKey, context));
            return true;
        }

        // False lets the normal interaction run; a successful door opening comes back through
        // OnInteractionResolved.
        return false;
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        if (result == null || !result.Success) return;
        // Only a successful ObjectOpened on the seal door starts the victory finale. If this hook
        // and PresentSealsFromDialogue both see one opening, the guard in RunFinale lets only one
        // finale run.
        if (result.Outcome != InteractionOutcome.ObjectOpened || result.ObjectId != SealDoorId) return;

        context.Game?.StartCoroutine(RunFinale(true, WinLineKey, context));
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (choiceSubscribed && context?.DialogueManager != null)
        {
            // Removing the handler here lets the next OnRoomEnter subscribe again without stacking
            // handlers.
            context.DialogueManager.ChoiceSelected -= OnDialogueChoiceSelected;
            choiceSubscribed = false;
        }

        // Drops the entry-node selector, whose lambda captures this visit's context.
        context?.DialogueManager?.ClearEntryNodeSelector(EloilDialogueId);
        Debug.Log("[FinalRoomBehavior] Room exit");
    }

    internal IEnumerator RunFinale(bool victory, string eloilLineKey, GridExplorationContext context)
    {
        // The flag is checked and set before any yield, so a second call in the same frame returns
        // at once.
        if (finaleRunning) yield break;
        finaleRunning = true;
        Debug.Log(string.Format("[FinalRoomBehavior] Running the finale (victory={0})", victory));

        if (!victory)
        {
            if (!string.IsNullOrEmpty(eloilLineKey))
                yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { eloilLineKey }, 0f);

            yield return RoomFadeUtility.FadeOutAndDeactivate(context.GridManager?.CurrentRoomContainer);
            context.Game?.EndDlcRun(false);
            yield break;
        }

        List<string> lineKeys = new List<string>();
        if (!string.IsNullOrEmpty(eloilLineKey)) lineKeys.Add(eloilLineKey);
        // The victory lines always end with the one-trial-left line, even when no win key is
        // given.
        lineKeys.Add(OneTrialLeftLineKey);
        yield return LabyrinthEloilNpc.PlayLineKeys(context, lineKeys, 0f);

        // A null id means the layout or its final section id could not be reached.
        string bossSectionId = ArmBossTransition(context);
        if (bossSectionId == null)
        {
            Debug.LogWarning("[FinalRoomBehavior] Could not register the boss section; ending the run directly");
            yield return RoomFadeUtility.FadeOutAndDeactivate(context.GridManager?.CurrentRoomContainer);
            context.Game?.EndDlcRun(true);
            yield break;
        }

        // The teleport is the last step, and finaleRunning stays set after it.
        TeleportParty(context, bossSectionId);
    }

    internal string ArmBossTransition(GridExplorationContext context)
    {
        DlcGameManager dlcManager = context?.Game?.DlcGameManager;
        DungeonLayout layout = dlcManager?.DungeonLayout;
        // Null when any link from context to layout is missing or the layout has no final section
        // id; RunFinale then ends the run as a win.
        if (layout?.FinalRoomSectionId == null) return null;

        string bossSectionId = FinalBossRoomBehavior.SectionIdFor(layout.FinalRoomSectionId);
        // The boss section is registered only when the layout lacks it, so a repeat call reuses
        // the existing one.
        if (layout.GetSection(bossSectionId) == null)
        {
            // The stable hash picks the grid slot: its low byte sets x and the next byte sets y,
            // each in 1000 to 1255. For a hash of 0x1234, x = 1000 + 0x34 = 1052 and y = 1000 +
            // 0x12 = 1018.
            int hash = StableStringHash.Hash(bossSectionId);
            Vector2Int gridPosition = new Vector2Int(1000 + (hash & 255), 1000 + (hash >> 8 & 255));
            dlcManager.RegisterRuntimeSection(
                new DungeonSection(bossSectionId, SectionType.HiddenPassage, gridPosition),
                new HallwayRoomResult(FinalBossRoomBehavior.BuildBossRoom(bossSectionId), new List<DoorVisualDescriptor>()));
        }

        // The exit stairs added by InjectSealGate become enterable and lead to the boss section;
        // without them only the teleport moves the party.
        RoomObject stairs = context?.GridManager?.CurrentRoom?.GetObject(ExitStairsPropId);
        if (stairs != null)
        {
            stairs.enterable = true;
            stairs.leadsTo = bossSectionId;
        }

        return bossSectionId;
    }

    private void TeleportParty(GridExplorationContext context, string targetSectionId)
    {
        EventEffectResolver resolver = context.SessionControllers?.EventEffectResolver;
        if (resolver == null)
        {
            Debug.LogWarning("[FinalRoomBehavior] No effect resolver; cannot teleport to '" + targetSectionId + "'");
            return;
        }

        // The move is sent as a single TeleportParty effect with once set to false.
        resolver.ApplyEffects(new List<EventEffect>
        {
            new EventEffect { effect = EventEffectKind.TeleportParty, targetSectionId = targetSectionId, once = false }
        }, null, null);
    }

    private static int RequiredSealCount(GridExplorationContext context)
    {
        // Any missing link in the chain yields 0.
        int? count = context?.Game?.DlcGameManager?.DungeonLayout?.RequiredSealCount;
        return count.GetValueOrDefault();
    }

    private static int SealsOwned(GridExplorationContext context)
    {
        // Counts RoaringSeal items, or 0 when the game or inventory is missing.
        int? count = context?.Game?.PartyInventory?.GetCount("RoaringSeal");
        return count.GetValueOrDefault();
    }

    internal static bool PartyHoldsEverySeal(GridExplorationContext context)
    {
        int required = RequiredSealCount(context);
        // A required count of 0 never counts as holding every seal, so a missing layout cannot
        // open the seals-ready node; with 3 required, owning 3 or more returns true.
        return required > 0 && SealsOwned(context) >= required;
    }

    private bool IsHopeless(GridExplorationContext context)
    {
        // The ledger decides from the layout, the skill-check memory and the owned count; null
        // links are passed on as they are.
        return RoaringSealLedger.IsRunHopeless(context?.Game?.DlcGameManager?.DungeonLayout, context?.Game?.SkillCheckMemory, SealsOwned(context));
    }

    private void SubscribeChoiceSelected(GridExplorationContext context)
    {
        if (choiceSubscribed || context?.DialogueManager == null) return;

        context.DialogueManager.ChoiceSelected += OnDialogueChoiceSelected;
        choiceSubscribed = true;
    }

    internal void OnDialogueChoiceSelected(DialogueChoiceSelection sel)
    {
        // Uses the context saved on entry; before any entry the handler returns without acting.
        GridExplorationContext context = ctx;
        if (context == null || sel == null) return;
        // Other dialogues raise the same event and are ignored here.
        if (sel.DialogueId != EloilDialogueId) return;
        if (finaleRunning) return;

        if (sel.ChoiceId == PresentSealsChoiceId)
        {
            context.Game?.StartCoroutine(PresentSealsFromDialogue(sel.PlayerId, context));
            return;
        }

        // keepGoing needs no handling; only giving up opens a vote.
        if (sel.ChoiceId == GiveUpChoiceId) StartGiveUpVote(context);
    }

    private void StartGiveUpVote(GridExplorationContext context)
    {
        List<Answer> answers = new List<Answer>
        {
            new Answer(VoteGiveUpAnswerId, Localization.T("lions-labyrinth.finalRoom.vote.giveUp")),
            new Answer(VoteKeepGoingAnswerId, Localization.T("lions-labyrinth.finalRoom.vote.keepGoing"))
        };

        // The callback captures the context passed in; if the round cannot start, only a warning
        // is logged and no finale begins.
        bool started = context.Game.GridAnswerRound.StartChoiceRound(
            context.Game,
            Localization.T("lions-labyrinth.finalRoom.vote.prompt"),
            answers,
            null,
            answer => ResolveGiveUpVote(answer, context),
            true);

        if (!started) Debug.LogWarning("[FinalRoomBehavior] Could not start the give-up vote");
    }

    private void ResolveGiveUpVote(Answer answer, GridExplorationContext context)
    {
        // Any other answer, null included, counts as keeping going and leaves the run unchanged.
        if (answer?.Id == VoteGiveUpAnswerId)
        {
            Debug.Log("[FinalRoomBehavior] The party voted to give up");
            context.Game?.StartCoroutine(RunFinale(false, LoseLineKey, context));
            return;
        }

        Debug.Log("[FinalRoomBehavior] The party voted to keep going");
    }

    internal IEnumerator PresentSealsFromDialogue(string playerId, GridExplorationContext context)
    {
        if (finaleRunning) yield break;

        GridInteractionResolver resolver = context?.PlayerController?.InteractionResolver;
        if (resolver == null)
        {
            Debug.LogWarning("[FinalRoomBehavior] No interaction resolver; cannot present the seals from Eloil's dialogue");
            yield break;
        }

        // Drives the door's present_seals action for the choosing player, so the gate opens
        // through the action the door itself defines.
        Task<InteractionResult> task = resolver.ResolveBehaviorDrivenInteraction(playerId, SealDoorId, PresentSealsActionId);
        while (!task.IsCompleted) yield return null;

        // A faulted task is logged with its innermost exception, and no finale follows.
        if (task.IsFaulted)
        {
            Debug.LogWarning("[FinalRoomBehavior] Presenting the seals through Eloil failed: " + task.Exception?.GetBaseException().Message);
            yield break;
        }

        InteractionResult result = task.Result;
        // Anything short of a successful ObjectOpened ends the coroutine without a finale.
        if (result == null || !result.Success || result.Outcome != InteractionOutcome.ObjectOpened)
        {
            string outcome = result?.Outcome.ToString() ?? "no result";
            Debug.Log("[FinalRoomBehavior] Eloil's seal handover did not open the gate (" + outcome + ")");
            yield break;
        }

        // The finale runs inside this coroutine rather than as a new one.
        yield return RunFinale(true, WinLineKey, context);
    }

    private static void WireEloilTalkAction(RoomData roomData)
    {
        RoomObject eloil = roomData.GetObject("eloil");
        if (eloil == null) return;

        eloil.dialogueId = EloilDialogueId;
        if (eloil.actions == null) eloil.actions = new List<RoomObjectAction>();

        // A talk action is added only when none exists, so repeated configuration does not
        // duplicate it.
        if (!eloil.actions.Exists(action => action?.id == "talk"))
            eloil.actions.Add(new RoomObjectAction { id = "talk", focus = false });
    }

    private void RegisterEloilDialogue(GridExplorationContext context)
    {
        context.DialogueManager?.RegisterRuntimeDialogue(BuildEloilDialogue(context));
        // The entry node comes from a callback rather than the built data, so it reflects the seal
        // count at the moment the selector is called.
        context.DialogueManager?.SetEntryNodeSelector(EloilDialogueId, _ => SelectEloilEntryNode(context));
    }

    internal static DialogueData BuildEloilDialogue(GridExplorationContext context)
    {
        DialogueChoice Choice(string id, string textKey)
        {
            return new DialogueChoice { id = id, textKey = textKey };
        }

        // Lines are localized when the dialogue is built on room entry, so the seal count in them
        // is fixed at that moment.
        string reminderLine = Localization.T(ReminderLineKey, ("seals", (object)RequiredSealCount(context)));

        DialogueData dialogue = new DialogueData();
        dialogue.dialogueId = EloilDialogueId;
        dialogue.npcId = "eloil";
        dialogue.npcNameKey = "lions-labyrinth.startingRoom.ally.name";
        // The seals-ready node is chosen by the entry-node selector, not by initialNodeId.
        dialogue.initialNodeId = RootNodeId;

        List<DialogueNode> nodes = new List<DialogueNode>();
        nodes.Add(new DialogueNode
        {
            id = RootNodeId,
            line = reminderLine,
            choices = new List<DialogueChoice>
            {
                Choice(KeepGoingChoiceId, KeepGoingChoiceKey),
                Choice(GiveUpChoiceId, GiveUpChoiceKey)
            }
        });
        // Offers the root's two choices with present-seals placed first.
        nodes.Add(new DialogueNode
        {
            id = SealsReadyNodeId,
            line = Localization.T(SealsReadyLineKey, ("seals", (object)RequiredSealCount(context))),
            choices = new List<DialogueChoice>
            {
                Choice(PresentSealsChoiceId, PresentSealsChoiceKey),
                Choice(KeepGoingChoiceId, KeepGoingChoiceKey),
                Choice(GiveUpChoiceId, GiveUpChoiceKey)
            }
        });
        dialogue.nodes = nodes;
        return dialogue;
    }

    internal string SelectEloilEntryNode(GridExplorationContext context)
    {
        // Falls back to the root while a finale runs, so the present-seals choice cannot start a
        // second one.
        if (!PartyHoldsEverySeal(context) || finaleRunning) return RootNodeId;
        return SealsReadyNodeId;
    }

    private static void EnsureGateArchFootprint(RoomData roomData)
    {
        RoomObject arch = roomData.GetObject(GateArchId);
        // Arches without a usable position are left alone.
        if (arch?.pos == null || arch.pos.Length < 2) return;
        // An arch already 3 wide is left unchanged, so the widening happens at most once.
        if (arch.size != null && arch.size.Length >= 2 && arch.size[0] == GateArchWidth) return;

        // Shifting x left by one centers the 3-wide arch on its old tile: an arch at (4,2) becomes
        // (3,2) and spans x 3 to 5.
        arch.pos = new int[] { arch.pos[0] - 1, arch.pos[1] };
        arch.size = new int[] { GateArchWidth, 1 };
        Debug.Log("[FinalRoomBehavior] Widened the cached gate arch to its real 3x1 footprint");
    }

    private void InjectSealGate(RoomData roomData, int centerX, int centerY)
    {
        RoomObject stairsTemplate;
        // The lookup's return value is ignored; a missing template falls back to the Shared/Stairs
        // prefab.
        ObjectTemplateCatalog.Instance.TryGetTemplate("stairs", out stairsTemplate);

        roomData.objects.Add(new RoomObject
        {
            id = ExitStairsPropId,
            type = "stairs",
            prefab = stairsTemplate?.prefab ?? "Shared/Stairs",
            pos = new int[] { centerX, centerY },
            facing = "S"
        });

        (int, int)[] barPositions =
        {
            (centerX - 1, centerY + 1),
            (centerX, centerY + 1),
            (centerX + 1, centerY + 1),
            (centerX - 1, centerY),
            (centerX + 1, centerY)
        };
        // With center (4,3), the stairs sit at (4,3) and the bars at (3,4), (4,4), (5,4), (3,3)
        // and (5,3). The arch fills (3,2) to (5,2), and the door sits at (4,1).
        for (int i = 0; i < barPositions.Length; i++)
        {
            roomData.objects.Add(new RoomObject
            {
                id = string.Format("{0}{1}", GateBarIdPrefix, i),
                type = "furniture",
                prefab = "Shared/Wall_1x1",
                pos = new int[] { barPositions[i].Item1, barPositions[i].Item2 }
            });
        }

        roomData.objects.Add(new RoomObject
        {
            id = GateArchId,
            type = "furniture",
            prefab = "Shared/Wall_Arch_3x1",
            pos = new int[] { centerX - 1, centerY - 1 },
            size = new int[] { GateArchWidth, 1 }
        });

        roomData.objects.Add(new RoomObject
        {
            id = SealDoorId,
            type = "door",
            prefab = "Shared/Door",
            pos = new int[] { centerX, centerY - 2 },
            facing = "N",
            locked = true,
            sealLocked = true,
            actions = new List<RoomObjectAction>
            {
                new RoomObjectAction
                {
                    // The door's only action asks for RoaringSeal items counted against the
                    // requiredSeals reference, with gridFeedback.notEnoughSeals as its feedback
                    // key.
                    id = PresentSealsActionId,
                    focus = true,
                    requires = new ActionRequirement
                    {
                        partyItem = "RoaringSeal",
                        countRef = "requiredSeals",
                        feedbackKey = "gridFeedback.notEnoughSeals"
                    }
                }
            }
        });
    }
}
