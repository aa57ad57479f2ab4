using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// One intent an authored card line expresses: its UI key plus the concrete numbers
    /// its gameplay applies, and optionally the stat whose color tints the value.
    /// </summary>
    public sealed class DescriptionSegment
    {
        /// <param name="statColorStat">The stat to tint {{value}} with, or null to leave it uncolored.</param>
        public DescriptionSegment(string uiKey, IReadOnlyDictionary<string, string> parameters, CharacterStat? statColorStat = null)
        {
            UiKey = uiKey;
            // A null map becomes empty so Param can look up without a null check.
            Params = parameters ?? new Dictionary<string, string>();
            // Null here means the rendered value gets no stat color.
            StatColorStat = statColorStat;
        }

        /// <summary>The card's UI key (e.g. "UI_NAME_ComposureVolley1").</summary>
        public string UiKey { get; }

        /// <summary>The step's concrete numbers keyed by param name, or empty.</summary>
        public IReadOnlyDictionary<string, string> Params { get; }

        /// <summary>The stat whose color styles the value, or null for a move that doesn't raise a stat.</summary>
        public CharacterStat? StatColorStat { get; }

        /// <summary>The concrete number for one authored {{token}}, or null when this segment doesn't carry it.</summary>
        public string Param(string name) =>
            name != null && Params.TryGetValue(name, out var value) ? value : null;
    }
}
