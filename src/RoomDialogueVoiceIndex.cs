using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Resolves a finished line to the voice that spoke it.
///
/// Every line is authored in a room dialogue JSON with its speaker, and the speaker's
/// character carries the voice, so the index walks those files.
///
/// `Find` returns null for a line no room authors with a voiced speaker.
///
/// <para><b>Collision:</b> when two rooms say the same line in different voices, the first
/// room read wins.</para>
/// </summary>
public static class RoomDialogueVoiceIndex
{
    /// <summary>
    /// Null until the first Find, which builds it lazily. Nothing here guards the build against
    /// concurrent callers.
    /// </summary>
    private static Dictionary<string, InworldVoiceSettings> voicesByLineKey;

    public static InworldVoiceSettings Find(string lineKey)
    {
        if (string.IsNullOrEmpty(lineKey))
        {
            return null;
        }

        if (voicesByLineKey == null)
        {
            voicesByLineKey = Build();
        }

        return voicesByLineKey.TryGetValue(lineKey, out var voice) ? voice : null;
    }

    /// <summary>The index is read once and kept; call this if edit-time authoring needs a reread.</summary>
    public static void ClearCache()
    {
        voicesByLineKey = null;
    }

    private static Dictionary<string, InworldVoiceSettings> Build()
    {
        var index = new Dictionary<string, InworldVoiceSettings>();

        var directory = RoomDialogueCatalog.DirectoryPath;
        // A missing folder yields an empty index that stays cached, so every Find returns null
        // until ClearCache.
        if (!System.IO.Directory.Exists(directory))
        {
            Debug.LogWarning($"[RoomDialogueVoiceIndex] No room dialogue folder at {directory}");
            return index;
        }

        // File order from GetFiles decides which room wins a collision. The file name must match
        // the room id that RoomDialogueCatalog.Get expects.
        foreach (var path in System.IO.Directory.GetFiles(directory, "*.json"))
        {
            var roomId = System.IO.Path.GetFileNameWithoutExtension(path);
            var data = RoomDialogueCatalog.Get(roomId);
            foreach (var line in data.AllLines())
            {
                // The ContainsKey check gives first-read-wins. A line whose first speaker has no
                // voice is skipped without claiming the key, so a later room can still voice it.
                if (string.IsNullOrEmpty(line.speaker) || index.ContainsKey(line.lineKey))
                {
                    continue;
                }

                var voice = data.FindCharacter(line.speaker)?.voiceSettings;
                if (voice != null)
                {
                    index[line.lineKey] = voice;
                }
            }
        }

        return index;
    }
}
