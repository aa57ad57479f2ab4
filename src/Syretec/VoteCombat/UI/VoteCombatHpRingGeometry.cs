using System;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     The ring's dimensions, in the ring image's own local pixels.
    ///     <see cref="Thickness" /> is the ring's full footprint.
    /// </summary>
    public sealed class VoteCombatHpRingGeometry
    {
        /// <summary>Track width, as a fraction of the portrait's side.</summary>
        public const float ThicknessFraction = 0.14f;

        /// <summary>Floor, in screen pixels, so the arc stays visible on small portraits.</summary>
        public const float MinThicknessPixels = 11f;

        /// <summary>Ceiling, in screen pixels, for large portraits.</summary>
        public const float MaxThicknessPixels = 13f;

        /// <summary>Transparent room between the portrait's edge and the painted track.</summary>
        public const float GapPixels = 3f;

        /// <summary>Dark contour drawn along each arc.</summary>
        public const float RimPixels = 2f;

        private VoteCombatHpRingGeometry(float thickness, float gap, float rim, float screenScale)
        {
            Thickness = thickness;
            Gap = gap;
            Rim = rim;
            ScreenScale = screenScale;
        }

        public float Thickness { get; }
        public float Gap { get; }
        public float Rim { get; }

        /// <summary>Colored green/gold/red band: the track less the gap and the rim.</summary>
        public float ArcWidth => Thickness - Gap - Rim;

        /// <summary>Outer edge of the dark plate: the track less the rim.</summary>
        public float ArcReach => Thickness - Rim;

        /// <summary>
        ///     How many screen pixels one local pixel covers.
        /// </summary>
        public float ScreenScale { get; }

        /// <summary>The one scaling rule.</summary>
        public static VoteCombatHpRingGeometry For(float size, float screenScale)
        {
            // A scale at or below 0.01 falls back to 1, which also keeps the divisions below away
            // from zero.
            var scale = screenScale > 0.01f ? screenScale : 1f;
            return new VoteCombatHpRingGeometry(
                Math.Max(MinThicknessPixels, Math.Min(MaxThicknessPixels, size * scale * ThicknessFraction)) / scale,
                GapPixels / scale,
                RimPixels / scale,
                scale);
        }

        public override string ToString()
        {
            return $"track {Thickness:0.##} (gap {Gap:0.##}, arc {ArcWidth:0.##}, rim {Rim:0.##}) at scale {ScreenScale:0.###}";
        }
    }
}
