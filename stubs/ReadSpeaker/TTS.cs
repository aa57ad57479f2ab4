// Stand-in for ReadSpeaker (speechEngine SDK for Unity, on-device text-to-speech): TTS, the engine registry. After
// TTS.Init a few named voice engines are installed (TTS.Engines); they speak silence (see TTSConverter.cs). The
// private members below are the ones the game's ReadSpeakerBootstrap reads by reflection.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReadSpeaker
{
    public static class TTS
    {
        private delegate void LogCallback(int level, string message);

        private static bool isInitialized;
        private static Dictionary<string, TTSConverter> currentConverters;
        private static TTSSpeaker defaultSpeaker;
        private static LogCallback logCallback = Log;
        private static int logLevel;

        private static readonly List<TTSEngine> InstalledEngines = new List<TTSEngine>
        {
            new TTSEngine("standin_en_us", "en-US", 22050),
            new TTSEngine("standin_en_gb", "en-GB", 22050),
            new TTSEngine("standin_de_de", "de-DE", 22050),
        };

        /// <summary>The installed voice engines; none before Init.</summary>
        public static IReadOnlyList<TTSEngine> Engines =>
            isInitialized ? InstalledEngines.AsReadOnly() : (IReadOnlyList<TTSEngine>)Array.Empty<TTSEngine>();

        public static void Init(int loggingLevel = 0)
        {
            if (isInitialized) return;
            logLevel = loggingLevel;
            currentConverters = new Dictionary<string, TTSConverter>();
            isInitialized = true;
        }

        /// <summary>The installed engine with this name (case-insensitive), or null.</summary>
        public static TTSEngine GetEngine(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (TTSEngine engine in Engines)
            {
                if (string.Equals(engine.name, name, StringComparison.OrdinalIgnoreCase)) return engine;
            }

            return null;
        }

        private static TTSSpeaker CreateDefaultSpeaker()
        {
            GameObject go = new GameObject("ReadSpeaker Default Speaker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            TTSSpeaker speaker = go.AddComponent<TTSSpeaker>();
            speaker.audioSource = go.AddComponent<AudioSource>();
            return speaker;
        }

        private static void Log(int level, string message)
        {
            if (level <= logLevel) Debug.Log("[ReadSpeaker] " + message);
        }
    }
}
