/*
 * Registers the audienceAllow and audienceRemove intent kinds: each handler takes the "key" from
 * the intent data, asks the matching AudienceDeps callback for a verdict with the player id and
 * key, and records the outcome on the context's patch through the resolver's AddIntentResult.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Intent kinds: audienceAllow / audienceRemove (answer desk). See SubmissionResolver.
/// </summary>
public sealed class AudienceDeps
{
    public Func<string, string, bool> Allow { get; set; }
    public Func<string, string, bool> Remove { get; set; }
    public Func<string, bool> VoteStands { get; set; }
}

public class AudienceSubmissionHandler
{
    private readonly SubmissionResolver core;
    internal AudienceDeps Deps { get; set; } = new AudienceDeps();

    internal AudienceSubmissionHandler(SubmissionResolver core)
    {
        this.core = core;
    }

    /// <summary>
    /// The lambdas read Deps when they run, not when they are registered, so callbacks assigned
    /// later still take effect.
    /// </summary>
    internal void RegisterIntentKinds(Dictionary<string, Action<SubmissionResolver.IntentContext, string, string, object>> registry)
    {
        // audienceAllow / audienceRemove (answer desk): the verdict callbacks decide
        // each request and the result is acked back to the submitting player.
        registry["audienceAllow"] = (ctx, playerId, pushId, data) =>
            Ack(ctx, playerId, pushId, data, "audienceAllow", Deps.Allow);
        registry["audienceRemove"] = (ctx, playerId, pushId, data) =>
            Ack(ctx, playerId, pushId, data, "audienceRemove", Deps.Remove);
    }

    internal bool VoteStands(string answerId)
    {
        // With no VoteStands callback set, every vote stands.
        return Deps.VoteStands?.Invoke(answerId) ?? true;
    }

    // ----- Intents -----

    private void Ack(SubmissionResolver.IntentContext ctx, string playerId, string pushId, object data,
                     string kind, Func<string, string, bool> verdict)
    {
        var key = (data as Dictionary<string, object>).GetString("key");
        // An empty or missing key, or an unset callback, gives a false verdict without invoking
        // anything.
        var verdictOk = !string.IsNullOrEmpty(key) && (verdict?.Invoke(playerId, key) ?? false);
        // A null key is recorded as "" so the result always carries a string.
        core.AddIntentResult(ctx.Patch, playerId, pushId, verdictOk, kind, key ?? "");
    }
}
