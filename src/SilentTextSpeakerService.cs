using System;
using System.Collections;

/// <summary>
/// Fallback service used when no TTS backend is available. Reports initialized so
/// nothing waits on it, but produces no audio.
/// </summary>
public sealed class SilentTextSpeakerService : ITextSpeakerService
{
    /// <summary>
    /// Reports ready and never speaking, so callers that wait on either flag carry on at once.
    /// </summary>
    public bool IsInitialized => true;
    public bool IsSpeaking => false;

    public bool Initialize()
    {
        return true;
    }

    public bool InitializeVoicePreset()
    {
        return true;
    }

    public bool ApplyVoicePresetByName(string presetDisplayName)
    {
        // False because no preset exists here to apply.
        return false;
    }

    public IEnumerator SpeakRoutine(string text, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null, bool preserveClip = false)
    {
        yield break;
    }

    public IEnumerator PrepareAudio(string text)
    {
        yield break;
    }

    public bool IsReady(string text)
    {
        // Never ready, because no audio is ever prepared.
        return false;
    }

    public void FlushPreparedAudio()
    {
    }

    public void FlushPreparedAudioExcept(string preserveText)
    {
    }

    public void InterruptCurrentSpeech()
    {
    }

    public void InvalidateCurrentSession()
    {
    }

    public void Cleanup()
    {
    }
}
