using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Inworld TTS voices, grouped by personality tag.
/// </summary>
public enum InworldVoice
{
    /// <summary>
    /// None comes first so it is the default value of the enum.
    /// </summary>
    None,

    // Modern Anime & Anime-Inspired
    Heather, Ashley, Mia, Pixie,

    // Cartoon & Animation
    Timmy, Sid, Felix, Robot,

    // Character & Creature Voices
    Nikhil, Edward, Pacific, Shimmer,

    // Mature, Cool, Sultry & Deep
    Alex, John, Emma, Mei, Indira, Jackson,

    // Sweet, Youthful & Intimate
    Hana, Clive, Olivia, Loretta, Zoe, Alicia, Raina,

    // Energetic, Witty & Upbeat
    Wanda, Luna, Sophia, Celeste,

    // Friendly, Warm & Conversational
    Cassidy, Liam, Claire, Ronald,

    // Expressive, Grounded & Authentic
    Diego, Snik,

    // Untagged — the rest of the catalogue
    Abby, Blondie, Brandon, Brian, Carter, Craig, Dennis, Derek, Dominus, Dudley,
    /// <summary>
    /// Names are serialized by value, so inserting or reordering members shifts the numbers of
    /// every member after them.
    /// </summary>
    Elizabeth, Hades, Hamish, Hank, Lauren, Luke, Malcolm, Marcus, Mark, Oliver,
    Pandora, Priya, Ronan, Rupert, Saanvi, Sarah, Simon, Theodore, Victoria,
    Wendy
}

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
