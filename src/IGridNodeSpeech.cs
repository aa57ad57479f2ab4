/*
 * Speak reports through placed whether the line was placed, and Lost carries a string id.
 */
using System;

public interface IGridNodeSpeech
{
    void Speak(string speakerId, string text, string speakerName, string revealLoopSoundKey, Action<bool> placed);
    void Dismiss(string speakerId);
    event Action<string> Lost;
}
