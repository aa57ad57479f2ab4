/*
 * Describes one line a guard speaks: either a localization key with optional parameters, voice
 * clip and one-shot animation, or raw text. Resolve prefers non-empty raw text. Otherwise it
 * passes the key to Localization.T, adding the parameters only when there are any.
 */
using Syretec;
using UnityEngine;

public class TwoGuardsLine
{
    public string Key;
    public (string key, object value)[] Params;
    public string RawText;
    public string VoiceClip;
    public string OneShotAnimation;
    public int GuardIndex = -1;

    // Resolution lives on the line so a stale cache built at instantiation time
    // can't outlive a language change.
    public static TwoGuardsLine FromKey(string key, int guardIndex, string voiceClip = null, params (string, object)[] parameters)
    {
        return new TwoGuardsLine { Key = key, GuardIndex = guardIndex, VoiceClip = voiceClip, Params = parameters };
    }

    public static TwoGuardsLine FromRaw(string rawText, int guardIndex)
    {
        return new TwoGuardsLine { RawText = rawText, GuardIndex = guardIndex };
    }

    /// <summary>
    /// Sets the field on this same instance and returns it, so the call chains directly after
    /// FromKey or FromRaw.
    /// </summary>
    public TwoGuardsLine WithAnimation(string oneShotSequence)
    {
        OneShotAnimation = oneShotSequence;
        return this;
    }

    public string Resolve()
    {
        if (!string.IsNullOrEmpty(RawText)) return RawText;
        return (Params == null || Params.Length == 0)
            ? Localization.T(Key)
            : Localization.T(Key, Params);
    }
}
