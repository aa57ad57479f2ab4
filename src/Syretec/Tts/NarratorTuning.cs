using System;
using Syretec.Quality;

namespace Syretec.Tts
{
    public static class NarratorTuning
    {
        public const string DefaultStyle = "M1";

        /// <summary>The engine speed for each notch of the speed setting.</summary>
        public const float SpeedSlowest = 0.75f;
        public const float SpeedSlow = 1f;
        public const float SpeedDefault = 1.15f;
        public const float SpeedFast = 1.25f;
        public const float SpeedFastest = 1.35f;

        /// <summary>
        /// At or below this measured RTF a capable machine gets the full <see cref="StepsFull"/>-step
        /// schedule; above it, <see cref="StepsMiddle"/>.
        /// </summary>
        public const float FullQualityMaxRtf = 0.2f;

        public const int StepsFull = 8;
        /// <summary>Steps for a capable machine above <see cref="FullQualityMaxRtf"/>, and for an
        /// unmeasured machine presumed capable.</summary>
        public const int StepsMiddle = 6;
        public const int StepsReduced = 5;

        public const int MaxWorkers = 4;
        public const int CoresPerWorker = 4;

        public static float SpeedFor(NarratorSpeedSetting setting)
        {
            switch (setting)
            {
                case NarratorSpeedSetting.Slowest: return SpeedSlowest;
                case NarratorSpeedSetting.Slow:    return SpeedSlow;
                case NarratorSpeedSetting.Fast:    return SpeedFast;
                case NarratorSpeedSetting.Fastest: return SpeedFastest;
                default:                           return SpeedDefault;
            }
        }

        /// <summary>
        /// The System Voice's own rate multiplier per setting (1.0 = normal).
        /// </summary>
        public static float SystemVoiceRateFor(NarratorSpeedSetting setting)
        {
            switch (setting)
            {
                case NarratorSpeedSetting.Slowest: return 0.75f;
                case NarratorSpeedSetting.Slow:    return 0.9f;
                case NarratorSpeedSetting.Fast:    return 1.1f;
                case NarratorSpeedSetting.Fastest: return 1.2f;
                default:                           return 1f;
            }
        }

        /// <summary>The setting's label key.</summary>
        public static string LabelKey(NarratorSpeedSetting setting)
        {
            return "voice.speed" + setting;
        }

        public static float Speed
        {
            get
            {
                string cli = CommandLineArgs.ValueAfter("-narratorSpeed");
                // Values from the command line count only when strictly between 0.5 and 2;
                // anything else falls back to the saved setting.
                return cli != null
                       && float.TryParse(cli, System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out float s)
                       && s > 0.5f && s < 2f
                    ? s
                    : SpeedFor(GameSettings.NarratorSpeed);
            }
        }

        /// <summary>The System Voice's effective rate — <see cref="SystemVoiceRateFor"/> of the saved setting; there is no command-line override.</summary>
        public static float SystemVoiceRate => SystemVoiceRateFor(GameSettings.NarratorSpeed);

        public static string StyleFor(NarratorVoiceOption option) => StyleFor(option?.Style);

        /// <summary>
        /// The style an activation will ask for: <c>-narratorStyle</c> when given, else the
        /// passed style, else <see cref="DefaultStyle"/>.
        /// </summary>
        public static string StyleFor(string style)
        {
            string cli = CommandLineArgs.ValueAfter("-narratorStyle");
            if (!string.IsNullOrEmpty(cli))
                return cli.ToUpperInvariant();
            return string.IsNullOrEmpty(style) ? DefaultStyle : style;
        }

        public static int WorkersFor(int logicalCores, NarratorPerformanceClass performance)
        {
            // Any class other than Capable gets one worker.
            if (performance != NarratorPerformanceClass.Capable)
                return 1;
            // One worker per CoresPerWorker logical cores, at least one and at most MaxWorkers.
            return Math.Max(1, Math.Min(MaxWorkers, logicalCores / CoresPerWorker));
        }

        /// <summary>The pipeline's concurrency on this machine.</summary>
        public static int Workers
        {
            get
            {
                HardwareSnapshot hardware = HardwareSnapshot.Capture();
                // Captures hardware and reads the stored record on every get, so callers should
                // read this once rather than inside loops.
                return WorkersFor(hardware.ProcessorCount, NarratorCalibration.Current());
            }
        }

        /// <summary>
        /// Flow-matching steps per utterance (<c>-narratorSteps</c> override, 2 to 16). Without a
        /// measurement, <see cref="StepsMiddle"/> on a machine presumed capable and
        /// <see cref="StepsReduced"/> otherwise; with one, <see cref="StepsReduced"/> on a reduced
        /// machine, and on a capable one <see cref="StepsFull"/> at or below
        /// <see cref="FullQualityMaxRtf"/>, else <see cref="StepsMiddle"/>.
        /// </summary>
        public static int Steps
        {
            get
            {
                string cli = CommandLineArgs.ValueAfter("-narratorSteps");
                // Parsed with the current culture, unlike the speed and calibration values;
                // out-of-range counts are ignored.
                if (cli != null && int.TryParse(cli, out int n) && n >= 2 && n <= 16)
                    return n;
                NarratorCalibration.Record record = NarratorCalibration.Stored();
                if (record == null)
                    return NarratorCalibration.Current() == NarratorPerformanceClass.Capable ? StepsMiddle : StepsReduced;
                if (record.Class != NarratorPerformanceClass.Capable)
                    return StepsReduced;
                return record.Rtf <= FullQualityMaxRtf ? StepsFull : StepsMiddle;
            }
        }

        public static readonly NarratorSpeedSetting[] SpeedSettings =
        {
            NarratorSpeedSetting.Slowest,
            NarratorSpeedSetting.Slow,
            NarratorSpeedSetting.Default,
            NarratorSpeedSetting.Fast,
            NarratorSpeedSetting.Fastest,
        };
    }

    /// <summary>A voice's name and culture.</summary>
    public class NarratorVoiceInfo
    {
        public NarratorVoiceInfo(string name, string culture)
        {
            Name = name ?? "";
            Culture = culture ?? "";
        }

        public string Name { get; }
        public string Culture { get; }
    }

    /// <summary>A platform System Voice, with its quality read off its name.</summary>
    public sealed class SystemVoiceInfo : NarratorVoiceInfo
    {
        public SystemVoiceInfo(string name, string culture) : base(name, culture) { }

        public SystemVoiceQuality Quality
        {
            get
            {
                // Premium is checked first, so a name with both words counts as Premium.
                if (Name.IndexOf("Premium", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SystemVoiceQuality.Premium;
                if (Name.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SystemVoiceQuality.Enhanced;
                return SystemVoiceQuality.Standard;
            }
        }

        public bool IsEnhanced => Quality != SystemVoiceQuality.Standard;
    }
}
