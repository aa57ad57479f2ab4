/*
 * Turns an action ID into a ResolvedActionChoreography: the response names to fire on the
 * performer and on the targets before and after impact, plus the two delays around impact. Lookup
 * checks the character-specific entries first and falls back to sharedEntries, matching IDs
 * exactly. A performer response is derived from defaultPerformerResponse in two cases: when no
 * entry matches, or when an entry leaves its before-impact performer list empty. The ".default"
 * part is swapped for the lower-cased action ID, and that name is kept only if the
 * ResponseEventsHandler has a config for it. Timing comes from the matching entry, or else from
 * defaultTiming.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActionChoreographyMap : MonoBehaviour
{
    /// <summary>
    /// Seed values for the field initializers of ActionChoreographyTiming. A change here only
    /// reaches timing objects constructed afterwards.
    /// </summary>
    public static float DEFAULT_PRE_IMPACT_DELAY = 0.5f;
    public static float DEFAULT_POST_IMPACT_DELAY = 0.3f;

    /// <summary>
    /// With a matching entry, the target list and the whole after-impact group are taken from it as
    /// they are. Only an empty before-impact performer list is filled by the convention lookup.
    /// Without an entry, the performer gets the convention or default response, the targets get
    /// nothing, and after-impact is empty. Example: no entry for "Fireball" with the default
    /// "action.attack.default" yields ["action.attack.fireball"] if the handler has that config,
    /// else ["action.attack.default"].
    /// </summary>
    public ResolvedActionChoreography Resolve(string actionId, ResponseEventsHandler responseHandler)
    {
        ActionChoreographyEntry entry = FindEntry(actionId);

        ChoreographyResponses beforeImpact;
        ChoreographyResponses afterImpact;
        float preDelay, postDelay;

        if (entry != null)
        {
            // An entry that authors only target or after-impact responses still gets a performer
            // response this way.
            var performerBefore = entry.beforeImpact.responsesOnPerformer.Count > 0
                ? entry.beforeImpact.responsesOnPerformer
                : ResolveDefaultPerformerResponses(actionId, responseHandler);
            // The result holds the entry's own List instances, not copies, so changing the
            // resolved lists changes the entry.
            beforeImpact = new ChoreographyResponses(performerBefore, entry.beforeImpact.responsesOnTargets);
            afterImpact = new ChoreographyResponses(entry.afterImpact.responsesOnPerformer, entry.afterImpact.responsesOnTargets);
        }
        else
        {
            beforeImpact = new ChoreographyResponses(
                ResolveDefaultPerformerResponses(actionId, responseHandler),
                new List<string>());
            afterImpact = ChoreographyResponses.Empty;
        }

        // Entry timing replaces defaultTiming as a whole; there is no per-field fallback to the
        // defaults.
        preDelay = entry != null ? entry.timing.timeUntilImpact : defaultTiming.timeUntilImpact;
        postDelay = entry != null ? entry.timing.timeAfterImpact : defaultTiming.timeAfterImpact;

        return new ResolvedActionChoreography(beforeImpact, afterImpact, preDelay, postDelay);
    }

    /// <summary>
    /// Needs no action ID or handler. It always yields the plain default performer response, no
    /// targets, no after-impact responses and default timing.
    /// </summary>
    public ResolvedActionChoreography ResolveDefault()
    {
        return new ResolvedActionChoreography(
            new ChoreographyResponses(new List<string> { defaultPerformerResponse }, new List<string>()),
            ChoreographyResponses.Empty,
            defaultTiming.timeUntilImpact,
            defaultTiming.timeAfterImpact
        );
    }

    public bool HasEntryFor(string actionId)
    {
        return FindEntry(actionId) != null;
    }

    /// <summary>
    /// The convention-derived performer response name for an action, or null when the action
    /// ID is empty: the default performer response with its <c>.default</c> part replaced by
    /// the lower-cased action ID.
    /// </summary>
    public string ConventionResponseNameFor(string actionId)
    {
        if (string.IsNullOrEmpty(actionId))
        {
            return null;
        }

        // Replace swaps every occurrence of ".default", and ToLower uses the current culture.
        // "Defend" becomes "action.attack.defend"; if the default name has no ".default", the name
        // comes back unchanged.
        return defaultPerformerResponse.Replace(".default", "." + actionId.ToLower());
    }

    /// <summary>
    /// Whether an action reads as authored: a choreography entry, or a convention response
    /// the response handler actually has.
    /// </summary>
    public bool HasChoreographyFor(string actionId, ResponseEventsHandler responseHandler)
    {
        if (HasEntryFor(actionId))
        {
            return true;
        }

        string convention = ConventionResponseNameFor(actionId);
        // This tests the same name ResolveDefaultPerformerResponses would pick. True on this
        // branch means Resolve would use the action-specific response rather than the plain
        // default.
        return convention != null
               && responseHandler != null
               && responseHandler.TryGettingResponseConfigByName(convention) != null;
    }


    /// <summary>
    /// Searched only when entries has no match for the ID.
    /// </summary>
    [SerializeField]
    [Tooltip("Shared choreography from the base prefab. Matched by action ID. Overridden by Action Entries when both match.")]
    private List<ActionChoreographyEntry> sharedEntries = new();

    [SerializeField]
    [Tooltip("Character-specific choreography. Matched by action ID. Multiple action IDs can share a single entry. Takes precedence over Shared Entries.")]
    private List<ActionChoreographyEntry> entries = new();

    /// <summary>
    /// Used whenever no entry matches, and always by ResolveDefault.
    /// </summary>
    [SerializeField]
    private ActionChoreographyTiming defaultTiming = new();

    /// <summary>
    /// Needs to contain ".default" for action-specific names to differ from it; otherwise every
    /// derived name equals this string.
    /// </summary>
    [SerializeField]
    private string defaultPerformerResponse = "action.attack.default";

    private ActionChoreographyEntry FindEntry(string actionId)
    {
        // A null or empty ID never matches, even an entry that lists an empty ID.
        if (string.IsNullOrEmpty(actionId))
        {
            return null;
        }

        // The ?? operator gives entries precedence: sharedEntries is searched only when entries
        // yields null.
        return FindEntryInList(entries, actionId) ?? FindEntryInList(sharedEntries, actionId);
    }

    private ActionChoreographyEntry FindEntryInList(List<ActionChoreographyEntry> list, string actionId)
    {
        if (list == null)
        {
            return null;
        }

        // Entries are scanned in list order and the first one naming the ID wins, so a duplicate
        // ID in a later entry of the same list is ignored.
        foreach (var entry in list)
        {
            if (entry.actionIds == null)
            {
                continue;
            }

            foreach (var id in entry.actionIds)
            {
                // Ordinal comparison is case-sensitive: "defend" does not match "Defend", unlike
                // the lower-cased convention name.
                if (!string.IsNullOrEmpty(id) && string.Equals(id, actionId, StringComparison.Ordinal))
                {
                    return entry;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same naming rule as ConventionResponseNameFor, but keeps the derived name only when
    /// the handler returns a config for it. A missing handler or empty ID falls through to the
    /// default. Each call returns a new single-element list.
    /// </summary>
    private List<string> ResolveDefaultPerformerResponses(string actionId, ResponseEventsHandler responseHandler)
    {
        if (responseHandler != null && !string.IsNullOrEmpty(actionId))
        {
            string actionSpecificResponse = defaultPerformerResponse.Replace(".default", "." + actionId.ToLower());
            var responseConfig = responseHandler.TryGettingResponseConfigByName(actionSpecificResponse);
            if (responseConfig != null)
            {
                return new List<string> { actionSpecificResponse };
            }
        }

        return new List<string> { defaultPerformerResponse };
    }
}

[Serializable]
public class ActionChoreographyEntry
{
    [Tooltip("Action IDs that should use this choreography (e.g. 'Defend', 'Protect').")]
    public List<string> actionIds = new();

    public ActionChoreographyTiming timing = new();

    [Tooltip("Responses triggered before gameplay resolves (wind-up, casting VFX, projectile launch).")]
    public ActionChoreographyResponseGroup beforeImpact = new();

    [Tooltip("Responses triggered after gameplay resolves (hit VFX, explosions, target reactions).")]
    public ActionChoreographyResponseGroup afterImpact = new();
}

[Serializable]
public class ActionChoreographyResponseGroup
{
    [Tooltip("Responses to play on the performing character.")]
    public List<string> responsesOnPerformer = new();

    [Tooltip("Responses to play on each target character.")]
    public List<string> responsesOnTargets = new();
}

[Serializable]
public class ActionChoreographyTiming
{
    [Tooltip("Seconds to wait after before-impact responses fire, before gameplay impact resolves.")]
    public float timeUntilImpact = ActionChoreographyMap.DEFAULT_PRE_IMPACT_DELAY;

    [Tooltip("Seconds to wait after after-impact responses fire, before moving on.")]
    public float timeAfterImpact = ActionChoreographyMap.DEFAULT_POST_IMPACT_DELAY;
}

/// <summary>
/// The constructor swaps null lists for empty ones, but default(ChoreographyResponses) still has
/// null lists, which HasAnyResponses tolerates.
/// </summary>
public readonly struct ChoreographyResponses
{
    public readonly List<string> ResponsesOnPerformer;
    public readonly List<string> ResponsesOnTargets;

    public ChoreographyResponses(List<string> responsesOnPerformer, List<string> responsesOnTargets)
    {
        ResponsesOnPerformer = responsesOnPerformer ?? new List<string>();
        ResponsesOnTargets = responsesOnTargets ?? new List<string>();
    }

    /// <summary>
    /// Builds new lists on each access, so no two results share them.
    /// </summary>
    public static ChoreographyResponses Empty => new(new List<string>(), new List<string>());
    public bool HasAnyResponses => (ResponsesOnPerformer != null && ResponsesOnPerformer.Count > 0) ||
                                   (ResponsesOnTargets != null && ResponsesOnTargets.Count > 0);
}

/// <summary>
/// Immutable result of Resolve and ResolveDefault: responses before and after impact, plus the
/// delays that follow each group.
/// </summary>
public readonly struct ResolvedActionChoreography
{
    public readonly ChoreographyResponses BeforeImpact;
    public readonly ChoreographyResponses AfterImpact;
    public readonly float PreImpactDelay;
    public readonly float PostImpactDelay;

    public ResolvedActionChoreography(
        ChoreographyResponses beforeImpact,
        ChoreographyResponses afterImpact,
        float preImpactDelay,
        float postImpactDelay)
    {
        BeforeImpact = beforeImpact;
        AfterImpact = afterImpact;
        PreImpactDelay = preImpactDelay;
        PostImpactDelay = postImpactDelay;
    }
}
