using System;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     What a portrait key means:
    ///     "empty", "character:&lt;CharacterId&gt;", "ghost:&lt;GhostColor&gt;", "drawing:&lt;CombatantId&gt;".
    /// </summary>
    public enum VoteCombatPortraitKind
    {
        Empty,
        Character,
        Ghost,
        Drawing
    }

    /// <summary>
    ///     The vote view's own vocabulary for one portrait: either a
    ///     shipped sprite (character art, ghost art) or a drawing.
    /// </summary>
    public static class VoteCombatPortraitKey
    {
        public const string Empty = "empty";
        private const string CharacterPrefix = "character:";
        private const string GhostPrefix = "ghost:";
        private const string DrawingPrefix = "drawing:";

        /// <summary>"character:&lt;CharacterId&gt;"; empty/null maps to the empty key.</summary>
        public static string Character(string characterId)
        {
            return !string.IsNullOrEmpty(characterId) ? CharacterPrefix + characterId : Empty;
        }

        /// <summary>"ghost:&lt;GhostColor&gt;".</summary>
        public static string Ghost(string ghostColor)
        {
            // A null color still yields the ghost prefix with nothing after it, not the empty key,
            // unlike Character and Drawing.
            return GhostPrefix + (ghostColor ?? string.Empty);
        }

        /// <summary>"drawing:&lt;CombatantId&gt;".</summary>
        public static string Drawing(string combatantId)
        {
            return !string.IsNullOrEmpty(combatantId) ? DrawingPrefix + combatantId : Empty;
        }

        /// <summary>
        ///     Splits a portrait key into kind + remainder.
        ///     The remainder is "&lt;CharacterId&gt;" for Character, "&lt;GhostColor&gt;" for Ghost,
        ///     "&lt;CombatantId&gt;" for Drawing; null for the empty key.
        ///     Unknown prefixes fall back to Empty.
        /// </summary>
        public static VoteCombatPortraitKind Parse(string key, out string value)
        {
            value = null;
            // Null and "" both count as empty; value stays null only in that case and for unknown
            // prefixes.
            if (string.IsNullOrEmpty(key))
                return VoteCombatPortraitKind.Empty;
            // Prefixes are matched case-sensitively, so "Character:x" reads as Empty.
            if (key.StartsWith(CharacterPrefix, StringComparison.Ordinal))
            {
                // The remainder can be empty, for example from "ghost:", and callers get "" rather
                // than null.
                value = key.Substring(CharacterPrefix.Length);
                return VoteCombatPortraitKind.Character;
            }

            if (key.StartsWith(GhostPrefix, StringComparison.Ordinal))
            {
                value = key.Substring(GhostPrefix.Length);
                return VoteCombatPortraitKind.Ghost;
            }

            if (key.StartsWith(DrawingPrefix, StringComparison.Ordinal))
            {
                value = key.Substring(DrawingPrefix.Length);
                return VoteCombatPortraitKind.Drawing;
            }

            return VoteCombatPortraitKind.Empty;
        }
    }
}
