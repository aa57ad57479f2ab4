using System.Collections;
using System;

/// <summary>
/// Synthesises text to speech and plays it on its own audio source.
/// </summary>
public interface ITextSpeakerService
{
    bool IsInitialized { get; }
    bool IsSpeaking { get; }

    /// <summary>
    /// Initialize and the preset methods report success as a bool.
    /// </summary>
    bool Initialize();

    bool InitializeVoicePreset();

    /// <summary>
    /// Applies a voice by its display name.
    /// </summary>
    bool ApplyVoicePresetByName(string presetDisplayName);

    /// <summary>
    /// onAudioStarted receives the text and a float once audio starts. preserveClip defaults to
    /// false.
    /// </summary>
    IEnumerator SpeakRoutine(string text, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null,
        bool preserveClip = false);
    IEnumerator PrepareAudio(string text);
    /// <summary>True if PrepareAudio finished for exactly this text string.</summary>
    bool IsReady(string text);
    void FlushPreparedAudio();
    /// <summary>
    /// Flushes everything prepared except the audio for preserveText, so that text stays ready.
    /// </summary>
    void FlushPreparedAudioExcept(string preserveText);
    void InterruptCurrentSpeech();
    void InvalidateCurrentSession();
    void Cleanup();
}
