using System;
using System.Text;

namespace Syretec
{
    // A pure-static class that garbles known text into alien glyphs using a seedable Random
    // and fixed glyph pool. Every letter or digit is replaced by a random glyph from the pool;
    // whitespace and punctuation are kept.
    public static class TongueGarbler
    {
        // The fixed 20-glyph pool.
        private static readonly char[] Symbols = new char[]
        {
            '¤', '§', '¥', '¢', '£', 'µ', '¶', 'ø', 'þ', 'ð',
            'ß', '¿', '¡', '×', '÷', '±', 'æ', 'Ð', 'Þ', 'ƒ',
        };

        // Garbles the input text by replacing every letter or digit with a random glyph
        // from the pool. The sentence's rhythm is preserved (spaces and punctuation stay)
        // so the garbled output still "sounds" like speech in the transcript.
        public static string Garble(string text, System.Random rng = null)
        {
            // Null or empty input is returned as it came in, so a null argument returns null, not
            // an empty string.
            if (string.IsNullOrEmpty(text))
                return text;

            // A fresh unseeded Random makes the output different on every call; pass a seeded one
            // to get repeatable output.
            if (rng == null)
                rng = new System.Random();

            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Only letters and digits are replaced, so the output has the same length and the
                // same spacing as the input.
                if (char.IsLetterOrDigit(c))
                    sb.Append(Symbols[rng.Next(Symbols.Length)]);
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }
    }

    // A value carrier for a composed Tongue Line — the garbled text, the colored display
    // version, the original text, and the SFX key.
    public class TongueLine
    {
        public string TongueId { get; set; }
        public string GarbledText { get; set; }
        public string DisplayText { get; set; }
        public string OriginalText { get; set; }
        public string SfxKey { get; set; }
    }

    // Composes a full TongueLine from the original text, a tongue ID, and an RNG.
    // Looks up the Tongue from the catalog, garbles the text, applies the Tongue's
    // color marker, and picks a random SFX key.
    public static class TongueLineComposer
    {
        // Composes a TongueLine for the given tongue ID. Returns null if the tongue
        // is not found, the text is empty, or the tongue ID itself is empty.
        public static TongueLine Compose(string originalText, string tongueId, System.Random rng = null)
        {
            // Both checks come before the catalog lookup, so empty input never triggers a catalog
            // load.
            if (string.IsNullOrEmpty(originalText) || string.IsNullOrEmpty(tongueId))
                return null;

            Tongue tongue = TongueCatalog.Get(tongueId);
            if (tongue == null)
                return null;

            // A single rng drives both the glyph choice and the sfx choice, so a seeded rng
            // reproduces the whole line.
            if (rng == null)
                rng = new System.Random();

            // Garble the text
            string garbled = TongueGarbler.Garble(originalText, rng);

            // Apply the Tongue's color marker
            string hexColor = !string.IsNullOrEmpty(tongue.color) ? tongue.color : "#888888";
            // tongue.color is inserted without any check, so a malformed value reaches the
            // rich-text markup as it is.
            string displayText = "<color=" + hexColor + ">" + garbled + "</color>";

            // Pick a random SFX key from the Tongue's sfxKeys pool
            string sfxKey = null;
            // A tongue with no sfxKeys gives a line with a null SfxKey, not a failure.
            if (tongue.sfxKeys != null && tongue.sfxKeys.Count > 0)
            {
                int index = rng.Next(tongue.sfxKeys.Count);
                sfxKey = tongue.sfxKeys[index];
            }

            return new TongueLine
            {
                TongueId = tongue.id,
                GarbledText = garbled,
                DisplayText = displayText,
                OriginalText = originalText,
                SfxKey = sfxKey,
            };
        }
    }
}
