using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Syretec.Tts.Supertonic
{
    // Loads `unicode_indexer.bin`: one int64 LE count N, then N token ids, one per Unicode code
    // point from 0 to N - 1, packed as int64 (or int32; the width is told by the file's size).
    // A negative id means the model has no token for that code point.
    //
    // Preprocess tidies a line the way the model was trained to read it (NFKD, plain quotes and
    // dashes, no markup symbols, tight punctuation, a closing full stop, the language tags);
    // Encode turns the result into the token ids the text encoder takes, dropping characters
    // the model has no token for.
    public sealed class SupertonicTextProcessor
    {
        private readonly long[] indexer;

        public SupertonicTextProcessor(long[] indexer)
        {
            this.indexer = indexer ?? throw new ArgumentNullException(nameof(indexer));
        }

        /// <summary>The number of code points the table covers.</summary>
        public int CodePointCount => indexer.Length;

        public static SupertonicTextProcessor LoadBinary(string indexerBinPath)
        {
            using (FileStream fs = File.OpenRead(indexerBinPath))
            using (BinaryReader br = new BinaryReader(fs))
            {
                long count = br.ReadInt64();
                // Unicode ends at 0x10FFFF, so a larger table is not an indexer.
                if (count <= 0 || count > 0x110000)
                {
                    throw new InvalidDataException($"unicode_indexer.bin header looks wrong: {count} entries.");
                }

                long payload = fs.Length - sizeof(long);
                int width;
                if (payload == count * sizeof(long)) width = sizeof(long);
                else if (payload == count * sizeof(int)) width = sizeof(int);
                else throw new EndOfStreamException("unicode_indexer.bin truncated.");

                var ids = new long[count];
                for (long i = 0; i < count; i++)
                {
                    ids[i] = width == sizeof(long) ? br.ReadInt64() : br.ReadInt32();
                }
                return new SupertonicTextProcessor(ids);
            }
        }

        private static readonly Dictionary<char, string> Replacements = new Dictionary<char, string>
        {
            { '\u2013', "-" }, { '\u2011', "-" }, { '\u2014', "-" }, { '\u2012', "-" }, { '\u2015', "-" },
            { '_', " " },
            { '\u201C', "\"" }, { '\u201D', "\"" }, { '\u201E', "\"" }, { '\u00AB', "\"" }, { '\u00BB', "\"" },
            { '\u2018', "'" }, { '\u2019', "'" }, { '\u201A', "'" }, { '\u00B4', "'" }, { '`', "'" },
            { '[', " " }, { ']', " " }, { '{', " " }, { '}', " " }, { '|', " " }, { '/', " " },
            { '\\', " " }, { '#', " " }, { '*', " " }, { '~', " " }, { '^', " " },
            { '\u2192', " " }, { '\u2190', " " }, { '\u2665', " " }, { '\u2606', " " }, { '\u2661', " " },
            { '\u00A9', " " }, { '\u2026', "..." }, { '\u00A0', " " },
        };

        private const string ClosingPunctuation = ".!?;:,'\")]}\u3002\uFF01\uFF1F";

        /// <summary>
        /// Normalises <paramref name="text"/> for the model and, when <paramref name="lang"/> is
        /// given, wraps it in that language's tags (<c>&lt;en&gt;…&lt;/en&gt;</c>).
        /// </summary>
        public string Preprocess(string text, string lang)
        {
            string normalized = (text ?? string.Empty).Normalize(NormalizationForm.FormKD);

            var sb = new StringBuilder(normalized.Length);
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                // Pictographs (emoji) are surrogate pairs or symbols the model never saw.
                if (char.IsSurrogate(c)) continue;
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.OtherSymbol || category == UnicodeCategory.Control
                    && c != '\n' && c != '\t') continue;
                if (Replacements.TryGetValue(c, out string replacement)) sb.Append(replacement);
                else if (char.IsWhiteSpace(c)) sb.Append(' ');
                else sb.Append(c);
            }

            string result = CollapseSpaces(sb.ToString());
            result = TightenPunctuation(result).Trim();

            if (result.Length > 0 && ClosingPunctuation.IndexOf(result[result.Length - 1]) < 0)
            {
                result += ".";
            }

            if (!string.IsNullOrEmpty(lang))
            {
                result = "<" + lang + ">" + result + "</" + lang + ">";
            }
            return result;
        }

        /// <summary>The token ids of <paramref name="text"/>, one per code point the model knows.</summary>
        public long[] Encode(string text)
        {
            var ids = new List<long>((text ?? string.Empty).Length);
            if (text == null) return ids.ToArray();
            for (int i = 0; i < text.Length; i++)
            {
                int codePoint;
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    codePoint = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }
                else
                {
                    codePoint = text[i];
                }
                if (codePoint < indexer.Length && indexer[codePoint] >= 0) ids.Add(indexer[codePoint]);
            }
            return ids.ToArray();
        }

        private static string CollapseSpaces(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool lastSpace = false;
            foreach (char c in text)
            {
                bool space = c == ' ' || c == '\t' || c == '\n';
                if (space && lastSpace) continue;
                sb.Append(space ? ' ' : c);
                lastSpace = space;
            }
            return sb.ToString();
        }

        // " ," -> ",", " ." -> "." and the like: no space before closing punctuation.
        private static string TightenPunctuation(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ' ' && i + 1 < text.Length && ",.!?;:".IndexOf(text[i + 1]) >= 0) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
