/*
 * Steps physics by hand on each fixed tick when the simulation mode is Script. It advances
 * fixedDeltaTime times the modifier as whole steps plus one remainder step, so 2.45 gives two full
 * steps and then a 0.45 step.
 */
using UnityEngine;

public class PhysicsManager : MonoBehaviour
{
    [Header("Simulation Settings")]
    [Tooltip("1.0 = Normal, 2.0 = Double Speed, 0.5 = Half Speed")]
    public float physicsSpeedModifier = 2.45f;

    void FixedUpdate()
    {
        if (Physics.simulationMode != SimulationMode.Script) return;

        float fixedDelta = Time.fixedDeltaTime;
        float timeToSimulate = fixedDelta * physicsSpeedModifier;

        while (timeToSimulate >= fixedDelta)
        {
            Physics.Simulate(fixedDelta);
            timeToSimulate -= fixedDelta;
        }

        if (timeToSimulate > 0)
        {
            Physics.Simulate(timeToSimulate);
        }
    }
}
