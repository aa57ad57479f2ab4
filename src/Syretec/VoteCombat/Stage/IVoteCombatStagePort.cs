using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    // IStageOperation (a load step polled by the caller: wait for IsDone, then read Succeeded,
    // and Error when it failed) is declared once, in VoteCombatStageRequests.cs.

    /// <summary>
    /// Everything the adapter asks of the host - the dungeon's guards, fade and debug log, and the
    /// engine's own loader front door.
    /// </summary>
    public interface IVoteCombatStagePort
    {
        /// <summary>
        /// The dungeon's "is it safe to throw right now" check. Empty when it may proceed;
        /// otherwise the reason in words.
        /// </summary>
        string EvaluateGuards();

        /// <summary>Fullscreen black; resolves once fully covered.</summary>
        IEnumerator Cover(float seconds);

        /// <summary>Un-cover.</summary>
        IEnumerator Uncover(float seconds);

        void LogMemory(string context);

        /// <summary>True while the dungeon's own sequence still holds the standing backdrop.</summary>
        bool IsBackdropBusy { get; }

        void HideBackdrop();

        void RestoreBackdrop();

        IStageOperation BeginEnvironmentLoad(string stageKey);
        void UnloadEnvironment();

        IStageOperation BeginArenaBuild(RoomData shell);
        void DestroyArena();

        IStageOperation BeginSpawn(IReadOnlyList<StageCombatant> combatants, string encounterSeed);
        void DespawnAll();

        IStageOperation BeginLootPile(LootPileSnapshot initial);
        void RemoveLootPile();

        bool CreateStageCamera();
        void DestroyStageCamera();
        void SetSceneCameraActive(bool active);

        void ReleaseCaches();
        IEnumerator UnloadUnusedAssetsIfTelevision();
    }

    /// <summary>
    /// Why combat fell back from the staged view; None means it did not.
    /// </summary>
    public enum StageFallbackReason
    {
        None,
        GuardFailed,
        LoadTimedOut,
        LoadFailed,
        Forced,
        Superseded,
    }

    /// <summary>
    /// Setup steps in the order they are taken, so teardown can undo only the steps that were
    /// reached.
    /// </summary>
    public enum VoteCombatStageStep
    {
        Covered,
        BackdropHidden,
        EnvironmentLoading,
        ArenaBuilt,
        Spawned,
        LootPlaced,
        StageCamera,
        SceneCameraOff,
    }
}
