using System;
using System.Collections.Generic;

// The Trolls encounter's conversation history: every line spoken, appended
// in order.
//
// Stored as keys on the shared skill-check memory. Keys are
// "trollsDialogue:" + a fixed-width count + ":" + the line: the prefix keeps
// other memory keys out of the ledger, and the fixed-width count keeps the
// index readable from a known position.
public static class TrollsConversationLedger
{
    public const string KeyPrefix = "trollsDialogue:";

    private const int IndexDigits = 4;
    private const int MaxStoredLineLength = 300;

    // Appends one line at the memory's next free index.
    public static void Append(GridSkillCheckMemory memory, string line)
    {
        if (memory == null || string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // The next index is the highest stored index plus one, so gaps left by removed entries are
        // never reused. With entries 0000 and 0002, the new line gets 0003.
        var nextIndex = 0;
        foreach (var (index, _) in Entries(memory))
        {
            if (index >= nextIndex)
            {
                nextIndex = index + 1;
            }
        }

        // If the sanitized text is empty the key is dropped by Entries, because it ends right
        // after the colon.
        memory.MarkResolved(BuildKey(nextIndex, line));
    }

    // The whole exchange in speaking order.
    public static List<string> ReadAll(GridSkillCheckMemory memory)
    {
        var entries = new List<(int index, string line)>(Entries(memory));
        entries.Sort((a, b) => a.index.CompareTo(b.index));

        var lines = new List<string>(entries.Count);
        foreach (var (_, line) in entries)
        {
            lines.Add(line);
        }

        return lines;
    }

    private static string BuildKey(int index, string line)
    {
        // Newlines are flattened so each line stays a single key. Lines over 300 characters are
        // cut; a 450-character line keeps its first 300.
        var sanitized = line.Replace("\r", " ").Replace("\n", " ").Trim();
        if (sanitized.Length > MaxStoredLineLength)
        {
            sanitized = sanitized.Substring(0, MaxStoredLineLength);
        }
        // Index 7 becomes "trollsDialogue:0007:" followed by the line. From index 10000 the count
        // takes five digits and parses back wrongly.
        return KeyPrefix + index.ToString("D" + IndexDigits) + ":" + sanitized;
    }

    private static IEnumerable<(int index, string line)> Entries(GridSkillCheckMemory memory)
    {
        if (memory == null)
        {
            yield break;
        }

        // The minimum is 15 for the prefix, 4 digits and the colon, 20 in all. A key must be
        // longer than this, so the line text is never empty.
        var minLength = KeyPrefix.Length + IndexDigits + 1;
        foreach (var key in memory.Snapshot())
        {
            if (key == null || key.Length <= minLength || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var indexText = key.Substring(KeyPrefix.Length, IndexDigits);
            // int.TryParse also accepts a sign or spaces inside the four characters, such as
            // "-001"; only text that does not parse is skipped.
            if (!int.TryParse(indexText, out var index))
            {
                continue;
            }

            yield return (index, key.Substring(minLength));
        }
    }
}
