using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Per-request defaults the app injects into every functions call via
/// <see cref="FirebaseFunctionsCommunicator.DefaultExtraCallData"/>. They come from the
/// local settings.
/// </summary>
public static class AIRequestDefaults
{
    /// <summary>
    /// Wire field names; the receiving side reads these exact keys.
    /// </summary>
    public const string ContentRatingField = "contentRating";
    public const string LocaleField = "locale";

    /// <summary>
    /// Snapshot of the current defaults. Values are read per call — the player can
    /// change a setting mid-run — so this is not asset-baked config.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Current() => new Dictionary<string, object>
    {
        [ContentRatingField] = GameSettings.ContentRating.ToWireValue(),
        [LocaleField] = GameSettings.Language.ToCode(),
    };

    /// <summary>
    /// Wires the defaults into every functions call, before any scene loads, for the app lifetime.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Register()
    {
        // A method group, not a value: Current runs again on each call, so a setting changed
        // mid-run reaches the next request.
        FirebaseFunctionsCommunicator.DefaultExtraCallData = Current;
    }
}
