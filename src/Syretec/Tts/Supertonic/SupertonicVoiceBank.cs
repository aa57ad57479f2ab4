/*
 * Reads a packed voice file into named style tensors. LoadBinary reads the six-value header,
 * checks that both voice counts agree, reads the whole TTL block and then the whole DP block, and
 * slices each into per-voice arrays. Get then looks a voice up by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Syretec.Tts.Supertonic
{
    // Loads `voice.bin`: a header of six int64 LE values
    // `{ttl_count, ttl_d1, ttl_d2, dp_count, dp_d1, dp_d2}`, followed by the TTL tensors of
    // all voices and then the DP tensors of all voices, packed as float32.
    //
    // Voice names are positional, so the names array must follow the order in the file.
    public sealed class SupertonicVoiceBank
    {
        // voice.bin is positional, not named; this is the default order of its voices.
        public static readonly string[] DefaultVoiceNames = new[]
        {
            "F1", "F2", "F3", "F4", "F5", "M1", "M2", "M3", "M4", "M5"
        };

        private readonly List<SupertonicVoiceStyle> voices = new List<SupertonicVoiceStyle>();

        public IReadOnlyList<SupertonicVoiceStyle> Voices => voices;

        public static SupertonicVoiceBank LoadBinary(string voiceBinPath, string[] voiceNames = null)
        {
            voiceNames = voiceNames ?? DefaultVoiceNames;

            SupertonicVoiceBank bank = new SupertonicVoiceBank();
            using (FileStream fs = File.OpenRead(voiceBinPath))
            using (BinaryReader br = new BinaryReader(fs))
            {
                long bsz = br.ReadInt64();
                long ttlD1 = br.ReadInt64();
                long ttlD2 = br.ReadInt64();
                long dpCount = br.ReadInt64();
                long dpD1 = br.ReadInt64();
                long dpD2 = br.ReadInt64();

                // Both blocks must report the same voice count, between 1 and 1024. Any other
                // header is rejected before any tensor data is read.
                if (bsz != dpCount || bsz <= 0 || bsz > 1024)
                {
                    throw new InvalidDataException(
                        $"voice.bin header looks wrong: {bsz}/{dpCount} voices.");
                }

                // checked makes an element count that overflows int throw an OverflowException
                // instead of producing a wrong size.
                int ttlElements = checked((int)(ttlD1 * ttlD2));
                int dpElements = checked((int)(dpD1 * dpD2));

                // All TTL tensors come first in the file and then all DP tensors, so these two
                // reads must stay in this order.
                float[] ttlAll = ReadFloats(br, checked((int)(bsz * ttlElements)));
                float[] dpAll = ReadFloats(br, checked((int)(bsz * dpElements)));

                for (int v = 0; v < bsz; v++)
                {
                    float[] ttl = new float[ttlElements];
                    float[] dp = new float[dpElements];
                    // Voice v's data starts at v times the per-voice element count. For example,
                    // with 128 elements per voice, voice 2 starts at element 256.
                    Array.Copy(ttlAll, v * ttlElements, ttl, 0, ttlElements);
                    Array.Copy(dpAll, v * dpElements, dp, 0, dpElements);

                    // Positions beyond the supplied names fall back to voiceN, so a short names
                    // array still loads every voice.
                    string name = v < voiceNames.Length ? voiceNames[v] : $"voice{v}";
                    // Each voice gets the shape {1, d1, d2}, a leading dimension of one for a
                    // single voice.
                    bank.voices.Add(
                        new SupertonicVoiceStyle(name, ttl, new long[] { 1, ttlD1, ttlD2 }, dp, new long[] { 1, dpD1, dpD2 }));
                }
            }
            return bank;
        }

        public SupertonicVoiceStyle Get(string name)
        {
            foreach (SupertonicVoiceStyle v in voices)
            {
                // The first case-insensitive match wins. A missing name throws instead of
                // returning null.
                if (string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return v;
                }
            }
            throw new KeyNotFoundException($"No voice named '{name}' in voice bank.");
        }

        private static float[] ReadFloats(BinaryReader br, int count)
        {
            byte[] bytes = br.ReadBytes(count * sizeof(float));
            // ReadBytes returns fewer bytes when the stream ends, so a short array means the file
            // ended early.
            if (bytes.Length != count * sizeof(float))
            {
                throw new EndOfStreamException("voice.bin truncated.");
            }

            float[] output = new float[count];
            // The bytes are copied raw, so the floats are read in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, output, 0, bytes.Length);
            return output;
        }
    }
}
