using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// One line of a vote-card's face: an icon and a magnitude or scope, then
    /// a verb, as localization keys. A typed record rather than a string, and
    /// side-agnostic: the same record serves player and enemy cards.
    /// </summary>
    public sealed class VoteCardFaceLine
    {
        /// <summary>
        /// Only icon, value, tone and verbKey are required. Every other part stays null or false
        /// unless given.
        /// </summary>
        public VoteCardFaceLine(
            VoteCardFaceIcon icon,
            string value,
            VoteCardFaceTone tone,
            string verbKey,
            string unitKey = null,
            string scopeKey = null,
            bool plus = false,
            CharacterStat? stat = null,
            StatusAilmentType? status = null,
            string actionId = null,
            string noteKey = null,
            string noteValue = null,
            string originKey = null,
            string targetKey = null,
            bool takesFromTarget = false)
        {
            Icon = icon;
            Value = value;
            Tone = tone;
            VerbKey = verbKey;
            UnitKey = unitKey;
            ScopeKey = scopeKey;
            Plus = plus;
            Stat = stat;
            Status = status;
            ActionId = actionId;
            NoteKey = noteKey;
            NoteValue = noteValue;
            OriginKey = originKey;
            TargetKey = targetKey;
            TakesFromTarget = takesFromTarget;
        }

        public VoteCardFaceIcon Icon { get; }
        public string Value { get; }
        public VoteCardFaceTone Tone { get; }
        public string VerbKey { get; }
        public string UnitKey { get; }
        public string ScopeKey { get; }
        public bool Plus { get; }
        // The stat a line acts on, if any.
        public CharacterStat? Stat { get; }
        public StatusAilmentType? Status { get; }
        public string ActionId { get; }
        // The trailing condition key, and NoteValue its own magnitude.
        public string NoteKey { get; }
        public string NoteValue { get; }
        // Recipient pair: the origin key and the target key of the line.
        // TakesFromTarget marks a line whose magnitude the target takes.
        public string OriginKey { get; }
        public string TargetKey { get; }
        public bool TakesFromTarget { get; }

        /// <summary>
        /// Instances are immutable, so this returns a copy with only the note swapped in. Pass null
        /// to remove a note.
        /// </summary>
        public VoteCardFaceLine WithNote(string noteKey, string noteValue = null) => new VoteCardFaceLine(
            Icon, Value, Tone, VerbKey, UnitKey, ScopeKey, Plus, Stat, Status, ActionId,
            noteKey, noteValue, OriginKey, TargetKey, TakesFromTarget);

        /// <summary>
        /// Returns a copy with the recipient trio replaced together, and every other field kept.
        /// </summary>
        public VoteCardFaceLine WithRecipient(string originKey, string targetKey, bool takesFromTarget) =>
            new VoteCardFaceLine(
                Icon, Value, Tone, VerbKey, UnitKey, ScopeKey, Plus, Stat, Status, ActionId,
                NoteKey, NoteValue, originKey, targetKey, takesFromTarget);
    }
}
