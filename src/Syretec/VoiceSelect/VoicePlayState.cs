/*
 * Voice playback states; Idle is 0 and so the default.
 */
namespace Syretec.VoiceSelect
{
    public enum VoicePlayState
    {
        Idle,
        Loading,
        Speaking,
    }
}
