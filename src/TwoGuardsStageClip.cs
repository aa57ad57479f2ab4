using UnityEngine;

/// Addressable video-clip addresses for the Lion's Labyrinth Two Guards stage.
///
/// The source files are named `twoGuards_preamble.webm` / `twoGuards_resume.webm` in the
/// shared Addressable video group.
public static class TwoGuardsStageClip
{
    /// <summary>
    /// Separate from the TwoGuardsStageAddress root because videos sit in the shared video group.
    /// </summary>
    private const string Root = "Assets/MelsaVik/Addressable Groups/Video/LionsLabyrinth";

    public const string Preamble = "preamble";
    public const string Resume = "resume";

    public static string AddressFor(string clipName)
    {
        // For example, Preamble gives ".../LionsLabyrinth/twoGuards_preamble.webm".
        return Root + "/twoGuards_" + clipName + ".webm";
    }
}
