using System;
using System.Linq;

namespace Syretec.Dungeon
{
    /// <summary>
    /// <see cref="SoundEffectDungeon"/> ↔ addressable key lookup.
    ///
    /// The key is the pack prefix followed by the member name (e.g. a member named
    /// <c>Example</c> → <c>Dungeon/Example</c>). Keep this helper next to the enum so a new
    /// sound only needs an enum member + the asset.
    /// </summary>
    public static class SoundEffectDungeonExtensions
    {
        private const string PackPrefix = "Dungeon/";

        /// <summary>Addressable key for a pack sound, or empty for <see cref="SoundEffectDungeon.None"/>.</summary>
        public static string ToSoundEffectKey(this SoundEffectDungeon key)
        {
            // None maps to an empty key and is left out of AllKeys.
            if (key == SoundEffectDungeon.None)
            {
                return string.Empty;
            }

            // Enum concatenation uses the member name, so renaming a member changes its asset key.
            return PackPrefix + key;
        }

        private static string[] BuildAllKeys()
        {
            return Enum.GetValues(typeof(SoundEffectDungeon))
                .Cast<SoundEffectDungeon>()
                .Where(key => key != SoundEffectDungeon.None)
                .Select(key => key.ToSoundEffectKey())
                .ToArray();
        }

        /// <summary>All addressable pack keys (for bulk preload / validation).</summary>
        public static string[] AllKeys { get; } = BuildAllKeys();
    }
}
