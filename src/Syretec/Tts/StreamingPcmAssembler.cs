using System.Collections.Generic;

namespace Syretec.Tts
{
    /// <summary>
    /// Accumulates the 16-bit little-endian mono PCM a voice engine streams in chunks: chunks
    /// arrive on a background thread while the main (Unity) thread reads what has arrived.
    ///
    /// Samples are kept as [-1, 1] floats in fixed-size segments that are added as the line
    /// grows, so no buffer has to be sized up front. A trailing odd byte is carried over to
    /// the next chunk, because chunk boundaries need not fall on an even byte.
    /// </summary>
    public sealed class StreamingPcmAssembler
    {
        private const int SegmentSamples = 4096;

        private readonly object gate = new object();
        // Segments grow per line instead of one pre-sized buffer - see the class comment.
        private readonly List<float[]> segments = new List<float[]>();
        private int writtenSamples;
        private bool hasCarryByte;
        private byte carryByte;
        private volatile bool isComplete;
        private volatile bool isFailed;

        public int WrittenSamples { get { lock (gate) return writtenSamples; } }
        public bool IsComplete { get { return isComplete; } }
        public bool IsFailed { get { return isFailed; } }

        public void AppendBytes(byte[] data, int length)
        {
            if (data == null || length <= 0)
            {
                return;
            }
            // A length beyond the array is clamped rather than rejected.
            if (length > data.Length)
            {
                length = data.Length;
            }
            lock (gate)
            {
                int offset = 0;
                if (hasCarryByte)
                {
                    // The first byte finishes the sample begun by the previous chunk's odd byte.
                    AppendSampleLocked(DecodeSample(carryByte, data[0]));
                    hasCarryByte = false;
                    offset = 1;
                }
                // Example: length 5 with a carry gives offset 1 and pairedEnd 5; with no carry,
                // pairedEnd is 4 and byte 4 is carried.
                int pairedEnd = offset + ((length - offset) / 2) * 2;
                for (int i = offset; i < pairedEnd; i += 2)
                {
                    AppendSampleLocked(DecodeSample(data[i], data[i + 1]));
                }
                if (pairedEnd < length)
                {
                    // Only one byte can be left over, because the pairs already ended one byte
                    // short of length.
                    carryByte = data[length - 1];
                    hasCarryByte = true;
                }
            }
        }

        public void MarkComplete()
        {
            isComplete = true;
        }

        public void MarkFailed()
        {
            // A failed line also counts as complete, so a reader waiting for completion stops.
            isFailed = true;
            isComplete = true;
        }

        /// <summary>
        /// Copies min(available, destination.Length) samples from startSample; destination
        /// beyond that is zero-filled so the player never reads stale buffer contents.
        /// Returns the number of real (non-padding) samples copied.
        /// </summary>
        public int ReadSamples(int startSample, float[] destination)
        {
            if (destination == null || destination.Length == 0)
            {
                return 0;
            }
            lock (gate)
            {
                int real = 0;
                // A negative start copies nothing and gives all-padding output.
                if (startSample >= 0)
                {
                    for (; real < destination.Length; real++)
                    {
                        int absoluteIndex = startSample + real;
                        if (absoluteIndex >= writtenSamples)
                        {
                            break;
                        }
                        // Sample n lives in segment n / 4096 at index n % 4096; for example,
                        // sample 5000 is segment 1, index 904.
                        destination[real] = segments[absoluteIndex / SegmentSamples][absoluteIndex % SegmentSamples];
                    }
                }
                for (int i = real; i < destination.Length; i++)
                {
                    destination[i] = 0f;
                }
                return real;
            }
        }

        /// <summary>
        /// Snapshot of every sample assembled so far.
        /// </summary>
        public float[] ToArray()
        {
            lock (gate)
            {
                var snapshot = new float[writtenSamples];
                for (int i = 0; i < writtenSamples; i++)
                {
                    snapshot[i] = segments[i / SegmentSamples][i % SegmentSamples];
                }
                return snapshot;
            }
        }

        private void AppendSampleLocked(float sample)
        {
            int segmentIndex = writtenSamples / SegmentSamples;
            if (segmentIndex >= segments.Count)
            {
                // A new segment is added only when writing crosses into it, so segments stay
                // contiguous with none skipped.
                segments.Add(new float[SegmentSamples]);
            }
            segments[segmentIndex][writtenSamples % SegmentSamples] = sample;
            writtenSamples++;
        }

        // The one place the int16 PCM format's range is encoded (32768 = |MinValue|, so
        // MinValue -> -1 and MaxValue -> just under 1, never clipping).
        private static float DecodeSample(byte low, byte high)
        {
            // The low byte comes first. The short cast sign-extends, so 0xFFFF decodes to
            // -1/32768.
            return (short)(low | (high << 8)) / 32768.0f;
        }
    }
}
