/*
 * Builds the game's SpeechPlayback from a remote narration routine and a local one, and starts
 * audio ahead of time on whichever path is in use. Remote playback needs Prepare to have started a
 * fetch for the same text and voice settings, while local playback goes through the text speaker's
 * own queue.
 */
using System.Collections;
using Syretec;
using UnityEngine;
using Syretec.Tts;

/// <summary>
/// The two narration paths, remote and local, behind the one seam the game uses.
/// </summary>
public static class UnitySpeechPlayback
{
    private const float RemoteTtsFetchTimeoutSeconds = 6f;

    public static SpeechPlayback Create(AudioSource audioSource, InworldVoiceSettings voiceSettings)
    {
        // The remote routine captures the audio source and voice settings; the local one needs
        // neither.
        return new SpeechPlayback(
            (text, onAudioStarted) => SpeakRemote(text, audioSource, voiceSettings, onAudioStarted),
            SpeakLocal);
    }

    public static void Prepare(string text, InworldVoiceSettings voiceSettings, bool useRemoteSpeech)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Falls back to local preparation when remote speech is off or its service is absent.
        if (useRemoteSpeech && RemoteTTSService.Instance != null)
        {
            RemoteTTSService.Instance.StartFetch(text, voiceSettings);
        }
        else if (TextSpeaker.Instance != null)
        {
            TextSpeaker.Instance.PrepareAudio(text);
        }
    }

    private static IEnumerator SpeakRemote(string text, AudioSource audioSource, InworldVoiceSettings voiceSettings, System.Action<string, float> onAudioStarted)
    {
        var remote = RemoteTTSService.Instance;
        // Without a pending fetch for this exact text and these settings, remote playback ends at
        // once with no audio.
        if (remote == null || !remote.HasPendingForText(text, voiceSettings))
        {
            yield break;
        }

        // Waits at most 6 s for the fetch.
        yield return remote.SpeakRoutineWithTimeout(text, audioSource, RemoteTtsFetchTimeoutSeconds, voiceSettings, onAudioStarted: onAudioStarted);
    }

    private static IEnumerator SpeakLocal(string text, System.Action<string, float> onAudioStarted)
    {
        var local = TextSpeaker.Instance;
        // With no speaker instance, the routine ends silently.
        if (local != null)
        {
            yield return local.SpeakRoutine(text, onAudioStarted: onAudioStarted);
        }
    }
}
