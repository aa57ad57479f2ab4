using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Ghost-colour seam: resolves a seat's canonical ghost colour, its skin name and its
    /// portrait name, and assigns colours to claimed seats.
    /// </summary>
    public static class GhostColorResolver
    {
        // The eight ghost colours, in slot order.
        public const string Red = "Red";
        /// <summary>
        /// The order of this palette must match GhostBySlot.
        /// </summary>
        public const string Lightgrey = "Lightgrey";
        public const string Green = "Green";
        public const string Blue = "Blue";
        public const string Purple = "Purple";
        public const string Pink = "Pink";
        public const string Darkgrey = "Darkgrey";
        public const string Turquoise = "Turquoise";

        public const string SkinPrefix = "Colorized/";

        // "{GhostPortraitPrefix}{colour}" names a per-colour ghost portrait; "Ghost" is the
        // generic fallback for a colour without its own portrait.
        public const string GenericGhostPortrait = "Ghost";
        public const string GhostPortraitPrefix = "Ghost_";

        // Slot-order colour list used by ForSlotIndex, Canonical, AssignAll and FirstUnused.
        private static readonly string[] GhostBySlot = {
            Red, Lightgrey, Green, Blue, Purple, Pink, Darkgrey, Turquoise
        };

        public static IReadOnlyList<string> GhostColorsInSlotOrder => GhostBySlot;

        public static string ForSlotIndex(int slotIndex)
        {
            if (slotIndex < 0) return null;
            // Slots wrap around the palette: slot 9 gives Lightgrey, like slot 1.
            return GhostBySlot[slotIndex % GhostBySlot.Length];
        }

        public static string Canonical(string ghostColor)
        {
            if (string.IsNullOrWhiteSpace(ghostColor)) return null;
            string raw = ghostColor.Trim();
            // Accepts both a bare colour and a skin name, e.g. " colorized/blue " canonicalises to
            // "Blue".
            if (raw.StartsWith(SkinPrefix, StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(SkinPrefix.Length).Trim();
            foreach (string known in GhostBySlot)
            {
                if (string.Equals(known, raw, StringComparison.OrdinalIgnoreCase))
                    return known;
            }
            return null;
        }

        public static string SkinNameFor(string ghostColor)
        {
            string name = Canonical(ghostColor);
            return name == null ? null : SkinPrefix + name;
        }

        /// <summary>True when the colour has its own portrait (every known colour except
        /// Purple). Seats without one fall back to the generic ghost portrait.</summary>
        public static bool HasPortrait(string ghostColor)
        {
            string name = Canonical(ghostColor);
            // Purple is the only palette colour without its own portrait; unknown colours also
            // report false.
            return name != null && name != Purple;
        }

        /// <summary>Portrait name for a seat, by ghost colour.</summary>
        public static string PortraitNameFor(string ghostColor)
        {
            // E.g. "Blue" gives "Ghost_Blue"; Purple or an unknown colour gives "Ghost".
            return HasPortrait(ghostColor) ? GhostPortraitPrefix + Canonical(ghostColor) : GenericGhostPortrait;
        }

        /// <summary>Assigns a ghost colour to each player in order. A player whose slot colour
        /// is still unused takes it; the others take the first colour nobody holds, and once
        /// all eight colours are taken they fall back by the count of assigned players modulo
        /// the palette size.</summary>
        public static Dictionary<string, string> AssignAll(IReadOnlyList<string> playerIds, Func<string, int> slotIndexOf)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var used = new HashSet<string>(StringComparer.Ordinal);
            var deferred = new List<string>();
            // Null player ids give an empty map; empty ids and repeats are skipped below.
            if (playerIds == null) return result;

            // Pass 1: seats whose slot colour is still unused take it.
            foreach (string playerId in playerIds)
            {
                if (string.IsNullOrEmpty(playerId) || result.ContainsKey(playerId)) continue;
                // Without a slot lookup every seat is deferred to pass 2.
                int slot = slotIndexOf != null ? slotIndexOf(playerId) : -1;
                string color = ForSlotIndex(slot);
                if (color == null || used.Contains(color)) deferred.Add(playerId);
                else { result[playerId] = color; used.Add(color); }
            }

            // Pass 2: other seats take the first palette colour nobody holds; once the
            // palette is exhausted they fall back by assigned count modulo.
            foreach (string playerId in deferred)
            {
                if (result.ContainsKey(playerId)) continue;
                // Once all eight colours are used, colours repeat: with 8 assigned the ninth seat
                // gets GhostBySlot[0], Red.
                string color = FirstUnused(used) ?? GhostBySlot[result.Count % GhostBySlot.Length];
                result[playerId] = color;
                used.Add(color);
            }
            return result;
        }

        public static string FirstUnused(ICollection<string> used)
        {
            foreach (string c in GhostBySlot)
                if (used == null || !used.Contains(c)) return c;
            return null;
        }
    }
}
