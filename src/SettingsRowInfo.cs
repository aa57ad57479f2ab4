using System.Collections.Generic;

/// <summary>
/// What the HUD lets the player see about a menu row.
/// </summary>
public static class SettingsRowInfo
{
    public const string CaptionNextGame = "settings.caption.nextGame";
    public const string CaptionNextTurn = "settings.caption.nextTurn";
    public const string CaptionNow = "settings.caption.now";

    private const string RowPrefix = "settings.";
    private const string HelpPrefix = "settings.help.";

    /// <summary>The plain-words help key for a row (<c>settings.turnLimit</c> → <c>settings.help.turnLimit</c>), or null for a key that is not a row's own.</summary>
    public static string HelpKey(string rowKey)
    {
        // Keys outside the settings prefix, and help keys themselves, have no help key, so a help
        // key never maps to another help key.
        if (string.IsNullOrEmpty(rowKey) || !rowKey.StartsWith(RowPrefix) || rowKey.StartsWith(HelpPrefix))
            return null;
        // Only the leading prefix is replaced; the rest of the key is kept as it is.
        return HelpPrefix + rowKey.Substring(RowPrefix.Length);
    }

    /// <summary>Which caption covers a row — when the change takes effect — or null if the row carries none.</summary>
    public static string CaptionKey(string rowKey)
    {
        // A null or unlisted key gives null, so such a row shows no caption.
        return rowKey != null && Captions.TryGetValue(rowKey, out string caption) ? caption : null;
    }

    /// <summary>The tab's title key.</summary>
    public static string TabKey(SettingsMenu.Tab tab)
    {
        // Any tab not listed, including Gameplay, falls back to the gameplay title.
        return tab switch
        {
            SettingsMenu.Tab.AudioVideo => "settings.tabs.audioVideo",
            SettingsMenu.Tab.Account => "settings.tabs.account",
            _ => "settings.tabs.gameplay",
        };
    }

    /// <summary>The plain-words sentence under the title.</summary>
    public static string TabSummaryKey(SettingsMenu.Tab tab)
    {
        return tab switch
        {
            SettingsMenu.Tab.AudioVideo => "settings.tabSummary.audioVideo",
            SettingsMenu.Tab.Account => "settings.tabSummary.account",
            _ => "settings.tabSummary.gameplay",
        };
    }

    /// <summary>The tab header's bottom line — when what it changes lands — or null for a tab that carries none.</summary>
    public static string TabCaptionKey(SettingsMenu.Tab tab)
    {
        // Only the audio/video tab has a header caption; its changes apply at once.
        return tab == SettingsMenu.Tab.AudioVideo ? CaptionNow : null;
    }

    /// <summary>Every caption key.</summary>
    public static IEnumerable<string> AllCaptionKeys => Captions.Values;

    /// <summary>
    /// Keys must match the localization keys the rows are created with, or the row gets no caption.
    /// </summary>
    private static readonly Dictionary<string, string> Captions = new Dictionary<string, string>
    {
        // Host settings: apply from the next game.
        ["settings.turnLimit"] = CaptionNextGame,
        ["settings.playerLimit"] = CaptionNextGame,
        ["settings.turnTimeLimit"] = CaptionNextGame,
        ["settings.randomEvents"] = CaptionNextGame,
        ["settings.enableCombat"] = CaptionNextGame,
        ["settings.enableDrawing"] = CaptionNextGame,
        ["settings.groupAnswers"] = CaptionNextGame,
        ["settings.playerGm"] = CaptionNextGame,

        // Host rating: applies from the next turn.
        ["settings.contentRating"] = CaptionNextTurn,

        // Local rows: apply now.
        ["settings.hideGameCode"] = CaptionNow,
        ["settings.language"] = CaptionNow,
        ["settings.musicVolume"] = CaptionNow,
        ["settings.sfxVolume"] = CaptionNow,
        ["settings.graphicsQuality"] = CaptionNow,
        ["settings.fullscreen"] = CaptionNow,
        ["settings.vsync"] = CaptionNow,
        ["settings.frameRateLimit"] = CaptionNow,
    };
}
