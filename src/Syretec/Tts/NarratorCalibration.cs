using System;
using System.Globalization;
using System.Threading;
using Syretec.Quality;
using UnityEngine;

namespace Syretec.Tts
{
    /// <summary>
    /// What this machine actually spends synthesizing one sentence, and the performance
    /// class that spend buys.
    ///
    /// <para>
    /// The cost is <b>real-time factor</b> (RTF): seconds of work per second of audio, lower
    /// better. Until synthesis has been measured on a machine its class is presumed from the
    /// hardware. Once a measurement exists for this build, it replaces the presumption.
    /// </para>
    /// </summary>
    public static class NarratorCalibration
    {
        /// <summary>
        /// RTF at or below which a machine is measured <see cref="NarratorPerformanceClass.Capable"/>.
        /// </summary>
        public const float CapableMaxRtf = 0.4f;

        /// <summary>
        /// The speed the probe sentence is spoken at.
        /// </summary>
        public const float ProbeSpeed = 1.05f;

        /// <summary>
        /// The probe sentence every machine speaks the same way.
        /// </summary>
        public const string CalibrationText = "You enter a quiet stone chamber. A single torch burns on the far wall.";

        /// <summary>
        /// Launches after which a measured record is no longer probed again.
        /// </summary>
        public const int MaxProbeRuns = 3;

        /// <summary>
        /// Raised only when a stored launch moves the record's rate or class; a run that keeps the
        /// earlier record raises nothing.
        /// </summary>
        public static event Action Changed;

        /// <summary>The class a measured RTF buys. Never <c>Unknown</c>: a measurement is always a classification.</summary>
        public static NarratorPerformanceClass Classify(float rtf)
        {
            // The boundary is inclusive: an RTF of exactly 0.4 is Capable, 0.401 is Reduced.
            return rtf <= CapableMaxRtf
                ? NarratorPerformanceClass.Capable
                : NarratorPerformanceClass.Reduced;
        }

        /// <summary>The class before anything has been measured: reduced on a low-end desktop, otherwise capable.</summary>
        public static NarratorPerformanceClass Presume(HardwareSnapshot hardware)
        {
            // With nothing captured there is no evidence of a slow machine, so the default is
            // Capable.
            if (hardware == null) return NarratorPerformanceClass.Capable;
            // A Steam Deck is presumed Capable before the low-end desktop check can class it
            // Reduced.
            if (hardware.IsSteamDeck) return NarratorPerformanceClass.Capable;
            string reason;
            return DeviceQualityPolicy.IsLowEndDesktop(hardware, out reason)
                ? NarratorPerformanceClass.Reduced
                : NarratorPerformanceClass.Capable;
        }

        /// <summary>Serialized as <c>version|Class|rtf|measured|runs</c>. Runs last so a record without it still parses (as one run). The decimal is invariant so the record survives a culture with another separator.</summary>
        public static string Format(Record r)
        {
            return string.Join("|",
                r.Version,
                r.Class.ToString(),
                r.Rtf.ToString("F3", CultureInfo.InvariantCulture),
                r.Measured ? "measured" : "presumed",
                r.Runs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Accepts four fields or more; a record without the fifth runs field parses as one run.
        /// The version is taken as written and is compared against the build only by Stored.
        /// </summary>
        public static bool TryParse(string s, out Record record)
        {
            record = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Split('|');
            // Fewer than four fields leaves no measured/presumed flag, so the text is rejected
            // rather than half-read.
            if (p.Length < 4) return false;

            NarratorPerformanceClass cls;
            if (!Enum.TryParse(p[1], out cls)) return false;

            float rtf;
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rtf)) return false;

            // A missing or unparsable runs field counts as one run, so an older four-field record
            // still takes part in the probe limit.
            int runs = p.Length > 4 && int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 1;

            // Any fourth field other than the exact word "measured" reads as presumed, and Stored
            // then ignores the record.
            record = new Record { Version = p[0], Class = cls, Rtf = rtf, Measured = p[3] == "measured", Runs = runs };
            return true;
        }

        /// <summary>The stored record for this build, or null when there is none, it was only presumed, or it belongs to another build.</summary>
        public static Record Stored()
        {
            if (!TryParse(GameSettings.NarratorCalibration, out Record r)) return null;
            // A record from another build is ignored, so every new version is measured afresh.
            return r.Measured && r.Version == UnityEngine.Application.version ? r : null;
        }

        /// <summary>The measured class for this build, else <see cref="Presume"/>d off the hardware.</summary>
        public static NarratorPerformanceClass Current()
        {
            Record r = Stored();
            return r != null ? r.Class : Presume(HardwareSnapshot.Capture());
        }

        /// <summary>False while the class is still a guess.</summary>
        public static bool IsMeasured => Stored() != null;

