using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Voices that are banned from character dialogue but kept in the enum so old
/// packs still round-trip deterministically.
/// </summary>
public static class InworldVoiceBans
{
    /// <summary>
    /// A ban affects only this check; a banned voice still parses and serializes normally.
    /// </summary>
    public static bool IsBanned(InworldVoice voice) => Banned.Contains(voice);

    private static readonly HashSet<InworldVoice> Banned = new HashSet<InworldVoice>
    {
        InworldVoice.Snik,
        InworldVoice.Nikhil,
    };
}
