using System;
using System.Collections.Generic;

/// <summary>
/// The batch response envelope for the model's mimic answers. One object for the whole
/// batch rather than a bare array, so the structured-output grammar has a single
/// unambiguous root to constrain against.
/// </summary>
[Serializable]
public class MimicAIResponse
{
  public List<MimicAIAnswer> mimics;
}

[Serializable]
public class MimicAIAnswer
{
  /// <summary>
  /// These field names must match the "playerId" and "answer" property names in the schema for
  /// deserialization to fill them.
  /// </summary>
  public string playerId;
  public string answer;
}

/// <summary>
/// The structured-output schema for the mimic call. A schema only guarantees shape - it
/// does not let us enforce "playerId must be one of these actual ids" or "answer must
/// differ from the real one". Both of those are checked afterwards in
/// <see cref="MimicAnswerResolver"/>.
/// </summary>
public static class MimicAISchema
{
  public const string SchemaName = "mimic_answers";

  public static Dictionary<string, object> Build()
  {
    Dictionary<string, object> entry = new Dictionary<string, object>
    {
      { "type", "object" },
      { "additionalProperties", false },
      { "required", new List<object> { "playerId", "answer" } },
      {
        "properties", new Dictionary<string, object>
        {
          {
            "playerId", new Dictionary<string, object>
            {
              { "type", "string" },
              { "description", "the player id copied exactly from the request" },
            }
          },
          {
            "answer", new Dictionary<string, object>
            {
              { "type", "string" },
              { "description", $"the impostor answer (max {MimicAnswerResolver.MaxAnswerLength} chars, same language and style as the player's answer, never a reworded copy of it)" },
            }
          },
        }
      },
    };

    // Strict mode requires every property to be listed in "required" and additionalProperties to
    // be false at every object level, including the inner entry.
    return new Dictionary<string, object>
    {
      { "name", SchemaName },
      { "strict", true },
      {
        "schema", new Dictionary<string, object>
        {
          { "type", "object" },
          { "additionalProperties", false },
          { "required", new List<object> { "mimics" } },
          {
            "properties", new Dictionary<string, object>
            {
              {
                "mimics", new Dictionary<string, object>
                {
                  { "type", "array" },
                  { "items", entry },
                  { "description", "exactly one entry per player in the request" },
                }
              },
            }
          },
        }
      }
    };
  }
}

/// <summary>
/// Validates the model's answer for one player: the id must be one we actually asked about,
/// the answer must be non-empty, within the length cap, and must not echo that player's own
/// real answer back. A rejected answer is simply absent from the result.
/// </summary>
public static class MimicAnswerResolver
{
  /// <summary>
  /// Also written into the schema description, so the prompt states the same cap that Resolve
  /// enforces.
  /// </summary>
  public const int MaxAnswerLength = 200;

  /// <param name="response">Parsed model output. May be null.</param>
  /// <param name="realAnswersByPlayerId">playerId -> that player's real answer.</param>
  /// <returns>playerId -> a valid, non-duplicative impostor answer.</returns>
  public static Dictionary<string, string> Resolve(
    MimicAIResponse response,
    IReadOnlyDictionary<string, string> realAnswersByPlayerId)
  {
    Dictionary<string, string> result = new Dictionary<string, string>();
    // Null inputs yield an empty result rather than null, so callers can always iterate it.
    if (response?.mimics == null || realAnswersByPlayerId == null)
    {
      return result;
    }

    foreach (MimicAIAnswer entry in response.mimics)
    {
      // A null playerId is skipped here because it cannot be used as a dictionary key in the
      // lookup below.
      if (entry == null || entry.playerId == null || string.IsNullOrWhiteSpace(entry.answer))
      {
        continue;
      }

      // Only an id we actually asked about counts, so the model cannot invent a player
      // or assign an answer to another player's seat. TryGetValue rather than ContainsKey
      // and a separate indexer read: one hash lookup instead of two.
      if (!realAnswersByPlayerId.TryGetValue(entry.playerId, out string real))
      {
        continue;
      }

      // One answer per player; the first valid one wins.
      if (result.ContainsKey(entry.playerId))
      {
        continue;
      }

      string answer = entry.answer.Trim();
      if (answer.Length > MaxAnswerLength)
      {
        // Cutting can leave trailing spaces, which TrimEnd removes. An answer of 205 characters
        // whose 200th character is a space ends up at 199 characters, never above the cap.
        answer = answer.Substring(0, MaxAnswerLength).TrimEnd();
      }
      if (answer.Length == 0)
      {
        continue;
      }

      // An impostor answer that echoes the player's real answer is rejected.
      if (string.Equals(answer, real?.Trim(), StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      result[entry.playerId] = answer;
    }

    return result;
  }
}
