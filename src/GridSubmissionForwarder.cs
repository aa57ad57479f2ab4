using System;
using System.Collections.Generic;

/// <summary>
/// Grid dependencies for intent envelopes, assigned by the host. Intent kinds: the grid verbs
/// (chat, cinematic and the player-controller verbs). See SubmissionResolver.
/// </summary>
public sealed class GridDeps
{
    /// <summary>Receives a grid verb as (playerId, kind, data).</summary>
    public Action<string, string, Dictionary<string, object>> GridVerbHandler { get; set; }
}

/// <summary>
/// Forwards grid verb envelopes from room.submissions.intents to the grid, which owns their
/// outcome; like the other forwarded kinds, no intent result is recorded for them here.
/// </summary>
public class GridSubmissionForwarder
{
    /// <summary>
    /// The verb kinds the grid answers: the exploration phase's chat and cinematic verbs, and the
    /// player controller's verbs.
    /// </summary>
    internal static readonly string[] VerbKinds =
    {
        "chat",
        "cinematic",
        "interact",
        "improvise",
        "help",
        "endTurn",
        "action",
        "disengage",
        "dropItem",
        "leaveObject",
        "takeItem",
        "placeItem",
        "giveItem",
        "moveCompanion",
        "companionFollow",
        "hide",
    };

    /// <summary>Assigned grid dependencies.</summary>
    internal GridDeps Deps { get; set; } = new GridDeps();

    internal void RegisterIntentKinds(Dictionary<string, Action<SubmissionResolver.IntentContext, string, string, object>> registry)
    {
        foreach (string kind in VerbKinds)
        {
            // The handler is read at dispatch time, so assigning it after Start() still takes
            // effect.
            registry[kind] = (ctx, playerId, pushId, data) =>
                Deps?.GridVerbHandler?.Invoke(playerId, kind, data as Dictionary<string, object>);
        }
    }
}
