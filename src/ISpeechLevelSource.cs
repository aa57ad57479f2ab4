using System.Collections.Generic;

/// <summary>
/// In-process speech: voice levels for current speakers, and who is speaking right now.
/// </summary>
public interface ISpeechLevelSource
{
    /// <summary>
    /// Both methods fill a dictionary the caller owns, so one dictionary can be reused across
    /// calls.
    /// </summary>
    void CollectSpeechLevels(Dictionary<string, float> into);
    void CollectTalkingStates(Dictionary<string, bool> into);
}
