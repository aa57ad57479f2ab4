using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A picture's path as one compact string: each point is four base64url characters, two per
    /// coordinate, with twelve bits per coordinate.
    /// </summary>
    public static class GroupDrawingPoints
    {
        private const int CharsPerPoint = 4;

        /// <returns>False when <c>chunk</c> is not a whole run of points (length not a multiple of
        /// the per-point length, or a character outside the alphabet) — then nothing is added, so
        /// corruption cannot move a point away from where it was drawn.</returns>
        public static bool TryDecode(string chunk, List<Vector2Int> into, int maxPoints = int.MaxValue)
        {
            // Empty input is rejected as well, so a false result can mean either "nothing there"
            // or "corrupt".
            if (string.IsNullOrEmpty(chunk) || chunk.Length % CharsPerPoint != 0) return false;
            for (int i = 0; i < chunk.Length; i++)
                if (!TryValue(chunk[i], out _)) return false;

            // Points are only added once the whole chunk has validated, so a corrupt point past
            // the cap still rejects the chunk above.
            int count = Mathf.Min(chunk.Length / CharsPerPoint, Mathf.Max(0, maxPoints));
            for (int i = 0; i < count; i++)
            {
                int at = i * CharsPerPoint;
                into.Add(new Vector2Int(Coordinate(chunk, at), Coordinate(chunk, at + 2)));
            }
            return true;
        }

        public static string Encode(IEnumerable<Vector2Int> points)
        {
            var text = new StringBuilder();
            foreach (var point in points)
            {
                AppendCoordinate(text, point.x);
                AppendCoordinate(text, point.y);
            }
            return text.ToString();
        }

        private static int Coordinate(string chunk, int at)
        {
            TryValue(chunk[at], out int high);
            TryValue(chunk[at + 1], out int low);
            // Each coordinate is 6 high bits and 6 low bits. For example, "BA" gives (1<<6)|0,
            // which is 64.
            return (high << 6) | low;
        }

        private static void AppendCoordinate(StringBuilder text, int value)
        {
            // 4096 cells: coordinates are clamped to 0..4095.
            int v = Mathf.Clamp(value, 0, (1 << 12) - 1);
            text.Append(Alphabet[v >> 6]);
            text.Append(Alphabet[v & 63]);
        }

        // base64url order.
        private const string Alphabet =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

        // A lookup table rather than an IndexOf per character. The sentinel -1 marks characters
        // outside the alphabet.
        private static readonly int[] CharValues = BuildCharValues();

        private static bool TryValue(char c, out int value)
        {
            // Characters at or above 128 fall outside the table and are treated as invalid.
            value = c < CharValues.Length ? CharValues[c] : -1;
            return value >= 0;
        }

        private static int[] BuildCharValues()
        {
            var table = new int[128];
            for (int i = 0; i < table.Length; i++) table[i] = -1;
            for (int i = 0; i < Alphabet.Length; i++) table[Alphabet[i]] = i;
            return table;
        }
    }
}
