using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Bubble display for the client-authored "chat" room intent: no modal interruption, the
/// world keeps running behind the text. Text is whitespace-collapsed and capped at
/// MaxMessageLength characters, and each player is rate-limited.
/// </summary>
public class GridChatController
{
    internal const int MaxMessageLength = 50;
    internal const float MinSecondsBetweenMessages = 1f;

    readonly Action<string, string> say;
    Func<string, bool> isPlayerInDialogue;

    /// <summary>
    /// Invoked with (entityId, sanitized text) for every accepted chat message, just before
    /// the bubble is shown.
    /// </summary>
    public event Action<string, string> OnChatMessageAccepted;

    /// <summary>Per-player timestamps (realtime) of the last accepted display.</summary>
    readonly Dictionary<string, float> lastShownAt = new Dictionary<string, float>();

    /// <param name="say">Creates the actual overhead text; may be null, in which case only
    /// the accept path runs.</param>
    public GridChatController(Action<string, string> say)
    {
        this.say = say;
    }

    /// <summary>Dialogue gate: chat never interrupts a player who is in dialogue.</summary>
    public void SetDialogueEngagementQuery(Func<string, bool> isPlayerInDialogue)
    {
        this.isPlayerInDialogue = isPlayerInDialogue;
    }

    /// <summary>
    /// Handles a chat request: drops it while the player is in dialogue, when rate-limited,
    /// or when the sanitized "text" entry is empty; otherwise notifies subscribers and shows
    /// the bubble.
    /// </summary>
    public void HandleChatIntent(string playerId, Dictionary<string, object> data)
    {
        if (string.IsNullOrEmpty(playerId) || data == null) return;
        // Only an explicit true blocks; a missing query or a null result lets chat through.
        if (isPlayerInDialogue?.Invoke(playerId) == true) return;
        if (lastShownAt.TryGetValue(playerId, out float shownAt)
            && IsDisplayRateLimited(shownAt, UnityEngine.Time.realtimeSinceStartup))
            return;

        string sanitized = Sanitize((data.TryGetValue("text", out object raw)) ? raw as string : null);
        if (string.IsNullOrEmpty(sanitized)) return;

        // The timestamp is taken only for accepted text, so empty or rejected messages do not use
        // up the rate window.
        lastShownAt[playerId] = UnityEngine.Time.realtimeSinceStartup;
        OnChatMessageAccepted?.Invoke(playerId, sanitized);
        say?.Invoke(playerId, sanitized);
    }

    internal static bool IsDisplayRateLimited(float lastShownAtRealtime, float nowRealtime, float minGapSeconds = MinSecondsBetweenMessages)
    {
        // A stored time of 0 or less never limits, so a message at realtime 0 does not throttle
        // the next; e.g. last 10.2, now 11.0 is limited, now 11.2 is not.
        return lastShownAtRealtime > 0f && nowRealtime - lastShownAtRealtime < minGapSeconds;
    }

    /// <summary>
    /// Collapses all whitespace runs (spaces, tabs, newlines) into single spaces, trims,
    /// and truncates to maxLength; null or whitespace-only text yields null.
    /// </summary>
    internal static string Sanitize(string raw, int maxLength = MaxMessageLength)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var sb = new StringBuilder(Math.Min(raw.Length, maxLength));
        bool lastWasSpace = true; // skips leading whitespace
        foreach (char c in raw)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
                // The cap counts kept characters, spaces included; a run longer than 50 is cut
                // mid-word and any trailing space is trimmed below.
                if (sb.Length >= maxLength)
                    break;
            }
        }
        string collapsed = sb.ToString().TrimEnd();
        return collapsed.Length == 0 ? null : collapsed;
    }
}
