using System;
using System.Collections.Generic;
using DG.Tweening;
using MoreMountains.Feedbacks;
using Sirenix.OdinInspector;
using UnityEngine;
using Syretec;

/// <summary>
/// Holds the feedback players for one named response and, on activation, pushes this activation's
/// target context into every MMF_SpawnVfx feedback before any player fires.
/// </summary>
public class ResponseEventConfig : MonoBehaviour
{
    [Serializable]
    public class ResponseFeedbackEntry
    {
        public MMF_Player mmfPlayer;
        public bool clampIntensityValue = false;
        public float minimumIntensity = 0f;
        public float maximumIntensity;
        public bool callStopBeforePlay = false;

        /// <summary>
        /// A null intensity plays with the player's own defaults; a value is passed with the
        /// player's position and, when clamped, kept within minimum..maximum, e.g. 2.5 with range
        /// 0..1 plays at 1.
        /// </summary>
        public void Activate(float? intensityValue = null)
        {
            TriggerStopIfApplicable();

            if (intensityValue != null)
            {
                float finalIntensityValue = (float)intensityValue;
                if (clampIntensityValue)
                {
                    // maximumIntensity has no default, so with clamping on and it left at 0 every
                    // intensity ends up at 0 or below.
                    finalIntensityValue = Mathf.Clamp(finalIntensityValue, minimumIntensity, maximumIntensity);
                }
                mmfPlayer.PlayFeedbacks(mmfPlayer.transform.position, finalIntensityValue);
            }
            else
            {
                mmfPlayer.PlayFeedbacks();
            }
        }

        /// <summary>
        /// Stopping first restarts a feedback that is still running instead of layering a second
        /// play over it.
        /// </summary>
        private void TriggerStopIfApplicable()
        {
            if (!callStopBeforePlay)
                return;

            mmfPlayer.StopFeedbacks();
        }

        public void TriggerRestoreInitialValues()
        {
            mmfPlayer.RestoreInitialValues();
        }
    }

    public enum BelongsToCharacterType
    {
        Undefined,
        LocalCombatPlayer,
        CombatTeammate,
        Enemy
    }




    public List<ResponseFeedbackEntry> responseFeedbackEntries = new List<ResponseFeedbackEntry>();

    [Tooltip("GameObjects that represent the action's target position. When this response is activated with a runtime target (a combat action's aimed cell), each of these is moved to that target so target-aware MMF_SpawnVfx feedbacks (which read their assigned TargetTransform) spawn / fly there. When no runtime target is supplied (the Runtime Testing buttons, the loop tester, or any non-combat activation) they're left where they are — so you can position them by hand in the prefab and preview an impact/projectile without entering combat.")]
    public List<GameObject> actionTargetPositionalGameObjects = new List<GameObject>();

    // Collected per activation from actionTargets; reused to avoid a per-activate allocation.
    private readonly List<Vector3> targetPositionBuffer = new List<Vector3>();

    [Header("Settings")]
    private float runtimeTestingLoopDuration = 2f;
    private float runtimeTestingIntensity = 1f;

    private void Start()
    {

    }

    /// <summary>
    /// Context must be pushed before the loop below, because spawn feedbacks read it when they
    /// play; with default targets nothing is moved.
    /// </summary>
    public void Activate(float? intensityValue = null, ActionTargetData actionTargets = default)
    {
        // Re-park the action's target objects at the queued combat action's target before
        // feedbacks fire. No-op when not played in combat (no runtime target supplied).
        PositionActionTargetObjects(actionTargets.AimedPosition);

        // Feed the VFX spawn feedbacks their context for this activation — where the action
        // landed (impact targets + cells, used when they're assigned in "ActionTargetList"
        // mode) and which way the performer faces (projectile direction when assigned in
        // "PerformingCharacterFacing" mode) — before the feedback asset runs. Reused (never
        // reallocated) every activation so this stays cheap for per-frame loop testers.
        actionTargets.CollectTargetCharacterPositions(targetPositionBuffer);
        // The buffer is overwritten per activation, so feedbacks must not keep the list past this
        // activation.
        PushActionTargetPositionsToSpawnVfxFeedbacks(targetPositionBuffer);
        PushActionCellPositionsToSpawnVfxFeedbacks(actionTargets.AffectedCellPositions);
        PushPerformingCharacterFacingToSpawnVfxFeedbacks();

        // Fire all feedbacks in one pass; the intensity is passed through to each entry.
        foreach (ResponseFeedbackEntry entry in responseFeedbackEntries)
        {
            if (ShouldEntryActivate(entry))
            {
                entry.Activate(intensityValue);
            }
        }
    }

    public void PushActionTargetPositionsToSpawnVfxFeedbacks(IReadOnlyList<Vector3> recipientPositions)
    {
        foreach (MMF_SpawnVfx spawnVfx in EnumerateSpawnVfxFeedbacks())
        {
            spawnVfx.SetActionTargetPositions(recipientPositions);
        }
    }

    public void PushActionCellPositionsToSpawnVfxFeedbacks(IReadOnlyList<Vector3> cellPositions)
    {
        foreach (MMF_SpawnVfx spawnVfx in EnumerateSpawnVfxFeedbacks())
        {
            spawnVfx.SetActionCellPositions(cellPositions);
        }
    }

