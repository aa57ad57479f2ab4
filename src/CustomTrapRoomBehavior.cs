/*
 * Runs a room where the players' group answer decides what a hidden floor trap does. ConfigureRoom
 * adds the trap, a pedestal with a seal pickup, a row of spawn points and Eloil's placement to the
 * RoomData. OnRoomEnter prepares the AI client with a background prompt and schema, plays the
 * intro and starts an answer round: its winner callback sends the answer to the AI, and its end
 * callback sets answerRoundDone and has Eloil repeat the answer. A later step on the trap runs
 * HandleTrapStep, which arms a payload from the resolved AI response through TryArm and then fires
 * it or breaks the trap. Party memory keys record the finished intro and the spent trap, so
 * re-entry and later steps do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Lions Labyrinth — the custom nonsense trap (Eloil's room).
///
/// Eloil forgot what his trap does, so the players answer a group
/// question ("If you step on this trap, you will _____") and one answer wins.
/// The flow:
///
///   1. Eloil asks the question and an ordinary group answer round starts.
///   2. The winning answer is sent to the AI, bound to a structured response
///      schema of our game effects.
///   3. When the round ends, Eloil repeats the winning answer back.
///   4. The hidden trap is now armed. If a player steps on it, the AI's
///      effects fire; if no usable payload is available, the trap is declared broken.
/// </summary>
public class CustomTrapRoomBehavior : IRoomBehavior
{
    /// <summary>Id of the hidden trap object.</summary>
    public const string TrapId = "custom_trap";
    // Side length in cells.
    public const int TrapSize = 4;
    /// <summary>
    /// Difficulty class of the Perception check that reveals the hidden trap; it is copied into the
    /// trap's RevealCheck, and TrapPerceptionRadius becomes its perceptionRadius in cells.
    /// </summary>
    public const int TrapRevealDc = 22;
    public const int TrapPerceptionRadius = 2;

    public const string PedestalId = "custom_trap_pedestal";
    public const string PedestalPrefab = "Shared/Pedestal";
    public const string SealPickupId = "custom_trap_seal";
    public const string SealPickupPrefab = "Shared/PedestalSeal";

    /// <summary>
    /// Both memory keys go through partyMemory. IntroDone is set once the intro lines finish, and
    /// Spent is set first thing in FireTrap and BreakTrap, so the trap resolves at most once.
    /// </summary>
    public const string IntroDoneMemoryKey = "customTrapIntroDone";
    public const string TrapSpentMemoryKey = "customTrapSpent";

    /// <summary>
    /// Fixed section id for the detached portal room; TryArm registers the room under it and points
    /// every OpenPortal effect at the same id.
    /// </summary>
    private const string DetachedSectionId = "custom_trap_portal_room";

    private RoomData roomData;
    /// <summary>
    /// Either injected through InjectAIClient or created lazily in OnRoomEnter; while it is null,
    /// TryArm cannot arm and a trap step breaks the trap.
    /// </summary>
    DynamicAIClient<CustomTrapAIResponse> aiClient;

    /// <summary>Armed payload translated from the model's answer; null = not (validly) armed yet.</summary>
    CustomTrapEffectTranslator.TranslationResult armedPayload;

    /// <summary>
    /// Trimmed winning answer, or null when the answer was missing or blank; PostRoundDialogue then
    /// shows the mystery-answer text instead.
    /// </summary>
    string winningAnswerText;
    /// <summary>
    /// Set only by PostRoundDialogue; until it is true, OnPlayerSteppedOnTrigger ignores trap steps
    /// in the normal case.
    /// </summary>
    bool answerRoundDone;
    /// <summary>
    /// Set while HandleTrapStep runs, so a second step during the reveal or dialogue does not start
    /// a parallel sequence.
    /// </summary>
    bool trapSequenceRunning;

    public DynamicAIClient<CustomTrapAIResponse> AIClient => aiClient;

    /// <summary>
    /// Must be called before OnRoomEnter for the injected client to be used; otherwise OnRoomEnter
    /// builds its own from the context.
    /// </summary>
    public void InjectAIClient(DynamicAIClient<CustomTrapAIResponse> client) => aiClient = client;

    // ------------------------------------------------------------------
    // Geometry injection: Eloil's trap (hidden floor hazard) + center pedestal.
    // ------------------------------------------------------------------
    public void ConfigureRoom(RoomData roomData)
    {
        // A null RoomData returns without storing anything, so the roomData field keeps its
        // earlier value.
        if (roomData == null)
        {
            return;
        }

        this.roomData = roomData;
        // Makes sure the list exists before any Add below.
        roomData.objects ??= new List<RoomObject>();

        if (roomData.grid == null)
        {
            Debug.LogWarning("[CustomTrapRoomBehavior] RoomData has no grid; cannot place the trap");
            return;
        }

        // Integer division picks the center; for a 10x10 grid the center is (5,5), so the 4x4
        // footprint starts at (3,3) and covers cells 3 to 6 on each axis, which includes the
        // center cell.
        int centerX = roomData.grid.width / 2;
        int centerY = roomData.grid.height / 2;

        // Trap footprint top-left at (centerX - 2, centerY - 2).
        int trapLeft = centerX - 2;
        int trapTop = centerY - 2;

        // Hidden hazard, revealed by a perception check or when triggered.
        if (roomData.GetObject(TrapId) == null)
        {
            // Guarded by the id lookup, so running ConfigureRoom again on the same RoomData does
            // not add a second trap.
            roomData.objects.Add(new RoomObject
            {
                id = TrapId,
                type = "trap",
                prefab = "Shared/SpikeTrap",
                pos = new[] { trapLeft, trapTop },
                size = new[] { TrapSize, TrapSize },
                hidden = true,
                revealCheck = new RevealCheck
                {
                    skill = Skill.Perception.ToString(),
                    difficultyClass = TrapRevealDc,
                },
                perceptionRadius = TrapPerceptionRadius,
            });

            Debug.Log($"[CustomTrapRoomBehavior] Injected hidden {TrapSize}x{TrapSize} trap at ({trapLeft},{trapTop})");
        }

        // Pedestal at the room center.
        if (roomData.GetObject(PedestalId) == null)
        {
            // The pedestal sits on the center cell, which lies inside the trap footprint computed
            // above.
            roomData.objects.Add(new RoomObject
            {
                id = PedestalId,
                type = "obstacle",
                prefab = PedestalPrefab,
                pos = new[] { centerX, centerY },
            });
        }

        // Seal pickup on the pedestal.
        if (roomData.GetObject(SealPickupId) == null)
        {
            // The seal pickup shares the pedestal's cell and holds a single RoamingSeal-style item
            // entry keyed "RoaringSeal", with a pickup action that has focus off.
            roomData.objects.Add(new RoomObject
            {
                id = SealPickupId,
                type = "pickup",
                prefab = SealPickupPrefab,
                pos = new[] { centerX, centerY },
                items = new List<ItemEntry> { new ItemEntry { itemKey = "RoaringSeal" } },
                actions = new() { new RoomObjectAction { id = "pickup", focus = false } },
            });
        }

        // Spawns one row above the trap footprint's top edge, facing north.
        var hallwaySpawns = new List<SpawnPoint>();
        // Builds one spawn point per footprint column on the row just above it; with trapLeft 3
        // and trapTop 3 that gives x = 3, 4, 5, 6 at y = 2, all facing north in group "Center".
        for (var x = trapLeft; x < trapLeft + TrapSize; x++)
        {
            hallwaySpawns.Add(new SpawnPoint { x = x, y = trapTop - 1, facing = "N", group = "Center" });
        }
        // Hands the four points to HallwayCenterSpawns.Replace for this room. After that, Eloil is
        // placed two cells above the pedestal, at (centerX, centerY - 2), facing south.
        HallwayCenterSpawns.Replace(roomData, hallwaySpawns);

        // Eloil: two cells off the pedestal, facing south.
        LabyrinthEloilNpc.EnsurePlaced(roomData, centerX, centerY - 2, "S");
    }

    // ------------------------------------------------------------------
    // Room enter: intro (once per run), leading question, answer round.
    // ------------------------------------------------------------------
    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        // On re-entry the AI setup, intro and round are all skipped, so whatever state the trap
        // reached stays as it is.
        if (IsMarked(context, IntroDoneMemoryKey))
        {
            // Re-entry: the trap state (pre- or post-answer) still stands.
            yield break;
        }

        // A client built here uses the context's FunctionsCommunicator.
        if (aiClient == null)
        {
            // Lazy fallback when no client was injected.
            aiClient = new DynamicAIClient<CustomTrapAIResponse>(context.FunctionsCommunicator);
        }

        // Prepared before the round starts, so the client already has its prompt and the schema
        // built from the translator's limits when HandleWinnerPicked sends the answer.
        aiClient.Prepare(
            BuildBackgroundPrompt(),
            CustomTrapAISchema.Build(CustomTrapEffectTranslator.Limits));

        // --- Intro dialogue ---
        yield return LabyrinthEloilNpc.PlayLineKeys(
            context,
            new List<string>
            {
                "lions-labyrinth.customTrap.intro1",
                "lions-labyrinth.customTrap.intro2",
                "lions-labyrinth.customTrap.intro3",
                "lions-labyrinth.customTrap.intro4",
                "lions-labyrinth.customTrap.intro5",
                "lions-labyrinth.customTrap.intro6",
                "lions-labyrinth.customTrap.intro7",
            },
            0f);
        // Marked right after the intro lines, so any later entry takes the early exit above.
        Mark(context, IntroDoneMemoryKey);

        string question = Localization.T("lions-labyrinth.customTrap.question");
        // Shows the last intro line again as a compact prompt with the ally name as speaker; it is
        // skipped when the context has no UIManager.
        context.UIManager?.ShowPrompt(
            Localization.T("lions-labyrinth.customTrap.intro7"),
            true,
            null,
            ReadingPrompt.PromptHeightPolicy.Compact,
            Localization.T("lions-labyrinth.startingRoom.ally.name"),
            SoundEffectDungeon.TextLoop.ToSoundEffectKey(),
            null);

        // The round takes the question, a winner callback and an end callback that starts
        // PostRoundDialogue on the game. If it cannot start, answerRoundDone never becomes true,
        // so trap steps are ignored.
        if (!context.Game.GridAnswerRound.StartRound(
            context.Game,
            question,
            HandleWinnerPicked,
            answer => context.Game.StartCoroutine(PostRoundDialogue(answer, context)),
            false,
            false,
            false))
        {
            // The client exists at this point, so the null-client exception in
            // OnPlayerSteppedOnTrigger does not apply either.
            Debug.LogWarning("[CustomTrapRoomBehavior] Could not start the answer round; the trap stays a dud");
        }
    }

    void HandleWinnerPicked(Answer answer)
    {
        string raw = answer?.Content;
        // Blank or whitespace answers become null, and surrounding spaces are trimmed, e.g. "  you
        // fly " becomes "you fly".
        winningAnswerText = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();

        // With no usable answer the AI is still asked for a mild, funny effect, so a payload can
        // exist even after an empty round.
        string characterPrompt = winningAnswerText != null
            ? $"The players voted for this answer: \"{winningAnswerText}\""
            : "The players couldn't decide. Pick something mildly inconvenient and funny.";

        // Only sends the message; the reply arrives later and is read through IsResolved and
        // Response in TryArm.
        aiClient?.SendUserMessage(characterPrompt, null);
    }

    /// <summary>
    /// Callback for the moment the group's answer round resolves — Eloil repeats the answer back.
    /// </summary>
    IEnumerator PostRoundDialogue(Answer answer, GridExplorationContext context)
    {
        // Set before the repeat-back lines play, so a step made while Eloil is still talking
        // already goes on to HandleTrapStep.
        answerRoundDone = true;

        // Reads the field set by HandleWinnerPicked rather than the answer parameter, and falls
        // back to the localized mystery text when that field is null.
        string winner = winningAnswerText
                        ?? Localization.T("lions-labyrinth.customTrap.mysteryAnswer");
        yield return LabyrinthEloilNpc.PlayLines(context, new List<ScriptedLine>
        {
            ScriptedLine.FromKey("lions-labyrinth.customTrap.ohRight"),
            ScriptedLine.FromKey("lions-labyrinth.customTrap.itAnswer", ("answer", $"<color=#2EA3FF>{winner}</color>")),
        });
    }

    // ------------------------------------------------------------------
    // Trap step.
    // ------------------------------------------------------------------
    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
        // Steps on any other trigger in the room are not handled here.
        if (triggerId != TrapId)
        {
            return;
        }

        // A step during a running sequence is dropped, not queued.
        if (trapSequenceRunning)
        {
            return;
        }

        // After the trap has fired or broken, further steps do nothing.
        if (IsMarked(context, TrapSpentMemoryKey))
        {
            // Trap already dealt with.
            return;
        }

        // Intro already played but no AI client any more: let the step resolve (the trap breaks).
        bool introDoneWithoutClient = aiClient == null && IsMarked(context, IntroDoneMemoryKey);
        // Steps wait for the end of the round. The one exception, intro done but no client, goes
        // through: TryArm then fails and the stammer branch is skipped, so the trap breaks.
        if (!answerRoundDone && !introDoneWithoutClient)
        {
            return;
        }

        // Runs as a coroutine on the game object because the sequence waits on reveals and
        // dialogue.
        context.Game.StartCoroutine(HandleTrapStep(playerId, context));
    }

    IEnumerator HandleTrapStep(string stepperPlayerId, GridExplorationContext context)
    {
        // The finally block clears the flag once the sequence ends, including when it ends early
        // through yield break.
        trapSequenceRunning = true;
        try
        {
            // 1) Already armed → fire now.
            if (TryArm(context))
            {
                // Fires right away when a payload was armed earlier or can be armed now from a
                // resolved response.
                yield return FireTrap(stepperPlayerId, context);
                yield break;
            }

            // 2) Still waiting on the AI round-trip → Eloil stammers
            //    and another attempt gets a final chance.
            if (aiClient != null && !aiClient.IsResolved)
            {
                // The stammer line gives the AI reply time to arrive; arming is then tried once
                // more, and failing that the trap breaks.
                yield return LabyrinthEloilNpc.PlayLineKeys(
                    context,
                    new List<string> { "lions-labyrinth.customTrap.uhOh" },
                    0f);

                if (TryArm(context))
                {
                    yield return FireTrap(stepperPlayerId, context);
                    yield break;
                }
            }

            // 3) Nothing usable — the trap is broken.
            yield return BreakTrap(context);
        }
        finally
        {
            trapSequenceRunning = false;
        }
    }

    /// <summary>True once a fireable payload is armed (idempotent).</summary>
    bool TryArm(GridExplorationContext context)
    {
        // Returns the stored payload state without translating again, so effect targets and
        // runtime dialogues are set up only once.
        if (armedPayload != null)
        {
            return true;
        }

        // An unresolved or missing client is reported as not armed; HandleTrapStep decides whether
        // to wait or break.
        if (aiClient == null || !aiClient.IsResolved)
        {
            return false;
        }

        // A null translation counts as unusable, and the step then ends in BreakTrap.
        var result = CustomTrapEffectTranslator.Translate(aiClient.Response);
        if (result == null)
        {
            return false;
        }

        // Teleport to the final room exit: resolve it to the room outside the final door.
        if (result.NeedsFinalRoomExitSection)
        {
            // If no exit target exists, nothing is stored and arming fails as a whole, even when
            // other effects were valid.
            string resolved = ResolveFinalRoomExitSection(context);
            if (resolved == null)
            {
                return false;
            }

            foreach (var effect in result.Effects)
            {
                if (effect.effect == EventEffectKind.TeleportParty)
                {
                    // Every TeleportParty effect in the result is pointed at the same resolved
                    // section.
                    effect.targetSectionId = resolved;
                }
            }
        }

        // Portal to a new room: build a detached portal room and aim the portal effects at it.
        if (result.PortalNpcs != null)
        {
            // The current section id is handed to the builder as the home section of the detached
            // room.
            string homeSectionId = context.Game?.DlcGameManager?.CurrentSectionId;
            var spawn = DetachedRoomBuilder.BuildAndRegister(
                context.Game?.DlcGameManager,
                context.DialogueManager,
                DetachedSectionId,
                homeSectionId,
                result.PortalNpcs);
            // A null spawn means the portal room could not be built, so arming fails and nothing
            // is stored.
            if (spawn == null)
            {
                return false;
            }

            foreach (var effect in result.Effects)
            {
                if (effect.effect == EventEffectKind.OpenPortal)
                {
                    // The builder's spawn tuple becomes the arrival cell, as x from Item1 and y
                    // from Item2.
                    effect.targetSectionId = DetachedSectionId;
                    effect.portalArrivalCell = new[] { spawn.Value.Item1, spawn.Value.Item2 };
                }
            }
        }

        // SpawnNpc effects carry AI-written dialogue: register one runtime dialogue per spawn
        // and aim the effect at it.
        if (result.NpcLines != null && context.DialogueManager != null)
        {
            // The nth SpawnNpc effect is paired with the nth entry in NpcLines; with three
            // SpawnNpc effects and two lines, the third effect keeps whatever dialogue it already
            // had.
            int npcIndex = 0;
            foreach (var effect in result.Effects)
            {
                if (effect.effect != EventEffectKind.SpawnNpc)
                {
                    continue;
                }

                if (npcIndex >= result.NpcLines.Count)
                {
                    break;
                }

                // Ids run custom_trap_npc_0, custom_trap_npc_1 and so on, and each id is used as
                // both dialogue id and name.
                string runtimeDialogueId = $"custom_trap_npc_{npcIndex}";
                context.DialogueManager.RegisterRuntimeDialogue(
                    DialogueData.ForAiPlacedNpc(
                        runtimeDialogueId,
                        runtimeDialogueId,
                        effect.characterId,
                        result.NpcLines[npcIndex]));
                effect.dialogueId = runtimeDialogueId;
                npcIndex++;
            }
        }

        // Stored only after all retargeting has succeeded, so the early returns above leave
        // armedPayload null.
        armedPayload = result;
        Debug.Log($"[CustomTrapRoomBehavior] Trap armed ({result.Effects.Count} effect(s)) for answer \"{winningAnswerText}\"");
        return true;
    }

    IEnumerator FireTrap(string stepperPlayerId, GridExplorationContext context)
    {
        // Marked before the first yield, so steps during the reveal are rejected by the memory
        // check as well as by the running flag.
        Mark(context, TrapSpentMemoryKey);
        // Copies the armed payload into a local for the rest of the sequence.
        var armingPayload = armedPayload;

        // Reveals the trap object and waits for the task when there is one; with no grid manager
        // or room objects, the effects apply without a reveal.
        var revealTask = context.GridManager?.RoomObjects?.RevealHiddenObjectAsync(TrapId, false, true, false);
        if (revealTask != null)
        {
            yield return new WaitUntil(() => revealTask.IsCompleted);
        }

        if (context.SessionControllers?.EventEffectResolver is EventEffectResolver resolver)
        {
            // Effects are applied with the trap as source and the stepping player as the acting
            // player.
            resolver.ApplyEffects(armingPayload.Effects, TrapId, stepperPlayerId);
        }
        else
        {
            // Without a resolver the trap still counts as spent, and any result line is still
            // shown.
            Debug.LogWarning("[CustomTrapRoomBehavior] No EventEffectResolver in context; trap effects skipped");
        }

        // The narration line is optional, so an empty or missing ResultLine shows nothing.
        if (!string.IsNullOrEmpty(armingPayload.ResultLine))
        {
            context.DialogueManager?.ShowSystemLine(armingPayload.ResultLine);
        }

        Debug.Log($"[CustomTrapRoomBehavior] Trap fired on {stepperPlayerId}");
    }

    IEnumerator BreakTrap(GridExplorationContext context)
    {
        // Marked before the reveal for the same reason as in FireTrap, which makes breaking as
        // final as firing.
        Mark(context, TrapSpentMemoryKey);
        var revealTask = context.GridManager?.RoomObjects?.RevealHiddenObjectAsync(TrapId, false, true, false);
        if (revealTask != null)
        {
            yield return new WaitUntil(() => revealTask.IsCompleted);
        }

        // Eloil's broken line plays only after the reveal task has finished.
        yield return LabyrinthEloilNpc.PlayLineKeys(
            context,
            new List<string> { "lions-labyrinth.customTrap.broken" },
            0f);
        Debug.Log("[CustomTrapRoomBehavior] Trap declared broken");
    }

    /// <summary>
    /// The room reacts to nothing besides trap steps, so interaction and skill check results are
    /// ignored.
    /// </summary>
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    /// <summary>
    /// Exit only logs; the trap state lives in memory keys and fields that stay as they are.
    /// </summary>
    public void OnRoomExit(GridExplorationContext context)
    {
        Debug.Log("[CustomTrapRoomBehavior] Room exit");
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Destination for a teleport to the final room exit: the first connected neighbor
    /// of the layout's final room; null when there is none.
    /// </summary>
    static string ResolveFinalRoomExitSection(GridExplorationContext context)
    {
        // Any missing link in the chain from context to final room gives null and the warning
        // below.
        var layout = context.Game?.DlcGameManager?.DungeonLayout;
        var finalRoom = layout?.FinalRoom;
        if (finalRoom == null)
        {
            Debug.LogWarning("[CustomTrapRoomBehavior] No final room in layout; cannot teleport outside it");
            return null;
        }

        // Returns the first exit with a non-empty target, in the order Exits.Values enumerates;
        // null exits and empty targets are skipped.
        foreach (var exit in finalRoom.Exits.Values)
        {
            if (exit != null && !string.IsNullOrEmpty(exit.TargetSectionId))
            {
                return exit.TargetSectionId;
            }
        }

        Debug.LogWarning("[CustomTrapRoomBehavior] Final room has no connected neighbor");
        return null;
    }

    /// <summary>Eloil's background prompt: the game's available effects woven around the question.</summary>
    public static string BuildBackgroundPrompt()
    {
        // Character ids come from CustomRoomCharacterIds and are joined with commas.
        string characterIds = string.Join(", ", CustomRoomCharacterIds.Names());
        // Item ids go through SafeJoin so a failing catalog lookup gives a placeholder instead of
        // throwing out of prompt building.
        string itemIds = SafeJoin(() => new List<string>(ItemCatalog.All.Keys));

        // The prompt maps typical answer kinds to schema effects and ends with the valid character
        // and item ids, so the AI can pick ids that exist in the game.
        return
            "You are the game logic for a comedic tabletop-fantasy party game (RenraVo: Lion's Labyrinth). " +
            "In this room, an absent-minded cleric NPC named Eloil forgot what a hidden floor trap does, " +
            "so the players finished his sentence \"If you step on this trap…\" with their own answers and voted. " +
            "You will receive the winning answer (it completes that sentence, e.g. \"you get teleported to Mars\"). " +
            "Decide what actually happens when a player steps on the trap, using the structured response schema.\n\n" +
            "Guidelines:\n" +
            "- Be playful and generous: honor the spirit of the answer with the closest supported effects (usually just one).\n" +
            "- 'it kills you' -> Kill with target Stepper. 'it kills everyone' -> Kill with target AllPlayers.\n" +
            "- Damage/explosions/spikes -> Damage with a sensible amount (5-30), target Stepper or AllPlayers.\n" +
            "- Creating/dropping an object -> SpawnItem with an itemId from the item list.\n" +
            "- Money/gold/riches -> GiveGold. The game caps gold at 100; absurd riches should still be 100.\n" +
            "- Summoning people/monsters/company -> 1-3 SpawnNpc effects, each with a characterId from the character list (female-presenting options include Witch and CatBurglar), plus one short in-character line each in npcLines.\n" +
            "- 'you win the game / beat the labyrinth' -> TeleportParty with destination finalRoomExit (it drops them OUTSIDE the final door — close, but they still have to earn it).\n" +
            "- 'you are transported to <place>' -> OpenPortal with destination newRoom: set portalRoomName, and add 1-3 SpawnNpc effects for the people found there (their npcLines should sell the location).\n" +
            "- Bodily reactions, embarrassing outbursts, or 'you say/scream X' answers ('you poop your pants', 'you profess your love') -> ForceSay with target Stepper and the blurted line in text (e.g. 'Eughhhh ohh godddddd'). Write it as the victim's own involuntary words, first person; it appears as a chat message from the player. Combine with another effect when the answer implies one.\n" +
            "- Helpful/healing answers -> Heal with target AllPlayers.\n" +
            "- Only set canImplement=false when the answer is pure gibberish with no mappable intent.\n" +
            "- resultLine: one short comedic narration for when the trap springs (optional).\n" +
            "- Write npcLines and resultLine in the SAME LANGUAGE as the players' answer.\n\n" +
            $"Valid characterId values: {characterIds}\n" +
            $"Valid itemId values: {itemIds}";
    }

    /// <summary>
    /// Catches any exception from the producer, logs its message and returns "(unavailable)" so the
    /// prompt can still be built.
    /// </summary>
    static string SafeJoin(Func<List<string>> produce)
    {
        try
        {
            return string.Join(", ", produce());
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CustomTrapRoomBehavior] Could not enumerate ids for the AI prompt: {ex.Message}");
            return "(unavailable)";
        }
    }

    /// <summary>
    /// Both helpers use the single partyMemory instance created below, keyed by the context and the
    /// memory key.
    /// </summary>
    bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);
    void Mark(GridExplorationContext context, string key) => partyMemory.Mark(context, key);
    readonly RoomBehaviorMemory partyMemory = new();
}
