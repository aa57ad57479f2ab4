/*
 * Holds a room's characters and dialogue sequences. Lookups by id return the first match, and
 * return null for an empty id or a missing list. Sequence turns authored lines into ScriptedLines,
 * choosing from the caller's parameters those each line declares. AllLines enumerates every line
 * that has a key, across all sequences.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RoomDialogueData
{
    public string roomId;
    public string cast;
    public string customVoiceAudio;
    public List<RoomDialogueCharacter> characters;
    public List<RoomDialogueSequence> dialogueSequences;

    public static RoomDialogueData Empty(string roomId)
    {
        return new RoomDialogueData
        {
            roomId = roomId,
            characters = new List<RoomDialogueCharacter>(),
            dialogueSequences = new List<RoomDialogueSequence>()
        };
    }

    public RoomDialogueCharacter FindCharacter(string speakerId)
    {
        if (characters == null || string.IsNullOrEmpty(speakerId))
        {
            return null;
        }

        // A linear scan that returns the first match; null entries are skipped through the
        // null-conditional.
        foreach (var character in characters)
        {
            if (character?.id == speakerId)
            {
                return character;
            }
        }

        return null;
    }

    public RoomDialogueCharacter FindCharacterByObjectId(string objectId)
    {
        if (characters == null || string.IsNullOrEmpty(objectId))
        {
            return null;
        }

        foreach (var character in characters)
        {
            // If several characters share an objectId, the first is returned.
            if (character?.objectId == objectId)
            {
                return character;
            }
        }

        return null;
    }

    public RoomDialogueSequence FindSequence(string sequenceId)
    {
        if (dialogueSequences == null || string.IsNullOrEmpty(sequenceId))
        {
            return null;
        }

        foreach (var sequence in dialogueSequences)
        {
            if (sequence?.id == sequenceId)
            {
                return sequence;
            }
        }

        return null;
    }

    public bool TryResolveSpeaker(string speakerId, out string objectId, out string nameKey)
    {
        // An unknown speaker leaves both outputs null and returns false.
        var character = FindCharacter(speakerId);
        objectId = character?.objectId;
        nameKey = character?.nameKey;
        return character != null;
    }

    /// <summary>
    /// Builds the scripted lines of a sequence. Parameter values are supplied by the caller;
    /// authored speakers are resolved through the characters map, and an id the JSON misses
    /// degrades to an unattributed line with a warning rather than a null speaker.
    /// </summary>
    public List<ScriptedLine> Sequence(string sequenceId, params (string name, object value)[] parameters)
    {
        var lines = new List<ScriptedLine>();
        var sequence = FindSequence(sequenceId);
        // A missing or empty sequence is logged and yields an empty list, never null.
        if (sequence?.lines == null || sequence.lines.Count == 0)
        {
            UnityEngine.Debug.LogError($"[RoomDialogueData] Room '{roomId}' has no dialogue sequence '{sequenceId}'");
            return lines;
        }

        foreach (var line in sequence.lines)
        {
            // Lines without a key are dropped silently, so the result can be shorter than the
            // authored sequence.
            if (line == null || string.IsNullOrEmpty(line.lineKey))
            {
                continue;
            }

            // A line that declares no parameters gets null here rather than an empty array.
            var scripted = ScriptedLine.FromKey(line.lineKey, SelectParameters(line, parameters));
            if (!string.IsNullOrEmpty(line.speaker))
            {
                if (TryResolveSpeaker(line.speaker, out var objectId, out var nameKey))
                {
                    scripted.WithSpeaker(objectId, nameKey);
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[RoomDialogueData] Room '{roomId}' sequence '{sequenceId}' line '{line.lineKey}' names unknown speaker '{line.speaker}'; playing it unattributed");
                }
            }

            lines.Add(scripted);
        }

        return lines;
    }

    /// <summary>
    /// Evaluated lazily, so it reflects the lists at the time of enumeration.
    /// </summary>
    public IEnumerable<RoomDialogueLine> AllLines()
    {
        if (dialogueSequences == null)
        {
            yield break;
        }

        foreach (var sequence in dialogueSequences)
        {
            if (sequence?.lines == null)
            {
                continue;
            }

            foreach (var line in sequence.lines)
            {
                if (line != null && !string.IsNullOrEmpty(line.lineKey))
                {
                    yield return line;
                }
            }
        }
    }

    private ValueTuple<string, object>[] SelectParameters(RoomDialogueLine line, ValueTuple<string, object>[] supplied)
    {
        if (!line.IsInterpolated)
        {
            return null;
        }

        // Output follows the line's declared order, not the caller's. Example: the line declares
        // ["count","name"] and the caller supplies ("name","Bram"), ("count",3), ("extra",1); the
        // result is [("count",3),("name","Bram")]. Unmatched names are left out, so the array can
        // be shorter.
        var selected = new List<ValueTuple<string, object>>(line.parameters.Count);
        foreach (var required in line.parameters)
        {
            var found = false;
            if (supplied != null)
            {
                foreach (var candidate in supplied)
                {
                    // Names match exactly and case-sensitively; among duplicate supplied names,
                    // the first wins.
                    if (candidate.Item1 != required)
                    {
                        continue;
                    }

                    selected.Add(candidate);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                UnityEngine.Debug.LogWarning($"[RoomDialogueData] Room '{roomId}' line '{line.lineKey}' declares parameter '{required}' but the caller supplied no value; it will render as a raw placeholder");
            }
        }

        return selected.ToArray();
    }
}

[Serializable]
public class RoomDialogueLine
{
    public string speaker;
    public string lineKey;
    public List<string> parameters;

    /// <summary>
    /// A null or empty parameter list means the line is not interpolated.
    /// </summary>
    public bool IsInterpolated => parameters != null && parameters.Count > 0;
}

[Serializable]
public class RoomDialogueSequence
{
    public string id;
    public List<RoomDialogueLine> lines;
}