        /// <summary>
        /// The record that <paramref name="rtf"/> earns against <paramref name="stored"/>, with
        /// the launch count carried. A build change starts the count over.
        /// </summary>
        public static Record Merge(Record stored, float rtf, string version)
        {
            // A presumed record, or one from another build, does not carry its run count or its
            // rate forward.
            bool sameBuild = stored != null && stored.Measured && stored.Version == version;
            // Example: a same-build record at run 2 plus this launch gives run 3, which is
            // MaxProbeRuns and stops further probes.
            int runs = (sameBuild ? stored.Runs : 0) + 1;

            // The faster of this launch and the record it supersedes: a run no faster than the
            // standing record keeps that record's rate and class.
            if (sameBuild && stored.Rtf <= rtf)
            {
                // Example: stored 0.18 and this run 0.25 keeps 0.18 and its class; only Runs
                // advances.
                return new Record { Version = version, Class = stored.Class, Rtf = stored.Rtf, Measured = true, Runs = runs };
            }
            return new Record { Version = version, Class = Classify(rtf), Rtf = rtf, Measured = true, Runs = runs };
        }

        /// <summary>
        /// Whether the probe should spend a run measuring the machine: always without a record,
        /// never after <see cref="MaxProbeRuns"/> launches or on a machine presumed reduced, and
        /// otherwise while the record is reduced or slower than 0.2 RTF.
        /// </summary>
        public static bool ShouldProbe(Record stored, NarratorPerformanceClass presumed)
        {
            if (stored == null) return true;
            // A machine presumed Reduced is never probed again once it has any record, even if
            // that record says Capable.
            if (stored.Runs >= MaxProbeRuns || presumed == NarratorPerformanceClass.Reduced) return false;
            // 0.2 matches NarratorTuning.FullQualityMaxRtf, so probing continues only while a
            // better run could still unlock more steps.
            return stored.Class == NarratorPerformanceClass.Reduced || stored.Rtf > 0.2f;
        }

        /// <summary>Classifies and persists one launch's measurement, raising <see cref="Changed"/> when the record moves.</summary>
        public static void Store(float rtf)
        {
            Record stored = Stored();
            Record merged = Merge(stored, rtf, UnityEngine.Application.version);

            GameSettings.NarratorCalibration = Format(merged);
            GameSettings.Save();

            // True when the earlier record was kept; an exact rate tie with an unchanged class
            // also counts as kept.
            bool superseded = stored != null && merged.Rtf == stored.Rtf && merged.Class == stored.Class;
            UnityEngine.Debug.Log(superseded
                ? string.Format("[Narrator] calibration: Supertonic 3 RTF {0:F3} this launch; keeping the earlier {1:F3} → {2} (run {3})",
                    rtf, stored.Rtf, stored.Class, merged.Runs)
                : string.Format("[Narrator] calibration: Supertonic 3 RTF {0:F3} → {1} (run {2})", rtf, merged.Class, merged.Runs));

            if (!superseded) Changed?.Invoke();
        }

        /// <summary>
        /// Starts the probe when the record calls for one and the Supertonic 3 pack is present.
        /// A no-op while a probe is already running.
        /// </summary>
        public static void EnsureMeasured()
        {
            // Checked first so a probe in flight is not started twice while its result is not yet
            // stored.
            if (NarratorCalibrationProbe.Running) return;
            if (!ShouldProbe(Stored(), Presume(HardwareSnapshot.Capture()))) return;
            // The probe measures only the Supertonic 3 pack, so without it no measurement is taken
            // and the class stays presumed.
            if (!NarratorHostInfo.SupertonicSupported || !SupertonicPaths.PackExists(SupertonicModel.V3)) return;
            NarratorCalibrationProbe.Begin();
        }

        public sealed class Record
        {
            public NarratorPerformanceClass Class;
            public float Rtf;
            public bool Measured;
            public int Runs;
            public string Version = "";
        }
    }

    /// <summary>
    /// The calibration synthesis, on a background thread.
    /// </summary>
    public sealed class NarratorCalibrationProbe : MonoBehaviour
    {
        public static bool Running => instance != null;
        /// <summary>
        /// Cleared in OnDestroy, so Running goes false once the probe object is gone, whether it
        /// stored, failed or was skipped.
        /// </summary>
        static NarratorCalibrationProbe instance;

        /// <summary>
        /// Negative means not done yet; WaitForResult polls for a value of zero or more. Volatile
        /// because the worker thread writes it and the main thread reads it.
        /// </summary>
        volatile float measuredRtf = -1f;
        volatile string error;

