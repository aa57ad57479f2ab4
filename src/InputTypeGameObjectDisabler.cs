/*
 * Switches objects on or off depending on whether the latest input device type reported by
 * RewiredInputHandler equals the configured one. Start subscribes to the handler's change event
 * and applies the current type immediately. OnDestroy removes the subscription. The target scope
 * decides whether this GameObject toggles itself or only toggles a list of other objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class InputTypeGameObjectDisabler : MonoBehaviour
{
    /// <summary>
    /// Targets are active only while the latest input type equals this value. Every other type
    /// deactivates them.
    /// </summary>
    [SerializeField] private RewiredInputHandler.InputDeviceTypes enabledForInputType = RewiredInputHandler.InputDeviceTypes.Joystick;

    private enum TargetScope
    {
        OnlyThisGameObject = 0,
        CustomTargetGameObjects = 1,
    }

    [SerializeField] private TargetScope targetScope;

    [SerializeField] private List<GameObject> targetGameObjects = new List<GameObject>();

    private void Start()
    {
        if (RewiredInputHandler.Instance != null)
        {
            RewiredInputHandler.Instance.OnLatestInputTypeChanged += OnLatestInputTypeChanged;
            ApplyStateForInputType(RewiredInputHandler.Instance.LatestInputType);
            return;
        }

        // Nothing is subscribed in this case, so the targets keep whatever active state the scene
        // gave them.
        Debug.LogError("[InputTypeGameObjectDisabler] RewiredInputHandler.Instance not found. Unable to subscribe to input-type changes for: " + gameObject.name);
    }
    private void OnDestroy()
    {
        if (RewiredInputHandler.Instance != null)
        {
            RewiredInputHandler.Instance.OnLatestInputTypeChanged -= OnLatestInputTypeChanged;
        }
    }

    private void OnLatestInputTypeChanged(RewiredInputHandler.InputDeviceTypes inputDeviceType)
    {
        ApplyStateForInputType(inputDeviceType);
    }

    private void ApplyStateForInputType(RewiredInputHandler.InputDeviceTypes inputDeviceType)
    {
        SetTargetsActive(inputDeviceType == enabledForInputType);
    }

    private void SetTargetsActive(bool active)
    {
        switch (targetScope)
        {
            case TargetScope.OnlyThisGameObject:
                // The subscription is made in Start and removed only in OnDestroy, so it survives
                // this object being deactivated and can switch it back on later.
                gameObject.SetActive(active);
                break;
            case TargetScope.CustomTargetGameObjects:
                // A missing or empty list toggles nothing.
                if (targetGameObjects == null || targetGameObjects.Count == 0)
                {
                    break;
                }

                for (int i = 0; i < targetGameObjects.Count; i++)
                {
                    GameObject target = targetGameObjects[i];
                    // Unassigned or destroyed entries are skipped, and the rest are still toggled.
                    if (target == null)
                    {
                        continue;
                    }
                    target.SetActive(active);
                }
                break;
        }
    }
}
