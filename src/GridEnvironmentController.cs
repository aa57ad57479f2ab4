using UnityEngine;

/// <summary>
/// Wraps the EnvironmentManager3D singleton for the grid runtime: it owns the manager (reusing
/// a scene instance rather than duplicating), exposes it, and handles environment transitions
/// and unloads. The manager is located or created only when first needed.
/// </summary>
public class GridEnvironmentController
{
    EnvironmentManager3D manager;

    public EnvironmentManager3D Manager => manager;

    /// <summary>
    /// Returns the environment manager, locating an existing instance or creating one on demand.
    /// </summary>
    public EnvironmentManager3D Ensure()
    {
        if (manager != null)
        {
            return manager;
        }

        // An existing scene instance is reused before a new one is made, so the scene never holds
        // two managers.
        manager = Object.FindFirstObjectByType<EnvironmentManager3D>();
        if (manager == null)
        {
            GameObject go = new GameObject("EnvironmentManager3D");
            manager = go.AddComponent<EnvironmentManager3D>();
            Debug.Log("[GridEnvironmentController] Created EnvironmentManager3D (not found in scene)");
        }
        return manager;
    }

    public void TransitionToEnvironment(string environmentId)
    {
        // Transitioning creates the manager on first use if none exists yet.
        Ensure().TransitionToEnvironment(new EnvironmentTransitionSpec { EnvironmentId = environmentId });
    }

    public void UnloadEnvironment()
    {
        // Unloading never creates a manager, so unloading before any environment was loaded does
        // nothing.
        if (manager != null)
        {
            manager.UnloadEnvironment();
        }
    }
}
