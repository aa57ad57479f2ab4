using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rolls dice to chosen faces. The launched dice are simulated ahead with the physics engine until
/// they rest, every step recorded; each die then replays its own recorded flight, with its mesh
/// turned inside the body so the wanted face ends on top (<see cref="DeterministicDice"/> does the
/// replay and the correction). The flight is real physics; only the number is chosen.
/// </summary>
public class DeterministicDiceRoller : MonoBehaviour
{
    [Tooltip("Largest spin, in radians per second on each axis, given to a launched die.")]
    [SerializeField] private float maxTorque = 20f;
    [Tooltip("Physics steps simulated at most before a roll is given up as unsettled.")]
    [SerializeField] private int maxSimulationSteps = 1000;

    /// <summary>Set to roll <see cref="SetDiceForThisRoll"/>'s dice to <see cref="wantedRoll"/> on the next frame.</summary>
    public bool rollDice;

    /// <summary>The face each die should show, by index of the dice for this roll.</summary>
    public List<int> wantedRoll = new List<int>();

    /// <summary>The throw velocity every launched die gets (set by the launcher before a launch).</summary>
    public Vector3 LaunchVelocity { get; set; }

    private readonly List<DeterministicDice> diceForThisRoll = new List<DeterministicDice>();

    public void SetDiceForThisRoll(List<DeterministicDice> dice)
    {
        diceForThisRoll.Clear();
        if (dice != null) diceForThisRoll.AddRange(dice);
    }

    /// <summary>Throws the die with <see cref="LaunchVelocity"/>.</summary>
    public void ApplyLaunchVelocity(DeterministicDice dice)
    {
        Rigidbody body = dice != null ? dice.myRigidbody : null;
        if (body == null) return;
        body.isKinematic = false;
        body.useGravity = true;
        body.linearVelocity = LaunchVelocity;
    }

    /// <summary>Gives the die a random spin.</summary>
    public void UseTorque(DeterministicDice dice)
    {
        Rigidbody body = dice != null ? dice.myRigidbody : null;
        if (body == null) return;
        body.angularVelocity = new Vector3(
            UnityEngine.Random.Range(-maxTorque, maxTorque),
            UnityEngine.Random.Range(-maxTorque, maxTorque),
            UnityEngine.Random.Range(-maxTorque, maxTorque));
    }

    private void Update()
    {
        if (!rollDice) return;
        rollDice = false;

        var dice = new List<DeterministicDice>();
        var faces = new List<int>();
        for (int i = 0; i < diceForThisRoll.Count; i++)
        {
            DeterministicDice die = diceForThisRoll[i];
            if (die == null) continue;
            // A die without a wanted value lands on whatever physics gives it.
            dice.Add(die);
            faces.Add(i < wantedRoll.Count ? wantedRoll[i] : 0);
            ApplyLaunchVelocity(die);
            UseTorque(die);
        }

        float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
        PhysicsManager physics = FindAnyObjectByType<PhysicsManager>();
        float replaySpeed = (physics != null ? physics.physicsSpeedModifier : 1f) / step;
        SimulateLaunched(dice, faces, step, replaySpeed, maxSimulationSteps);
    }

    /// <summary>
    /// Simulates already-launched dice until all rest (at most <paramref name="maxSteps"/> steps of
    /// <paramref name="step"/> seconds), then hands each die its recorded flight to replay at
    /// <paramref name="replaySpeed"/> recorded steps a second, landing on its face from
    /// <paramref name="faces"/> (a face of 0 or less keeps the simulated one).
    /// <paramref name="onPreStep"/> runs before every step. Returns false when the dice did not all
    /// rest in time: they are put back at their launch pose and velocities and nothing is replayed.
    /// </summary>
    public static bool SimulateLaunched(
        IReadOnlyList<DeterministicDice> dice,
        IReadOnlyList<int> faces,
        float step,
        float replaySpeed,
        int maxSteps,
        Action onPreStep = null)
    {
        if (dice == null || dice.Count == 0 || step <= 0f || maxSteps <= 0) return false;

        int count = dice.Count;
        var startPositions = new Vector3[count];
        var startRotations = new Quaternion[count];
        var startVelocities = new Vector3[count];
        var startSpins = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            DeterministicDice die = dice[i];
            if (die == null) continue;
            startPositions[i] = die.transform.position;
            startRotations[i] = die.transform.rotation;
            if (die.myRigidbody != null)
            {
                startVelocities[i] = die.myRigidbody.linearVelocity;
                startSpins[i] = die.myRigidbody.angularVelocity;
            }
            die.StartRecording();
            die.RecordFrame(die.transform.position, die.transform.eulerAngles);
        }

        // The scene is stepped by hand for the look-ahead; the previous mode is restored after.
        SimulationMode previousMode = Physics.simulationMode;
        Physics.simulationMode = SimulationMode.Script;
        int steps = 0;
        bool allResting = false;
        try
        {
            while (steps < maxSteps)
            {
                onPreStep?.Invoke();
                Physics.Simulate(step);
                steps++;
                allResting = true;
                for (int i = 0; i < count; i++)
                {
                    DeterministicDice die = dice[i];
                    if (die == null) continue;
                    die.RecordFrame(die.transform.position, die.transform.eulerAngles);
                    if (die.myRigidbody != null && !die.myRigidbody.IsSleeping()) allResting = false;
                }
                if (allResting) break;
            }
        }
        finally
        {
            Physics.simulationMode = previousMode;
        }

        if (!allResting)
        {
            for (int i = 0; i < count; i++)
            {
                DeterministicDice die = dice[i];
                if (die == null) continue;
                die.transform.SetPositionAndRotation(startPositions[i], startRotations[i]);
                if (die.myRigidbody != null)
                {
                    die.myRigidbody.linearVelocity = startVelocities[i];
                    die.myRigidbody.angularVelocity = startSpins[i];
                }
                // Drops the recording: an empty recording never starts a replay.
                die.StartRecording();
                die.FinishRecordingAndPlayback(0, replaySpeed, 0, 0);
            }
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            DeterministicDice die = dice[i];
            if (die == null) continue;
            int simulatedFace = die.ReadTopFace();
            int wantedFace = faces != null && i < faces.Count && faces[i] > 0 ? faces[i] : simulatedFace;
            // The body is held still while the recording drives it, and handed back to physics at
            // its resting pose once the replay lands.
            Rigidbody body = die.myRigidbody;
            bool wasKinematic = body != null && body.isKinematic;
            if (body != null) body.isKinematic = true;
            die.FinishRecordingAndPlayback(steps, replaySpeed, wantedFace, simulatedFace,
                () => { if (body != null) body.isKinematic = wasKinematic; });
        }
        return true;
    }
}
