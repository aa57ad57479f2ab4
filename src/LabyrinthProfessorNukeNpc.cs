using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// Professor Nuke (Lab room): collects three "Wacky Gizmo" items from players.
/// Offers are gated before anything lands and refused with a flat-text line;
/// after the third gizmo the professor builds a device in a short scripted
/// cutscene and hands over a NuclearBomb. Progress lives in the per-run
/// GridSkillCheckMemory. Only the "What do you need?" choice marks the
/// per-player asked flag.
public class LabyrinthProfessorNukeNpc : IStationedNpc
{
    public const string ObjectId = "npc_npc_professor_nuke";
    public const string DialogueId = "labyrinth_professor_nuke_dialogue";
    public const string NameKey = "dialogues.labyrinth.professorNuke.name";
    public const int RequiredGizmos = 3;
    public const string GizmoItemId = "WackyGizmo";
    public const string RewardItemId = "NuclearBomb";
    public const string WhatNeedChoiceId = "whatNeed";
    public const string AskedRootNodeId = "rootAsked";
    public const string DoneRootNodeId = "rootDone";

    // Flat-text reaction lines: on each delivered gizmo while the invention is
    // incomplete, and on any refusal (wrong item, more than the remaining quota,
    // or any gifting once the bomb is earned).
    public const string ReactionDialogueId = "labyrinth_professor_nuke_dialogue_reaction";
    const string ThanksPartialLineKey = "dialogues.labyrinth.professorNuke.thanksPartial";
    const string RefuseWrongLineKey = "dialogues.labyrinth.professorNuke.refuseWrong";
    const string RefuseExtraLineKey = "dialogues.labyrinth.professorNuke.refuseExtra";
    const string RefuseDoneLineKey = "dialogues.labyrinth.professorNuke.refuseDone";
    // Bubble line for the beat before the scripted build cutscene plays.
    const string CompleteLineKey = "dialogues.labyrinth.professorNuke.complete";

    internal static readonly string[] BuildLineKeys =
    {
        "dialogues.labyrinth.professorNuke.build1",
        "dialogues.labyrinth.professorNuke.build2",
        "dialogues.labyrinth.professorNuke.build3",
        "dialogues.labyrinth.professorNuke.build4",
    };

    GridExplorationContext ctx;
    GridPileCoordinator subscribedPileCoordinator;
    GridDialogueManager subscribedDialogueManager;

    /// <summary>
    /// Delivery keys share this prefix, and counting them yields progress; any other memory key
    /// using the prefix would inflate the count.
    /// </summary>
    const string GizmoKeyPrefix = "professorGizmo:" + ObjectId + ":";

    public string StationedObjectId => ObjectId;

    internal static string GizmoDeliveredKey(int index) => $"{GizmoKeyPrefix}{index}";
    internal static string DoneKey => "professorNukeDone:" + ObjectId;
    internal static string AskedKey(string playerId) => "professorNukeAsked:" + ObjectId + ":" + playerId;

    internal static int GizmosDelivered(GridSkillCheckMemory memory)
    {
        if (memory == null) return 0;
        int count = 0;
        // Counts keys rather than storing a number, so progress is the number of distinct
        // delivered indices.
        foreach (string k in memory.Snapshot())
        {
            if (k != null && k.StartsWith(GizmoKeyPrefix, System.StringComparison.Ordinal))
                count++;
        }
        return count;
    }

    internal static bool InventionDone(GridSkillCheckMemory memory)
        => memory != null && memory.HasResolved(DoneKey);

    internal static bool HasAsked(GridSkillCheckMemory memory, string playerId)
        => memory != null && !string.IsNullOrEmpty(playerId)
           && memory.HasResolved(AskedKey(playerId));

    public void OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        subscribedPileCoordinator = context?.PileCoordinator;
        if (subscribedPileCoordinator != null)
            subscribedPileCoordinator.OnItemGivenToObject += HandleItemGiven;

