/*
 * Enums that choose and describe the narrator's speech engine, host, voice kind, model and
 * system-voice quality.
 */
namespace Syretec.Tts
{
    public enum NarratorEngine
    {
        Supertonic,
        SystemVoice,
        Silent,
        ReadSpeaker,
    }

    public enum NarratorPerformanceClass
    {
        Capable,
        Reduced,
    }

    public enum NarratorHost
    {
        WindowsDesktop,
        MacDesktop,
        AppleTv,
        None,
    }

    public enum NarratorVoiceNote
    {
        None,
        MayRunSlower,
    }

    public enum NarratorVoiceKind
    {
        Supertonic3,
        Supertonic2,
        SystemEnhanced,
        System,
        ReadSpeaker,
    }

    public enum SupertonicModel
    {
        /// <summary>
        /// Values equal the model number; V3 is declared before V2, so declared order and numeric
        /// order differ, and None is 0 for an unset model.
        /// </summary>
        None = 0,
        V3 = 3,
        V2 = 2,
    }

    public enum SystemVoiceQuality
    {
        Standard,
        Enhanced,
        Premium,
    }
}