        /// <summary>Spawns the probe on an object of its own that survives scene loads; the
        /// object's existence is what <see cref="Running"/> reports.</summary>
        public static void Begin()
        {
            // Only one probe object is ever created; a second call while one exists does nothing.
            if (instance != null) return;
            GameObject go = new GameObject("~NarratorCalibration");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NarratorCalibrationProbe>();
        }

        System.Threading.Thread worker;

        void Start()
        {
            // Stamped before the probe's first engine load, so an attempt that never completes
            // makes the next launch skip the probe.
            string stage = NativeStartupGuard.TtsEngineStage("supertonic3-calibration");
            // When the guard refuses, the object is destroyed without starting a thread, and no
            // record is stored.
            if (!NativeStartupGuard.TryBeginAttempt(stage))
            {
                Debug.LogWarning("[Narrator] calibration skipped: the previous attempt on this version did not complete.");
                Destroy(gameObject);
                return;
            }

            // Read on the main thread before the worker starts; the lambda only captures the
            // string.
            string dir = SupertonicPaths.PackDirectory(SupertonicModel.V3);

            worker = new System.Threading.Thread(() =>
            {
                try
                {
                    // Two intra-op threads. The first synthesis warms the fresh session; only the
                    // second one is measured.
                    var options = new Supertonic.SupertonicEngineOptions { IntraOpThreads = 2, AllowSpinning = false, };
                    using (var engine = new Supertonic.SupertonicEngine(dir, options))
                    {
                        Supertonic.SupertonicVoiceStyle style = engine.Voices.Get(NarratorTuning.DefaultStyle);
                        // The warm-up result is discarded, so session start-up cost does not
                        // inflate the measured RTF.
                        engine.Synthesize("Ready.", style, 5, NarratorCalibration.ProbeSpeed, "en", null);
                        Supertonic.SupertonicSynthesisResult r = engine.Synthesize(NarratorCalibration.CalibrationText, style, 5, NarratorCalibration.ProbeSpeed, "en", null);
                        measuredRtf = (float)r.RealTimeFactor;
                    }
                }
                catch (Exception e)
                {
                    // Any exception leaves measuredRtf negative and sets error, which ends the
                    // wait loop with a warning.
                    error = e.Message;
                    return;
                }
            })
            { Name = "NarratorCalibration", IsBackground = true, };
            worker.Start();
            StartCoroutine(WaitForResult(stage));
        }

        System.Collections.IEnumerator WaitForResult(string stage)
        {
            // Polls once per frame. If the worker hung, this loop never ends, the attempt is never
            // completed, and the guard skips the next launch's probe.
            while (measuredRtf < 0f && error == null)
                yield return null;

            // Completed on both success and failure, so only a run that never finished blocks
            // later attempts.
            NativeStartupGuard.CompleteAttempt(stage);

            if (error != null)
                Debug.LogWarning("[Narrator] calibration failed: " + error);
            else
                NarratorCalibration.Store(measuredRtf);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The check keeps a stale instance from clearing a newer one.
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// One (engine, voice) a played sentence can be sent down. The silent candidate carries
    /// no model, style, or name — its key is <see cref="SilentEngineKey"/>.
    /// </summary>
    public sealed class NarratorCandidate
    {
        public NarratorEngine Engine;
        public SupertonicModel Model;
        public string Style;
        public string VoiceName;

        /// <summary>The identity that ties a failure observed at synthesis time back to the candidate's engine.</summary>
        public string EngineKey
        {
            get
            {
                switch (Engine)
                {
                    // Every Supertonic style of one model shares this key, so one failure rules
                    // out the whole model.
                    case NarratorEngine.Supertonic:    return SupertonicLanguages.VoiceIdOf(Model, null);
                    case NarratorEngine.SystemVoice:   return SystemEngineKey;
                    case NarratorEngine.ReadSpeaker:   return ReadSpeakerEngineKey;
                    default:                           return SilentEngineKey;
                }
            }
        }

        public const string SystemEngineKey = "system";
        public const string ReadSpeakerEngineKey = "readspeaker";
        public const string SilentEngineKey = "silent";

        public static NarratorCandidate For(NarratorVoiceOption option)
        {
            // Supertonic options keep model and style and leave VoiceName null; other engines keep
            // only the voice id.
            return option.IsSupertonic
                ? new NarratorCandidate { Engine = NarratorEngine.Supertonic, Model = option.Model, Style = option.Style }
                : new NarratorCandidate { Engine = option.Engine, VoiceName = option.VoiceId };
        }

        public override string ToString()
        {
            switch (Engine)
            {
                case NarratorEngine.Supertonic:  return $"{Model}:{Style}";
                case NarratorEngine.SystemVoice: return $"system:{VoiceName}";
                case NarratorEngine.ReadSpeaker: return $"readspeaker:{VoiceName}";
                default:                         return SilentEngineKey;
            }
        }
    }
}