        // Memory-aware entry root, chosen at selection time: "done" wins over the
        // per-player "asked".
        subscribedDialogueManager = context?.DialogueManager;
        if (subscribedDialogueManager != null)
            subscribedDialogueManager.ChoiceSelected += HandleChoiceSelected;
        // The selector is cleared on exit, so entry roots only adapt while this room is active.
        context?.DialogueManager?.SetEntryNodeSelector(DialogueId, SelectEntryNode);
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.OnItemGivenToObject -= HandleItemGiven;
            subscribedPileCoordinator = null;
        }
        if (subscribedDialogueManager != null)
        {
            subscribedDialogueManager.ChoiceSelected -= HandleChoiceSelected;
            subscribedDialogueManager = null;
        }
        context?.DialogueManager?.ClearEntryNodeSelector(DialogueId);
        ctx = null;
    }

    internal string SelectEntryNode(string playerId)
    {
        var memory = ctx?.Game?.SkillCheckMemory;
        if (InventionDone(memory)) return DoneRootNodeId;
        if (HasAsked(memory, playerId)) return AskedRootNodeId;
        // Null lets the dialogue fall back to its default roots.
        return null; // default metadata roots
    }

    internal void HandleChoiceSelected(DialogueChoiceSelection sel)
    {
        if (sel == null || sel.DialogueId != DialogueId || sel.ChoiceId != WhatNeedChoiceId) return;
        // Only the "What do you need?" choice sets the per-player asked flag; other choices leave
        // it alone.
        ctx?.Game?.SkillCheckMemory?.MarkResolved(AskedKey(sel.PlayerId));
    }

    // Only WackyGizmo is accepted, only while the invention is incomplete and
    // only up to the remaining quota (0-3). Anything else speaks a line.
    public bool AcceptsOffer(string playerId, string objectId, string itemId, int qty)
    {
        if (objectId != ObjectId) return false;
        var memory = ctx?.Game?.SkillCheckMemory;
        // Without memory, progress cannot be tracked, so every offer is declined silently.
        if (memory == null) return false;
        if (InventionDone(memory))
        {
            SpeakReaction(RefuseDoneLineKey, playerId);
            return false;
        }
        if (itemId != GizmoItemId)
        {
            SpeakReaction(RefuseWrongLineKey, playerId);
            return false;
        }
        // For example, with 1 delivered, remaining is 2: an offer of 2 is accepted and an offer of
        // 3 is refused.
        int remaining = RequiredGizmos - GizmosDelivered(memory);
        if (qty > remaining)
        {
            SpeakReaction(RefuseExtraLineKey, playerId);
            return false;
        }
        return true;
    }

    /// Marks each given gizmo as delivered and completes the invention on the third.
    internal void HandleItemGiven(string playerId, string objectId, string itemId, int qty)
    {
        var context = ctx;
        // Recheck here because gives can land without passing AcceptsOffer; a late give after
        // completion is ignored.
        if (context == null || objectId != ObjectId || itemId != GizmoItemId) return;
        var memory = context.Game?.SkillCheckMemory;
        if (memory == null || InventionDone(memory)) return;

        int before = GizmosDelivered(memory);
        // Indices continue from the current count, so with 1 delivered and qty 2 the keys 1 and 2
        // are added. A qty of 0 or less adds nothing.
        for (int i = 0; i < qty; i++)
            memory.MarkResolved(GizmoDeliveredKey(before + i)); // newly-delivered only

        // Recounted after marking rather than computed as before plus qty.
        int delivered = GizmosDelivered(memory);
        Debug.Log($"[LabyrinthProfessorNukeNpc] {playerId} delivered {qty} gizmo(s) — {delivered}/{RequiredGizmos}");

        if (delivered < RequiredGizmos)
        {
            SpeakReaction(ThanksPartialLineKey, playerId);
            return;
        }

        // Complete BEFORE the build cutscene so a fast re-trigger cannot
        // double-grant.
        memory.MarkResolved(DoneKey);
        GrantReward(playerId);
        Debug.Log($"[LabyrinthProfessorNukeNpc] Invention complete — {playerId} received {RewardItemId}");

        // Completion bubble, then the build cutscene plays.
        ctx?.DialogueManager?.ShowNpcReactionLine(
            ReactionDialogueId, ObjectId, NameKey, CompleteLineKey, playerId, null, false);
        // The cutscene needs a runner; when Game is null the reward is still granted and only the
        // cutscene is skipped.
        context.Game?.StartCoroutine(PlayInventionSequence(context));
    }

    IEnumerator PlayInventionSequence(GridExplorationContext context)
    {
        // Let any open speech bubble finish first so the cutscene's own line is
        // the last thing the player sees.
        yield return new WaitUntil(() =>
            context.DialogueManager == null || !context.DialogueManager.IsNpcObjectInDialogue(ObjectId));

        yield return ScriptedDialogueSequence.Play(
            new List<string>(BuildLineKeys),
            context,
            NameKey,
            focusWorldPosition: null,
            delayPerLine: 0f,
            speakerRoomObjectId: ObjectId);
    }

    void SpeakReaction(string lineKey, string playerId)
    {
        ctx?.DialogueManager?.ShowNpcReactionLine(
            ReactionDialogueId, ObjectId, NameKey, lineKey, playerId);
    }

    void GrantReward(string playerId)
    {
        EventEffectResolver effects = ctx?.SessionControllers?.EventEffectResolver;
        if (effects == null)
        {
            Debug.LogWarning($"[LabyrinthProfessorNukeNpc] No effect resolver — reward grant dropped");
            return;
        }
        effects.ApplyEffects(new List<EventEffect>
        {
            new() { effect = EventEffectKind.GiveItem, itemId = RewardItemId },
        }, sourceObjectId: ObjectId, stepperPlayerId: playerId);
    }
}
