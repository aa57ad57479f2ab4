/*
 * Interprets a room's rule data: each incoming event (room entry, an opened object or picked-up
 * item, a skill-check result, a dialogue choice from this room's dialogues, combat ending, or a
 * finished choice round) becomes a TriggerPayload and is passed to FireRules or, for interactions,
 * TryInterceptInteraction. MatchingRules filters the rule list by trigger kind, trigger fields,
 * the once-latch and the conditions, and RunActions then runs each matched rule's actions in
 * order. Variables and marks are stored as keys under "roomlogic:{roomId}:" in the game's
 * skill-check memory, or in per-instance fallback collections when there is none. OnRoomEnter must
 * run first, because it stores the context, seeds variables, registers dialogues and subscribes to
 * events; OnRoomExit unsubscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syretec;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Data-driven IRoomBehavior: interprets a room's rule book (room.logic).
/// Rules are WHEN > IF > THEN: say a line, show a prompt, reveal/open/unlock/remove an
/// object, grant an item/gold, apply effects, start combat, or ask a multiple-choice question.
/// Persistent state (vars + one-shot memory) lives in GridSkillCheckMemory under
/// "roomlogic:{roomId}:*".
///
/// OnRoomEnter / OnInteractionResolved / OnDialogueChoiceSelected / OnCombatEnded /
/// OnSkillCheckResolved all route into the single FireRules dispatcher.
/// </summary>
public class ScriptedRoomBehavior : IRoomBehavior, IInteractionInterceptingRoomBehavior
{
    /// <summary>
    /// BehaviorIdFor and TryParseBehaviorId both rely on this prefix: "scripted.crypt" maps to and
    /// from the room id "crypt".
    /// </summary>
    public const string BehaviorIdPrefix = "scripted.";
    private readonly string roomId;
    private readonly RoomLogicData logic;
    /// <summary>
    /// Replaced by every callback that receives a context, so actions and memory lookups always use
    /// the most recently supplied one.
    /// </summary>
    private GridExplorationContext context;
    private RoomData roomData;
    /// <summary>
    /// Keeps Subscribe and Unsubscribe from adding or removing the event handlers twice.
    /// </summary>
    private bool subscribed;

    // == Behavior-id helpers ===================================================

    // The behaviorId for a userRoomId on this logic behavior; the parser below
    // MUST agree.
    public static string BehaviorIdFor(string userRoomId)
    {
        return BehaviorIdPrefix + userRoomId;
    }

    // Parse a canonical behaviorId back to its userRoomId; false if it isn't a
    // well-formed "scripted.{roomId}" (no room segment).
    public static bool TryParseBehaviorId(string behaviorKey, out string userRoomId)
    {
        // The comparison is ordinal, so case matters. The bare prefix "scripted." passes this test
        // but gives an empty room id, which returns false.
        if (!string.IsNullOrEmpty(behaviorKey) && behaviorKey.StartsWith(BehaviorIdPrefix, StringComparison.Ordinal))
        {
            userRoomId = behaviorKey.Substring(BehaviorIdPrefix.Length);
            return userRoomId.Length > 0;
        }

        userRoomId = null;
        return false;
    }

    // == Fallback store ========================================================
    // Only used when there is no skill-check memory to persist into.
    private readonly Dictionary<string, int> fallbackVars = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Used together with fallbackVars whenever the context's game has no SkillCheckMemory; values
    /// kept here last only as long as this instance.
    /// </summary>
    private readonly HashSet<string> fallbackMarks = new HashSet<string>(StringComparer.Ordinal);

    public ScriptedRoomBehavior(UserRoomDocument document)
    {
        // A null document gives an empty room id and an empty RoomLogicData, so the logic field
        // itself is never null; its rules, vars and dialogues may still be null.
        roomId = document?.RoomId ?? "";
        logic = document?.logic ?? new RoomLogicData();
    }

    public void ConfigureRoom(RoomData roomData)
    {
        // Only UnlockObject reads roomData. If this is never called, unlocking updates only the
        // live grid state.
        this.roomData = roomData;
    }

    // == Lifecycle =============================================================

    public System.Collections.IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        this.context = context;
        // The context is stored first because seeding reads the skill-check memory through it.
        SeedInitialVars();
        RegisterDialogues();
        Subscribe();
        // Room-entry rules are yielded inside the entering coroutine rather than started with Run,
        // so entry waits for their actions, such as spoken lines, to finish.
        yield return FireRules(RoomTriggerKind.RoomEnter, new TriggerPayload());
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        if (result == null)
        {
            return;
        }
        this.context = context;
        RoomTriggerKind kind;
        // Only these two outcomes map to trigger kinds; every other interaction outcome fires no
        // rules.
        if (result.Outcome == InteractionOutcome.ObjectOpened)
        {
            kind = RoomTriggerKind.ObjectOpened;
        }
        else if (result.Outcome == InteractionOutcome.ItemPickedUp)
        {
            kind = RoomTriggerKind.ItemPickedUp;
        }
        else
        {
            return;
        }
        // The callback is synchronous, so the rules are handed to Run instead of being yielded.
        Run(FireRules(kind, new TriggerPayload { PlayerId = playerId, ObjectId = result.ObjectId }));
    }

    public void OnSkillCheckResolved(
        string playerId,
        string objectId,
        string actionId,
        SkillCheckResult result,
        GridExplorationContext context)
    {
        this.context = context;
        RoomTriggerKind kind = result.Success ? RoomTriggerKind.SkillCheckPassed : RoomTriggerKind.SkillCheckFailed;
        Run(FireRules(kind, new TriggerPayload { PlayerId = playerId, ObjectId = objectId, ActionId = actionId }));
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        Unsubscribe();
    }

    // == Interaction interception =============================================
    // Runs every matching Interact rule. Returns true only if one of them
    // asks to consume the interaction; false keeps the interaction on its normal path.
    public bool TryInterceptInteraction(string playerId, string objectId, string actionId, GridExplorationContext context)
    {
        this.context = context;
        bool consume = false;
        TriggerPayload payload = new TriggerPayload { PlayerId = playerId, ObjectId = objectId, ActionId = actionId };
        // The match list is built in full before any action runs, as in FireRules, so one rule's
        // actions cannot add or drop a later rule.
        foreach (RoomRule rule in MatchingRules(RoomTriggerKind.Interact, payload).ToList())
        {
            // The consume flags are combined with OR, so a single consuming rule is enough to
            // swallow the interaction.
            consume |= rule.when?.consume ?? false;
            // Each rule is latched just before its own actions run. Because the list was already
            // built, a once rule still runs even if an earlier rule shares its once key.
            LatchOnce(rule);
            Run(RunActions(rule, new TriggerPayload { PlayerId = playerId, ObjectId = objectId, ActionId = actionId }));
        }
        return consume;
    }

    // == Subscriptions (dialogue/combat signals) ===============================

    private void Subscribe()
    {
        if (subscribed)
        {
            return;
        }
        subscribed = true;
        // subscribed becomes true even when one or both managers are missing, so a later
        // Unsubscribe skips only the missing ones.
        if (context?.DialogueManager != null)
        {
            context.DialogueManager.ChoiceSelected += OnDialogueChoiceSelected;
        }
        if (context?.CombatCoordinator != null)
        {
            context.CombatCoordinator.OnCombatEnded += OnCombatEnded;
        }
    }

    private void Unsubscribe()
    {
        if (!subscribed)
        {
            return;
        }
        subscribed = false;
        if (context?.DialogueManager != null)
        {
            context.DialogueManager.ChoiceSelected -= OnDialogueChoiceSelected;
        }
        if (context?.CombatCoordinator != null)
        {
            context.CombatCoordinator.OnCombatEnded -= OnCombatEnded;
        }
    }

    private void OnDialogueChoiceSelected(DialogueChoiceSelection selection)
    {
        if (selection == null)
        {
            return;
        }
        // Only dialogues this room's logic registered route here.
        if (logic.dialogues == null || !logic.dialogues.ContainsKey(selection.DialogueId ?? ""))
        {
            return;
        }
        Run(FireRules(
            RoomTriggerKind.DialogueChoice,
            new TriggerPayload { PlayerId = selection.PlayerId, DialogueId = selection.DialogueId, ChoiceId = selection.ChoiceId }));
    }

    private void OnCombatEnded()
    {
        // The payload is empty, so a CombatEnded rule that filters on objectId, actionId,
        // dialogueId or choiceId can never match.
        Run(FireRules(RoomTriggerKind.CombatEnded, new TriggerPayload()));
    }

    // == Rule dispatch =========================================================

    private sealed class TriggerPayload
    {
        public string PlayerId;
        public string ObjectId;
        public string ActionId;
        public string DialogueId;
        public string ChoiceId;
    }

    // Rules whose trigger matches this event, kind, and current memory. Pure (no actions
    // run), so TryInterceptInteraction can use it to decide whether to consume the interaction.
    private IEnumerable<RoomRule> MatchingRules(RoomTriggerKind kind, TriggerPayload payload)
    {
        if (logic.rules == null)
        {
            yield break;
        }
        foreach (RoomRule rule in logic.rules)
        {
            // This enumeration is lazy. Checks run in order: kind, then the trigger fields, then
            // the once mark, then the conditions.
            if (rule?.when == null || rule.when.kind != kind)
            {
                continue;
            }
            if (!TriggerMatches(rule.when, payload) || (rule.when.once && IsMarked(OnceKey(rule))) || !ConditionsHold(rule.conditions))
            {
                continue;
            }
            yield return rule;
        }
    }

    private bool TriggerMatches(RoomRuleTrigger when, TriggerPayload payload)
    {
        // An empty trigger field acts as a wildcard. A trigger with objectId "chest" and no
        // actionId matches every action on "chest", but never a payload whose ObjectId is null.
        if (!string.IsNullOrEmpty(when.objectId) && when.objectId != payload.ObjectId)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(when.actionId) && when.actionId != payload.ActionId)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(when.dialogueId) && when.dialogueId != payload.DialogueId)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(when.choiceId) && when.choiceId != payload.ChoiceId)
        {
            return false;
        }
        return true;
    }

    private bool ConditionsHold(List<RoomRuleCondition> conditions)
    {
        // Conditions are combined with AND. A null list, null entries and kinds not handled below
        // all count as passing.
        if (conditions == null)
        {
            return true;
        }
        foreach (RoomRuleCondition condition in conditions)
        {
            if (condition == null)
            {
                continue;
            }
            switch (condition.kind)
            {
                case RoomConditionKind.VarEquals:
                    // An unset variable reads as 0, so VarEquals with value 0 holds for a variable
                    // that was never set.
                    if (GetVar(condition.name) != condition.value)
                    {
                        return false;
                    }
                    break;
                case RoomConditionKind.VarAtLeast:
                    // VarAtLeast with value 3 fails when the variable is 2 and holds when it is 3
                    // or 4.
                    if (GetVar(condition.name) < condition.value)
                    {
                        return false;
                    }
                    break;
                case RoomConditionKind.MemoryMarked:
                    // User marks live under "mark:" and once latches under "once:", so a memory
                    // condition cannot see a rule's once latch.
                    if (!IsMarked(UserKey(condition.name)))
                    {
                        return false;
                    }
                    break;
                case RoomConditionKind.MemoryNotMarked:
                    if (IsMarked(UserKey(condition.name)))
                    {
                        return false;
                    }
                    break;
            }
        }
        return true;
    }

    // Latch a `once` rule (so its OnceKey reads as marked from the NEXT dispatch) and run
    // its actions in order as one continuous coroutine.
    private IEnumerator FireRules(RoomTriggerKind kind, TriggerPayload payload)
    {
        // The match list is built in full before anything is latched or run. Otherwise a latch or
        // a variable change made by one rule's actions would change whether later rules in this
        // same dispatch match.
        List<RoomRule> matched = MatchingRules(kind, payload).ToList();
        foreach (RoomRule rule in matched)
        {
            // All once rules are latched before any action runs, so any dispatch started while
            // these actions run already sees them as marked.
            LatchOnce(rule);
        }
        foreach (RoomRule rule in matched)
        {
            // Each rule's actions finish, including any awaited dialogue, before the next rule's
            // actions start.
            yield return RunActions(rule, payload);
        }
    }

    private void LatchOnce(RoomRule rule)
    {
        if (rule?.when?.once == true)
        {
            Mark(OnceKey(rule));
        }
    }

    private IEnumerator RunActions(RoomRule rule, TriggerPayload payload)
    {
        if (rule?.actions == null)
        {
            yield break;
        }
        foreach (RoomRuleAction action in rule.actions)
        {
            if (action == null)
            {
                continue;
            }
            switch (action.kind)
            {
                case RoomActionKind.SayLine:
                    // The speaker falls back to the action's objectId when no speakerObjectId is set.
                    yield return ScriptedDialogueSequence.Play(
                        new List<ScriptedLine> { ScriptedLine.FromRaw(action.text ?? "") },
                        context,
                        null,
                        null,
                        0f,
                        !string.IsNullOrEmpty(action.speakerObjectId)
                            ? action.speakerObjectId
                            : action.objectId,
                        null,
                        false,
                        GridCameraController.FocusProfile.Dialogue,
                        true);
                    // SayLine is the only action that yields; every other action takes effect
                    // immediately and moves straight on to the next.
                    break;
                case RoomActionKind.ShowPrompt:
                    // The prompt is shown without waiting, so the following actions run while it
                    // is still on screen.
                    context?.UIManager?.ShowPrompt(action.text ?? "", true, null, ReadingPrompt.PromptHeightPolicy.Story, null, null, null);
                    break;
                case RoomActionKind.SetVar:
                    SetVar(action.name, action.amount);
                    break;
                case RoomActionKind.AddVar:
                    // An unset variable starts from 0: adding 2 to an unset "keys" stores 2, and a
                    // negative amount subtracts.
                    SetVar(action.name, GetVar(action.name) + action.amount);
                    break;
                case RoomActionKind.MarkMemory:
                    Mark(UserKey(action.name));
                    break;
                case RoomActionKind.UnmarkMemory:
                    Unmark(UserKey(action.name));
                    break;
                case RoomActionKind.RevealObject:
                    // The reveal is started but not awaited, so the next action may run before the
                    // object appears.
                    context?.GridManager?.RoomObjects?.RevealHiddenObjectAsync(action.objectId, true, true, false);
                    break;
                case RoomActionKind.OpenObject:
                    OpenObject(action.objectId);
                    break;
                case RoomActionKind.UnlockObject:
                    UnlockObject(action.objectId);
                    break;
                case RoomActionKind.RemoveObject:
                    // A Despawn effect targeting the action's own object.
                    context?.SessionControllers?.EventEffectResolver?.ApplyEffects(
                        new[] { new EventEffect { effect = EventEffectKind.Despawn, target = EventEffectTarget.Self, once = false } },
                        action.objectId,
                        payload.PlayerId ?? AnyPlayerId());
                    break;
                case RoomActionKind.StartCombat:
                    context?.CombatCoordinator?.HandleStartCombatOutcome(
                        payload.PlayerId ?? AnyPlayerId(),
                        action.objectId,
                        "gridCombat.combatStarted");
                    break;
                case RoomActionKind.GrantItem:
                    context?.SessionControllers?.EventEffectResolver?.ApplyEffects(
                        new[]
                        {
                            new EventEffect
                            {
                                effect = EventEffectKind.GiveItem,
                                itemId = action.itemId,
                                amount = Math.Max(1, action.amount),
                                target = EventEffectTarget.Stepper,
                                once = false
                            }
                        },
                        action.objectId,
                        payload.PlayerId ?? AnyPlayerId());
                    break;
                case RoomActionKind.GiveGold:
                    context?.SessionControllers?.EventEffectResolver?.ApplyEffects(
                        new[]
                        {
                            new EventEffect
                            {
                                effect = EventEffectKind.GiveGold,
                                amount = Math.Max(1, action.amount),
                                target = EventEffectTarget.AllPlayers,
                                once = false
                            }
                        },
                        action.objectId,
                        payload.PlayerId ?? AnyPlayerId());
                    break;
                case RoomActionKind.ApplyEffects:
                    // A null or empty effect list is skipped.
                    if (action.effects != null && action.effects.Count > 0)
                    {
                        context?.SessionControllers?.EventEffectResolver?.ApplyEffects(
                            action.effects, action.objectId, payload.PlayerId ?? AnyPlayerId());
                    }
                    break;
                case RoomActionKind.StartChoiceRound:
                    StartChoiceRound(action);
                    break;
            }
        }
    }

    private void StartChoiceRound(RoomRuleAction action)
    {
        GridAnswerRoundCoordinator round = context?.Game?.GridAnswerRound;
        // With no round coordinator, or no choices, the action does nothing.
        if (round == null || action.choices == null || action.choices.Count == 0)
        {
            return;
        }
        // Choices without an id are dropped, and a choice with no text shows its id.
        List<Answer> options = action.choices
            .Where(choice => choice != null && !string.IsNullOrEmpty(choice.id))
            .Select(choice => new Answer(choice.id, choice.text ?? choice.id))
            .ToList();
        if (options.Count == 0)
        {
            return;
        }
        // The winning choice id fires the ChoiceRoundResolved rules.
        if (!round.StartChoiceRound(context.Game, action.prompt ?? "", options, null, winner =>
            {
                // A null winner gives a null ChoiceId, which matches only ChoiceRoundResolved
                // rules that have no choiceId filter.
                Run(FireRules(RoomTriggerKind.ChoiceRoundResolved, new TriggerPayload { ChoiceId = winner != null ? winner.Id : null }));
            }, true))
        {
            // A false result from StartChoiceRound means no round began, so the resolved rules
            // will not fire for this action.
            Debug.LogWarning("[ScriptedRoomBehavior] Choice round refused for '" + roomId + "' (another round active?)");
        }
    }

    // == Actions ===============================================================

    private void OpenObject(string objectId)
    {
        // This local shadows the logic field and refers to the live grid logic.
        GridLogic logic = context?.GridManager?.Logic;
        if (logic != null && logic.TryGetObject(objectId, out RoomObjectState state))
        {
            // The grid state is changed first, then sent through the communicator, and the room
            // objects are notified even when the object was not found.
            state.IsOpen = true;
            context.GridCommunicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
        }
        context?.GridManager?.RoomObjects?.NotifyObjectOpened(objectId);
    }

    private void UnlockObject(string objectId)
    {
        RoomObject room = roomData?.GetObject(objectId);
        if (room != null)
        {
            room.locked = false;
            // Along with the lock, this removes the "lockpick" action and every action that has
            // requirements.
            room.actions?.RemoveAll(objectAction => objectAction != null && (objectAction.id == "lockpick" || objectAction.requires != null));
        }
        GridLogic logic = context?.GridManager?.Logic;
        if (logic != null && logic.TryGetObject(objectId, out RoomObjectState state))
        {
            state.Locked = false;
            // The live state is unlocked in the same steps as the static room data, so both agree.
            Syretec.Dungeon.GridLockpickUnlocker.RemoveLockDefeatingActions(state);
            context.GridCommunicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
        }
        context?.GridManager?.RoomObjects?.NotifyObjectUnlocked(objectId);
    }

    private void RegisterDialogues()
    {
        if (logic.dialogues == null || context?.DialogueManager == null)
        {
            return;
        }
        foreach (KeyValuePair<string, DialogueData> pair in logic.dialogues)
        {
            DialogueData dialogue = pair.Value;
            if (dialogue == null)
            {
                continue;
            }
            // The dictionary key overwrites the dialogue's own id, so the key lookup in
            // OnDialogueChoiceSelected matches the id the manager reports.
            dialogue.dialogueId = pair.Key;
            context.DialogueManager.RegisterRuntimeDialogue(dialogue);
        }
    }

    // == Memory / variables (persistent via GridSkillCheckMemory) ===============

    private string KeyPrefix => "roomlogic:" + roomId + ":";

    private string OnceKey(RoomRule rule)
    {
        // A rule with a null id gets the key ending in "once:", which is shared by every rule with
        // a null id.
        return KeyPrefix + "once:" + (rule != null ? rule.id : null);
    }

    private string UserKey(string name)
    {
        return KeyPrefix + "mark:" + name;
    }

    private string VarPrefix(string name)
    {
        // The trailing "=" keeps variable "a" from matching "ab". In room "crypt", "keys" set to 3
        // is stored as "roomlogic:crypt:var:keys=3".
        return KeyPrefix + "var:" + name + "=";
    }

    private void SeedInitialVars()
    {
        if (logic.vars == null)
        {
            return;
        }
        // Seed only vars with no saved value, so restored values are kept.
        foreach (KeyValuePair<string, int> pair in logic.vars)
        {
            // Only variables with no stored key are seeded, so a value restored from memory is not
            // reset to the initial value from the logic data.
            if (!HasVar(pair.Key))
            {
                SetVar(pair.Key, pair.Value);
            }
        }
    }

    private bool HasVar(string name)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory == null)
        {
            return fallbackVars.ContainsKey(name ?? "");
        }
        string prefix = VarPrefix(name);
        // The whole memory snapshot is scanned for a key with this variable's prefix.
        return memory.Snapshot().Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    internal int GetVar(string name)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory == null)
        {
            return fallbackVars.TryGetValue(name ?? "", out int value) ? value : 0;
        }
        string prefix = VarPrefix(name);
        foreach (string key in memory.Snapshot())
        {
            // The first key under the prefix whose suffix parses as an invariant-culture integer,
            // with an optional sign, gives the value; if none parses, 0 is returned.
            if (key.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(key.Substring(prefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
        }
        return 0;
    }

    internal void SetVar(string name, int value)
    {
        // A null or empty name is ignored, while GetVar with such a name still reads the key
        // "var:=".
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory == null)
        {
            fallbackVars[name] = value;
            return;
        }
        string prefix = VarPrefix(name);
        // The old value keys are removed before the new one is added, leaving one key per variable
        // so GetVar's first-match read is unambiguous.
        memory.Forget(key => key.StartsWith(prefix, StringComparison.Ordinal));
        memory.MarkResolved(prefix + value.ToString(CultureInfo.InvariantCulture));
    }

    private bool IsMarked(string key)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        return memory != null ? memory.HasResolved(key) : fallbackMarks.Contains(key);
    }

    private void Mark(string key)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory != null)
        {
            memory.MarkResolved(key);
        }
        else
        {
            fallbackMarks.Add(key);
        }
    }

    private void Unmark(string key)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory != null)
        {
            // Only the exact key is removed, leaving other marks that share its prefix.
            memory.Forget(k => k == key);
        }
        else
        {
            fallbackMarks.Remove(key);
        }
    }

    private string AnyPlayerId()
    {
        IEnumerable<string> ids = context?.Game?.Players?.Keys;
        // This is the first key of the players dictionary, or null when there is no game or no
        // players.
        return ids?.FirstOrDefault();
    }

    // == Coroutine plumbing ====================================================

    // Run a routine through the live game; fall back to an inline drain when there is
    // no game or it did not start the routine.
    private void Run(IEnumerator routine)
    {
        if (routine == null)
        {
            return;
        }
        // A null result, whether from a missing game or from StartCoroutine returning null, falls
        // through to running the routine inline.
        if (context?.Game?.StartCoroutine(routine) != null)
        {
            return;
        }
        Drain(routine);
    }

    // Step a routine to completion inline (honours yields nested via `yield return
    // <IEnumerator>`).
    public static void Drain(IEnumerator routine)
    {
        // Nested IEnumerators are run to completion before the outer routine continues. Any other
        // yielded value, such as a wait, is passed over at once, so inline timing is not kept.
        while (routine != null && routine.MoveNext())
        {
            if (routine.Current is IEnumerator nested)
            {
                Drain(nested);
            }
        }
    }
}
