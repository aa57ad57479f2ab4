using System;

/// <summary>
/// One line of a scripted grid dialogue: a localization key with its placeholder values, or raw
/// text (a model's line, never looked up), optionally attributed to a room object and a speaker
/// name key, and optionally carrying a cue that runs just before the line shows.
/// </summary>
public sealed class ScriptedLine
{
    private static readonly (string name, object value)[] NoParameters = new (string name, object value)[0];

    private (string name, object value)[] parameters = NoParameters;

    private ScriptedLine()
    {
    }

    /// <summary>The localization key; null for a raw line.</summary>
    public string Key { get; private set; }

    /// <summary>The raw text; null for a keyed line.</summary>
    public string RawText { get; private set; }

    /// <summary>The names of the placeholder values filled into the keyed text (empty when none).</summary>
    public string[] Params
    {
        get
        {
            var names = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) names[i] = parameters[i].name;
            return names;
        }
    }

    /// <summary>The room object that speaks the line; null inherits the sequence's speaker.</summary>
    public string SpeakerRoomObjectId { get; private set; }

    /// <summary>The speaker's name key; null inherits the sequence's name.</summary>
    public string SpeakerNameKey { get; private set; }

    /// <summary>Runs just before the line shows (e.g. brings its speaker on stage); may be null.</summary>
    public Action Cue { get; private set; }

    public static ScriptedLine FromKey(string key, params (string name, object value)[] parameters)
    {
        return new ScriptedLine
        {
            Key = key,
            parameters = parameters ?? NoParameters,
        };
    }

    public static ScriptedLine FromRaw(string text)
    {
        return new ScriptedLine { RawText = text ?? string.Empty };
    }

    /// <summary>Attributes the line; returns the same line so calls can chain.</summary>
    public ScriptedLine WithSpeaker(string roomObjectId, string nameKey)
    {
        SpeakerRoomObjectId = roomObjectId;
        SpeakerNameKey = nameKey;
        return this;
    }

    /// <summary>Sets the line's cue; returns the same line so calls can chain.</summary>
    public ScriptedLine WithCue(Action cue)
    {
        Cue = cue;
        return this;
    }

    /// <summary>The text to show: the raw text as given, or the key localized with its values.</summary>
    public string Resolve()
    {
        if (RawText != null) return RawText;
        if (string.IsNullOrEmpty(Key)) return string.Empty;
        return Syretec.Localization.T(Key, parameters);
    }
}
