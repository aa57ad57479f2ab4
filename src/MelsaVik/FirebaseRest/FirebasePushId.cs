using System;
using System.Security.Cryptography;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Firebase-style push ids: 20 characters, the first 8 encoding the creation time in
    /// milliseconds and the last 12 random, all from a 64-character alphabet in ASCII order, so
    /// ids sort lexicographically in creation order. Ids made in the same millisecond continue
    /// from the previous random part plus one, so they still sort in the order they were made.
    /// </summary>
    public static class FirebasePushId
    {
        private const string Alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        private const int TimeChars = 8;
        private const int RandomChars = 12;

        private static readonly object Gate = new object();
        private static readonly int[] lastRandom = new int[RandomChars];
        private static long lastTimestamp = -1;

        public static string Generate()
        {
            return Generate(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        internal static string Generate(long timestampMs)
        {
            var id = new char[TimeChars + RandomChars];

            lock (Gate)
            {
                // A clock that steps back keeps counting from the last random part too, so the
                // order stays monotonic for this process.
                if (timestampMs <= lastTimestamp)
                {
                    timestampMs = lastTimestamp;
                    Increment();
                }
                else
                {
                    byte[] bytes = new byte[RandomChars];
                    RandomNumberGenerator.Fill(bytes);
                    for (int i = 0; i < RandomChars; i++) lastRandom[i] = bytes[i] & 63;
                }
                lastTimestamp = timestampMs;

                long t = timestampMs;
                for (int i = TimeChars - 1; i >= 0; i--)
                {
                    id[i] = Alphabet[(int)(t & 63)];
                    t >>= 6;
                }
                for (int i = 0; i < RandomChars; i++)
                    id[TimeChars + i] = Alphabet[lastRandom[i]];
            }

            return new string(id);
        }

        // Adds one to the random part as a base-64 number; an overflow wraps to all zeros.
        private static void Increment()
        {
            for (int i = RandomChars - 1; i >= 0; i--)
            {
                if (lastRandom[i] < 63)
                {
                    lastRandom[i]++;
                    return;
                }
                lastRandom[i] = 0;
            }
        }
    }
}