    public void PushPerformingCharacterFacingToSpawnVfxFeedbacks()
    {
        PushPerformingCharacterFacingToSpawnVfxFeedbacks(PerformingCharacterFacesRightward());
    }

    public void PushPerformingCharacterFacingToSpawnVfxFeedbacks(bool performingCharacterFacesRightward)
    {
        foreach (MMF_SpawnVfx spawnVfx in EnumerateSpawnVfxFeedbacks())
        {
            spawnVfx.SetPerformingCharacterFacesRightward(performingCharacterFacesRightward);
        }
    }

    private CharacterRepresentation performingCharacterRepresentation;
    private bool searchedForPerformingCharacterRepresentation;

    /// <summary>
    /// Rightward is the fallback when no CharacterRepresentation is found in the parents.
    /// </summary>
    public bool PerformingCharacterFacesRightward()
    {
        if (!searchedForPerformingCharacterRepresentation)
        {
            // The flag is set before the lookup so a null result is cached as well; a
            // representation added to the parents later will not be seen.
            searchedForPerformingCharacterRepresentation = true;
            // Looked up on demand (Activate / facing seeds, never per frame): the visual is an
            // authored child of the representation, so GetComponentInParent covers the common
            // prefab case. Cached (including a null result). The authored, sprite-flip-aware
            // intent; defaults to rightward when the performer has no rep.
            performingCharacterRepresentation = GetComponentInParent<CharacterRepresentation>(true);
        }

        return performingCharacterRepresentation == null || performingCharacterRepresentation.IsFacingRightward();
    }

    /// <summary>
    /// Every listed object moves to the same single point; null entries are skipped.
    /// </summary>
    public void PositionActionTargetObjects(Vector3? targetWorldPosition)
    {
        // No runtime target (RuntimeTestingLoop_Enable/Disable always pass none, plus any
        // non-combat activation): leave the objects where they are so Runtime Testing still
        // spawns wherever they're placed.
        if (!targetWorldPosition.HasValue)
        {
            return;
        }

        foreach (GameObject actionTargetObject in actionTargetPositionalGameObjects)
        {
            if (actionTargetObject != null)
            {
                actionTargetObject.transform.position = targetWorldPosition.Value;
            }
        }
    }

    #region Feedbacks Condition

    /// <summary>
    /// Every entry currently passes; this is the one hook for filtering entries in Activate.
    /// </summary>
    private bool ShouldEntryActivate(ResponseFeedbackEntry entry)
    {
        return true;
    }

    public void ManuallyActivate()
    {
        Activate();
    }

    public void ManuallyActivateWithIntensity(float intensityValue)
    {
        Activate(intensityValue);
    }

    #endregion

    #region Loop Tester 

    /// <summary>
    /// Fires once immediately, then again every loop duration until disabled; any earlier loop
    /// tween is killed first so two loops never run side by side.
    /// </summary>
    public void RuntimeTestingLoop_Enable()
    {
        runtimeTestingLoopEnabled = true;
        RuntimeTestingLoop_ProcessTriggeringFeedbacks();
        runtimeTestingLoopTween.Kill();
        runtimeTestingLoopTween = DOTween.Sequence()
            .AppendInterval(runtimeTestingLoopDuration)
            .AppendCallback(() => { RuntimeTestingLoop_ProcessTriggeringFeedbacks(); })
            .SetLoops(-1);
    }

    void RuntimeTestingLoop_ProcessTriggeringFeedbacks()
    {
        Activate(runtimeTestingIntensity);
    }

    public void RuntimeTestingLoop_Disable()
    {
        runtimeTestingLoopEnabled = false;
        runtimeTestingLoopTween.Kill();
    }

    #endregion

    #region Toolbox

    private bool runtimeTestingLoopEnabled;
    private Tween runtimeTestingLoopTween;

    public void TriggerRestoreInitialValuesOnMMFPlayers()
    {
        foreach (ResponseFeedbackEntry entry in responseFeedbackEntries)
        {
            entry.TriggerRestoreInitialValues();
        }
    }

    public void CollectSpawnVfxKeys(ICollection<string> keys)
    {
        foreach (MMF_SpawnVfx spawnVfx in EnumerateSpawnVfxFeedbacks())
        {
            // Empty keys spawn nothing — skip so they aren't counted in the preload status.
            if (!string.IsNullOrEmpty(spawnVfx.VfxKey))
            {
                keys.Add(spawnVfx.VfxKey);
            }
        }
    }

    /// <summary>
    /// Entries with no player or no feedback list are skipped, so callers never see a null entry.
    /// </summary>
    private IEnumerable<MMF_SpawnVfx> EnumerateSpawnVfxFeedbacks()
    {
        foreach (ResponseFeedbackEntry entry in responseFeedbackEntries)
        {
            if (entry?.mmfPlayer?.FeedbacksList == null)
            {
                continue;
            }

            foreach (MMF_Feedback feedback in entry.mmfPlayer.FeedbacksList)
            {
                if (feedback is MMF_SpawnVfx spawnVfx)
                {
                    yield return spawnVfx;
                }
            }
        }
    }

    #endregion
}
