/*
 * Turns SoundEffectCommon values into "Common/"-prefixed sound-effect keys, with zero mapped to an
 * empty string, and builds the keys of every nonzero member once.
 */
using System;
using System.Linq;

namespace Syretec
{
    public static class SoundEffectCommonExtensions
    {
        private const string PackPrefix = "Common/";

        public static string ToSoundEffectKey(this SoundEffectCommon key)
        {
            // An empty key is skipped by PreloadKeysAsync, so the zero member never reaches a
            // load.
            if (key == 0)
            {
                return string.Empty;
            }

            return PackPrefix + key.ToString();
        }

        private static string[] BuildAllKeys()
        {
            return Enum.GetValues(typeof(SoundEffectCommon))
                .Cast<SoundEffectCommon>()
                .Where(key => key != 0)
                .Select(key => ToSoundEffectKey(key))
                .ToArray();
        }

        public static string[] AllKeys { get; } = BuildAllKeys();
    }
}
