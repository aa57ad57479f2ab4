using System;

namespace Syretec.Quality
{
    /// <summary>
    /// What the player asked for, as distinct from what the device allowed.
    ///
    /// The separation is deliberate and is the whole point of the object: a Steam Deck pinned to
    /// <see cref="QualityTier.Medium"/> must still show "Auto" when the pane reopens — persisting the
    /// applied tier would destroy that choice the moment it was saved.
    /// </summary>
    public readonly struct QualityTierSelection : System.IEquatable<QualityTierSelection>
    {
        public bool IsAuto { get; }

        /// <summary>Meaningful only when <see cref="IsAuto"/> is false.</summary>
        public QualityTier Tier { get; }

        /// <summary>Wire form of <see cref="Auto"/>. Tier wire ids live on <see cref="QualityTiers.Id"/>.</summary>
        public const string AutoId = "auto";
        /// <summary>
        /// The tier inside Auto is arbitrary; Equals and GetHashCode ignore it whenever IsAuto is
        /// true.
        /// </summary>
        public static readonly QualityTierSelection Auto = new QualityTierSelection(isAuto: true, tier: QualityTier.High);

        private QualityTierSelection(bool isAuto, QualityTier tier)
        {
            IsAuto = isAuto;
            Tier = tier;
        }

        /// <summary>
        /// The only way to pin a tier; any request that isn't Auto must come through here.
        /// </summary>
        public static QualityTierSelection Explicit(QualityTier tier) => new QualityTierSelection(isAuto: false, tier: tier);

        /// <summary>The persisted token — <see cref="AutoId"/>, or a tier's <see cref="QualityTiers.Id"/>.</summary>
        public string ToId() => IsAuto ? AutoId : QualityTiers.Id(Tier);

        /// <summary>
        /// Reads a persisted token. Missing or unrecognised means <b>Auto</b>: treating an unknown
        /// value as a tier would let a newer save pin an older client on a setting it predates.
        /// </summary>
        public static QualityTierSelection Parse(string id)
        {
            // Null, empty and whitespace-only tokens all read as Auto.
            if (string.IsNullOrWhiteSpace(id))
            {
                return Auto;
            }
            // Trimming means a stray space in a hand-edited file still matches a known token.
            var normalised = id.Trim();
            if (string.Equals(normalised, AutoId, StringComparison.OrdinalIgnoreCase))
            {
                return Auto;
            }
            // TryParse is case-insensitive by design: a hand-edited ini mustn't silently become Auto.
            return QualityTiers.TryParse(normalised, out var tier)
                ? Explicit(tier)
                : Auto;
        }

        /// <summary>
        /// Two Auto selections are equal even if their stored Tier fields differ.
        /// </summary>
        public bool Equals(QualityTierSelection other) =>
            IsAuto == other.IsAuto && (IsAuto || Tier == other.Tier);

        public override bool Equals(object obj) => obj is QualityTierSelection other && Equals(other);

        /// <summary>
        /// -1 can't collide with the tier hashes as long as every tier value is non-negative.
        /// </summary>
        public override int GetHashCode() => IsAuto ? -1 : (int)Tier;

        public override string ToString() => ToId();
    }

    /// <summary>Wire forms, quality level names and label keys of the tiers.</summary>
    public static class QualityTiers
    {
        /// <summary>
        /// Persisted tokens: renaming one turns older saves into Auto when they are read.
        /// </summary>
        public static string Id(this QualityTier tier) => tier switch
        {
            QualityTier.VeryLow => "veryLow",
            QualityTier.Low => "low",
            QualityTier.Medium => "medium",
            QualityTier.High => "high",
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
        };

        /// <summary>All tiers in slider order, lowest first.</summary>
        public static readonly QualityTier[] All =
        {
            QualityTier.VeryLow, QualityTier.Low, QualityTier.Medium, QualityTier.High,
        };

        public static bool TryParse(string id, out QualityTier tier)
        {
            foreach (var candidate in All)
            {
                if (string.Equals(Id(candidate), id, StringComparison.OrdinalIgnoreCase))
                {
                    tier = candidate;
                    return true;
                }
            }
            // On failure the out value is High, but callers must rely on the return value.
            tier = QualityTier.High;
            return false;
        }

        /// <summary>
        /// The <see cref="UnityEngine.QualitySettings"/> level name this tier drives —
        /// one per tier in ProjectSettings → Quality.
        /// </summary>
        public static string QualityLevelName(this QualityTier tier) => tier switch
        {
            QualityTier.VeryLow => "Very Low",
            QualityTier.Low => "Low",
            QualityTier.Medium => "Medium",
            QualityTier.High => "High",
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
        };

        /// <summary>
        /// Localization key for the tier's player-facing label.
        /// </summary>
        public static string LocalizationKey(this QualityTier tier) => tier switch
        {
            QualityTier.VeryLow => "settings.graphicsQualityVeryLow",
            QualityTier.Low => "settings.graphicsQualityLow",
            QualityTier.Medium => "settings.graphicsQualityMedium",
            QualityTier.High => "settings.graphicsQualityHigh",
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
        };
    }
}
