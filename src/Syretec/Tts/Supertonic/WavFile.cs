/*
 * Writes samples as one RIFF/WAVE file with a 44-byte header and 16-bit signed PCM data, creating
 * the target directory first. Each sample is clamped to [-1, 1] and scaled by 32767.
 */
using System;
using System.IO;
using System.Text;

namespace Syretec.Tts.Supertonic
{
    // Writes float samples as a 16-bit PCM WAV file.
    public static class WavFile
    {
        public static void Write(
            string path,
            float[] samples,
            int sampleRate,
            int channels = 1,
            int sampleCount = -1)
        {
            // A negative sampleCount means the whole array is written.
            if (sampleCount < 0)
            {
                sampleCount = samples.Length;
            }

            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Block align in bytes, 2 per channel: for example 2 for mono and 4 for stereo.
            int bytesPerSample = (channels * 16) / 8;
            // Two bytes per entry of samples, so for multi-channel audio sampleCount is the
            // interleaved total across channels.
            int dataSize = sampleCount * 2;

            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.ASCII))
            {
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the file length minus 8: the 36 header bytes that follow plus
                // the data.
                bw.Write(36 + dataSize);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));

                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)channels);
                bw.Write(sampleRate);
                // Byte rate is the sample rate times the block align. For example, 44100 Hz mono
                // gives 88200.
                bw.Write(sampleRate * bytesPerSample);
                bw.Write((short)bytesPerSample);
                bw.Write((short)16);

                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write(dataSize);

                byte[] pcm = new byte[dataSize];
                for (int i = 0; i < sampleCount; i++)
                {
                    float clamped = Math.Max(-1f, Math.Min(1f, samples[i]));
                    // For example, 0.5 gives 16384 and -1 gives -32767, so -32768 is never
                    // produced.
                    short value = (short)Math.Round(clamped * 32767f);
                    // Low byte first, because WAV stores samples little-endian.
                    pcm[i * 2] = (byte)(value & 0xff);
                    pcm[i * 2 + 1] = (byte)((value >> 8) & 0xff);
                }
                bw.Write(pcm);
            }
        }
    }
}
