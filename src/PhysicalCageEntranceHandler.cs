using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets freshly launched dice pass through the physical cage's entrance wall.
/// <para>
/// Each newly launched die's colliders are told to ignore collisions with the wall collider so the die
/// slides straight through the entrance. The ignore is lifted again when the die's collider leaves the
/// trigger on this object, or after <see cref="IgnoreCollisionDurationSeconds"/> at the latest.
/// </para>
/// </summary>
public class PhysicalCageEntranceHandler : MonoBehaviour
{
    /// <summary>
    /// Upper limit in case a die never leaves the trigger, for example when it stops inside it.
    /// </summary>
    private const float IgnoreCollisionDurationSeconds = 0.25f;

    [SerializeField] private Collider entranceWallCollider;
    [SerializeField] private Collider entranceWallTriggerSensor;

    private readonly Dictionary<Collider, float> _awaitingTriggerExit = new Dictionary<Collider, float>();
    private readonly List<Collider> _expiredColliders = new List<Collider>();

    private void OnTriggerExit(Collider other)
    {
        // Only colliders registered at launch are restored; other objects leaving the trigger are
        // ignored.
        if (!_awaitingTriggerExit.ContainsKey(other))
            return;

        SetIgnored(other, false);
        _awaitingTriggerExit.Remove(other);
    }

    private void FixedUpdate()
    {
        if (_awaitingTriggerExit.Count == 0)
            return;

        _expiredColliders.Clear();

        // Expired keys are gathered into a list and removed afterwards, because a dictionary
        // cannot change while it is enumerated.
        foreach (KeyValuePair<Collider, float> pair in _awaitingTriggerExit)
        {
            Collider dieCollider = pair.Key;
            float expireTime = pair.Value;

            // Destroyed colliders are dropped too, so the map never keeps dead entries.
            if (dieCollider == null || Time.time >= expireTime)
            {
                SetIgnored(dieCollider, false);
                _expiredColliders.Add(dieCollider);
            }
        }

        for (int i = 0; i < _expiredColliders.Count; i++)
            _awaitingTriggerExit.Remove(_expiredColliders[i]);
    }

    // Makes the colliders of every launched die ignore the entrance wall collider, so each die slides
    // straight through the entrance wall without bouncing off it.
    public void NotifyDiceLaunched(IReadOnlyList<DeterministicDice> launchedDice)
    {
        if (launchedDice == null || launchedDice.Count == 0)
            return;

        for (int i = 0; i < launchedDice.Count; i++)
            NotifyDieLaunched(launchedDice[i]);
    }

    private void NotifyDieLaunched(DeterministicDice die)
    {
        if (die == null || entranceWallCollider == null)
            return;

        Rigidbody dieRigidbody = die.myRigidbody;
        if (dieRigidbody == null)
            return;

        Collider[] childColliders = die.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < childColliders.Length; i++)
        {
            Collider dieCollider = childColliders[i];
            // Skips colliders belonging to a nested rigidbody, so only the die's own body passes
            // through the wall.
            if (dieCollider == null || dieCollider.attachedRigidbody != dieRigidbody)
                continue;

            SetIgnored(dieCollider, true);
            // A die launched again restarts its timer, because the indexer overwrites the entry.
            _awaitingTriggerExit[dieCollider] = Time.time + IgnoreCollisionDurationSeconds;
        }
    }

    // Pair-specific, so other cage colliders keep normal behavior.
    private void SetIgnored(Collider dieCollider, bool ignored)
    {
        if (dieCollider == null || entranceWallCollider == null)
            return;

        Physics.IgnoreCollision(dieCollider, entranceWallCollider, ignored);
    }
}
