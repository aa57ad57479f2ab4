/*
 * Collects the child ResponseEventConfig components into a lookup keyed by GameObject name when
 * play mode starts, asks the VFX addressable service to preload their VFX keys, and then sends
 * activation requests by name to the matching config. Each lookup prefers a "<name>.override"
 * config over the plain name. A request with no matching config that ends in ".sequencer.reset"
 * instead restores the initial values of the base "<name>.sequencer" config's players.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using System.Collections.Generic;
using DG.Tweening;
using MoreMountains.Feedbacks;
using System;
using UnityEngine.Playables;
using Syretec;
using Sirenix.Utilities;

[ExecuteAlways]
public class ResponseEventsHandler : MonoBehaviour
{
    /// <summary>
    /// Keys are GameObject names compared case-insensitively, so "A_Punch" and "a_punch" count as
    /// the same response.
    /// </summary>
    public Dictionary<string, ResponseEventConfig> responseConfigDict = new Dictionary<string, ResponseEventConfig>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        // With ExecuteAlways, Awake also runs in edit mode; this guard keeps the editor from
        // filling the lookup or starting preloads.
        if (Application.isPlaying)
        {
            var responseConfigs = GetComponentsInChildren<ResponseEventConfig>(true);

            foreach (var responseConfig in responseConfigs)
            {
                string responseKey = responseConfig.gameObject.name;
                // The first config in GetComponentsInChildren order keeps the name; later ones are
                // logged and can't be reached by that name.
                if (!responseConfigDict.ContainsKey(responseKey))
                {
                    responseConfigDict.Add(responseKey, responseConfig);
                }
                else
                {
                    Debug.LogWarning("Duplicate response found with name: '" + responseKey + "', on gameobject: " + gameObject.name + ".", gameObject);
                }
            }

            WarmResponseVfxKeys(responseConfigs);
        }
    }

    private void WarmResponseVfxKeys(ResponseEventConfig[] configs)
    {
        // The ordinal set removes duplicate VFX keys shared by several configs so each key is
        // requested once; unlike response names, it is case-sensitive.
        HashSet<string> vfxKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var config in configs)
        {
            config.CollectSpawnVfxKeys(vfxKeys);
        }

        // With no keys collected, the preload service is not called at all.
        if (vfxKeys.Count > 0)
        {
            VfxPrefabAddressableService.Instance.PreloadKeysAsync(vfxKeys);
        }
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (Application.isPlaying)
        {
        }
    }


    private void Update()
    {
    }

    /// <summary>
    /// For "A_Punch" this tries "A_Punch.override", then "A_Punch"; both lookups ignore case, and
    /// null means neither exists.
    /// </summary>
    public ResponseEventConfig TryGettingResponseConfigByName(string responseName)
    {
        // Prefer a character/party-level override (e.g. an enemy-specific
        // "A_Punch.override") over the shared library config of the same name, so
        // a response can be redefined without editing the shared configs.
        if (responseConfigDict.TryGetValue(responseName + ".override", out var overrideConfig))
        {
            return overrideConfig;
        }

        if (responseConfigDict.TryGetValue(responseName, out var config))
        {
            return config;
        }

        return null;
    }

    public bool ActivateResponse(string responseName)
    {
        var responseConfig = TryGettingResponseConfigByName(responseName);
        if (responseConfig != null)
        {
            responseConfig.Activate();
            return true;
        }
        else
        {
            // "<response>.sequencer.reset" is a convention for resetting the
            // "<response>.sequencer" response's animated sequencers to their initial
            // values. Support it so action data can reference a reset response directly.
            const string ResetSuffix = ".reset";

            // Only reached when no config has the full name itself. For "Slash.sequencer.reset",
            // removing the 6 characters of ".reset" leaves "Slash.sequencer", which goes through
            // the same override-first lookup. The suffix check is case-sensitive.
            if (responseName.EndsWith(".sequencer" + ResetSuffix))
            {
                var baseResponseConfig = TryGettingResponseConfigByName(responseName.Substring(0, responseName.Length - ResetSuffix.Length));
                if (baseResponseConfig != null)
                {
                    baseResponseConfig.TriggerRestoreInitialValuesOnMMFPlayers();

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// This overload has no ".sequencer.reset" fallback, so an unmatched name simply returns false.
    /// </summary>
    public bool ActivateResponse(string responseName, float intensityValue)
    {
        var responseConfig = TryGettingResponseConfigByName(responseName);
        if (responseConfig != null)
        {
            responseConfig.Activate(intensityValue);

            return true;
        }

        return false;
    }

    public bool ActivateResponse(string responseName, ActionTargetData actionTargets)
    {
        var responseConfig = TryGettingResponseConfigByName(responseName);
        if (responseConfig != null)
        {
            // Intensity is null, so each entry plays without an intensity value while the targets
            // place and feed the VFX feedbacks.
            responseConfig.Activate(null, actionTargets);

            return true;
        }
        else
        {
            // Same ".sequencer.reset" convention as the name-only overload above.
            const string ResetSuffix = ".reset";

            if (responseName.EndsWith(".sequencer" + ResetSuffix))
            {
                var baseResponseConfig = TryGettingResponseConfigByName(responseName.Substring(0, responseName.Length - ResetSuffix.Length));
                if (baseResponseConfig != null)
                {
                    baseResponseConfig.TriggerRestoreInitialValuesOnMMFPlayers();

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Null, empty and whitespace names are skipped, and the bool results are dropped, so unknown
    /// names fail silently.
    /// </summary>
    public void ActivateResponses(List<string> responsesList)
    {
        foreach (var response in responsesList)
        {
            if (!string.IsNullOrWhiteSpace(response))
            {
                ActivateResponse(response);
            }
        }
    }

    public void ActivateResponses(List<string> responsesList, ActionTargetData actionTargets)
    {
        foreach (var response in responsesList)
        {
            if (!string.IsNullOrWhiteSpace(response))
            {
                ActivateResponse(response, actionTargets);
            }
        }
    }

    public void ActivateResponses(List<string> responsesList, float intensityValue)
    {
        foreach (var response in responsesList)
        {
            if (!string.IsNullOrWhiteSpace(response))
            {
                ActivateResponse(response, intensityValue);
            }
        }
    }

}
