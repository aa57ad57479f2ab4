using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Syretec.Tts.Supertonic
{
    /// <summary>
    /// The subset of Supertonic's tts.json we need.
    ///
    /// Latent geometry is derived, never hard-coded: the duration predictor returns seconds, and the
    /// number of latent frames is the sample count divided by (base_chunk_size * chunk_compress_factor),
    /// rounded up.
    /// </summary>
    public sealed class SupertonicConfig
    {
        /// <summary>Output PCM rate in Hz (ae.sample_rate).</summary>
        public int SampleRate { get; private set; }

        /// <summary>Samples per latent frame before chunk compression (ae.base_chunk_size).</summary>
        public int BaseChunkSize { get; private set; }

        /// <summary>Latent frames folded into one model chunk (ttl.chunk_compress_factor).</summary>
        public int ChunkCompressFactor { get; private set; }

        /// <summary>Latent dimensionality (ttl.latent_dim); total channels = LatentDim * ChunkCompressFactor.</summary>
        public int LatentDim { get; private set; }

        /// <summary>Version string declared by tts.json (tts_version), or null when absent.</summary>
        public string TtsVersion { get; private set; }

        /// <summary>Samples represented by one latent frame: BaseChunkSize * ChunkCompressFactor.</summary>
        public int SamplesPerLatentFrame => BaseChunkSize * ChunkCompressFactor;

        /// <summary>Channel count of the latent tensors: LatentDim * ChunkCompressFactor.</summary>
        public int LatentChannels => LatentDim * ChunkCompressFactor;

        /// <summary>
        /// Reads tts.json. Uses targeted pattern matching instead of a JSON library so the runtime takes no
        /// third-party dependency; the keys below are unambiguous within the file.
        /// </summary>
        /// <exception cref="IOException">The file cannot be read.</exception>
        /// <exception cref="InvalidDataException">A required key is missing.</exception>
        public static SupertonicConfig Load(string ttsJsonPath)
        {
            var json = File.ReadAllText(ttsJsonPath);
            // Missing integers come back as −1, so the check below is what turns an absent key
            // into an error.
            var config = new SupertonicConfig
            {
                TtsVersion = MatchString(json, "tts_version"),
                SampleRate = MatchIntInSection(json, "\"ae\"", "sample_rate"),
                BaseChunkSize = MatchIntInSection(json, "\"ae\"", "base_chunk_size"),
                ChunkCompressFactor = MatchIntInSection(json, "\"ttl\"", "chunk_compress_factor"),
                LatentDim = MatchIntInSection(json, "\"ttl\"", "latent_dim"),
            };

            // Zero counts as missing too. A zero BaseChunkSize or ChunkCompressFactor would make
            // the engine's latent frame count divide by zero.
            if (config.SampleRate <= 0 || config.BaseChunkSize <= 0 || config.ChunkCompressFactor <= 0 || config.LatentDim <= 0)
            {
                throw new InvalidDataException(
                    $"tts.json at {ttsJsonPath} is missing expected fields.");
            }

            return config;
        }

        private static string MatchString(string json, string key)
        {
            // Only a quoted string value matches. A number or null under tts_version yields null.
            var match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static int MatchIntInSection(string json, string sectionKey, string key)
        {
            // Searches from the first occurrence of the section's quoted name and takes the first
            // match of the key anywhere after it.
            var start = json.IndexOf(sectionKey, StringComparison.Ordinal);
            if (start < 0)
            {
                return -1;
            }

            var match = Regex.Match(json.Substring(start), "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
            // A digit run beyond the int range makes int.Parse throw OverflowException instead of
            // returning −1.
            return match.Success ? int.Parse(match.Groups[1].Value) : -1;
        }
    }
}
