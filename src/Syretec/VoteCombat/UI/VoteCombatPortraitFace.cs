/*
 * Finds where a character's face sits inside a shipped portrait sprite, keyed by the portrait key.
 * ResourceNameOf parses the key with VoteCombatPortraitKey.Parse and turns it into a lowercase
 * sprite base name. Character keys go through the art-name lookup, ghost keys through the ghost
 * color resolver, drawings give null, and empty or unknown kinds give "none". WindowFor looks that
 * name up in a fixed table, folding every ghost name into the single ghost entry. A null window
 * matches the null that VoteCombatPortraitDisc.Window accepts when it should use its computed
 * cover window.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     A combat portrait's face window inside the full sprite frame, per shipped sprite name.
    /// </summary>
    public static class VoteCombatPortraitFace
    {
        /// <summary>
        /// The table is keyed by lowercase base names with ordinal comparison, so lookups must use
        /// the lowercased form ResourceNameOf returns. Each Rect is given in Unity's x, y, width,
        /// height order.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Rect> Windows = new Dictionary<string, UnityEngine.Rect>(StringComparer.Ordinal) {
            ["archerguide"] = new UnityEngine.Rect(0.1775f, 0.2334f, 0.7174f, 0.7331f),
            ["bard"] = new UnityEngine.Rect(0.0249f, 0.0803f, 0.9751f, 0.9197f),
            ["bear"] = new UnityEngine.Rect(0.1152f, 0.092f, 0.8696f, 0.908f),
            ["catburglar"] = new UnityEngine.Rect(0.1178f, 0f, 0.8043f, 1.0529f),
            ["cleric"] = new UnityEngine.Rect(0.2529f, 0.2045f, 0.7143f, 0.6403f),
            ["cultistleader"] = new UnityEngine.Rect(0.0536f, 0.0324f, 0.6836f, 0.6979f),
            ["cultistminion"] = new UnityEngine.Rect(0.0116f, -0.0062f, 1.0511f, 1.1057f),
            ["custom"] = new UnityEngine.Rect(0.0109f, 0.2623f, 0.9783f, 0.6755f),
            ["dungeoninspectordoug"] = new UnityEngine.Rect(0.1202f, 0.1276f, 0.8599f, 0.7407f),
            ["fighter"] = new UnityEngine.Rect(0f, 0.0837f, 1f, 0.9163f),
            ["ghost"] = new UnityEngine.Rect(0.0211f, 0.0512f, 0.9577f, 1.0869f),
            ["giantbat"] = new UnityEngine.Rect(0.1001f, 0.0467f, 0.8929f, 0.7585f),
            ["giantrat"] = new UnityEngine.Rect(0.1699f, 0.0801f, 0.8929f, 0.7779f),
            ["goblin"] = new UnityEngine.Rect(0.1646f, 0.2824f, 0.7174f, 0.6881f),
            ["goldsnake"] = new UnityEngine.Rect(0.1104f, 0.0793f, 0.8832f, 0.856f),
            ["imp"] = new UnityEngine.Rect(0.1587f, 0.0796f, 0.7826f, 0.6548f),
            ["kobold"] = new UnityEngine.Rect(0.0536f, -0.0399f, 0.9394f, 0.9567f),
            ["labyrinthfrogboss"] = new UnityEngine.Rect(0.0435f, 0.087f, 0.913f, 0.913f),
            ["merchantbram"] = new UnityEngine.Rect(0.1087f, 0.1809f, 0.7826f, 0.7382f),
            ["mimic"] = new UnityEngine.Rect(0f, 0.0755f, 1f, 0.849f),
            ["mimicmoustache"] = new UnityEngine.Rect(0f, 0f, 0.8478f, 0.9221f),
            ["minotaur"] = new UnityEngine.Rect(-0.0162f, 0.0022f, 1.0324f, 0.9407f),
            ["mouse"] = new UnityEngine.Rect(0.1785f, 0.2027f, 0.7826f, 0.6946f),
            ["none"] = new UnityEngine.Rect(-0.2065f, 0.029f, 1.413f, 0.942f),
            ["paladin"] = new UnityEngine.Rect(0.0752f, 0.242f, 0.8477f, 0.7464f),
            ["ranger"] = new UnityEngine.Rect(0.144f, 0.251f, 0.8095f, 0.7089f),
            ["rockelemental"] = new UnityEngine.Rect(0.0768f, -0.0123f, 0.9859f, 0.939f),
            ["rogue"] = new UnityEngine.Rect(0.1095f, 0.1301f, 0.881f, 0.7855f),
            ["roguebandit"] = new UnityEngine.Rect(0.0648f, 0.3028f, 0.6304f, 0.5944f),
            ["slime"] = new UnityEngine.Rect(0.2714f, 0.233f, 0.8571f, 0.8339f),
            ["skeleton"] = new UnityEngine.Rect(-0.0395f, 0.192f, 0.8929f, 0.75f),
            ["skeletonboss"] = new UnityEngine.Rect(-0.0162f, 0.1745f, 0.8929f, 0.8104f),
            ["sorcerer"] = new UnityEngine.Rect(0.1548f, 0.2392f, 0.6304f, 0.6216f),
            ["tabaxishowman"] = new UnityEngine.Rect(0.1285f, 0.2974f, 0.7826f, 0.6852f),
            ["tiefling"] = new UnityEngine.Rect(0.2028f, 0.1968f, 0.6739f, 0.6464f),
            ["treeelemental"] = new UnityEngine.Rect(0.0536f, -0.0805f, 0.8929f, 0.7747f),
            ["troll"] = new UnityEngine.Rect(0f, 0.0132f, 1f, 0.8876f),
            ["witch"] = new UnityEngine.Rect(0.1667f, 0.1024f, 0.8333f, 0.7993f),
            ["wizard"] = new UnityEngine.Rect(0.133f, 0.2343f, 0.6739f, 0.6313f),
            ["wizard2"] = new UnityEngine.Rect(0.1128f, 0.0453f, 0.8987f, 0.8803f),
            ["wolf"] = new UnityEngine.Rect(0.0605f, 0f, 1f, 0.8827f),
        };

        /// <summary>The window itself, null when the key carries no window (drawings, unknown names).</summary>
        public static UnityEngine.Rect? WindowFor(string portraitKey)
        {
            // Every ghost sprite shares the one ghost window.
            var name = ResourceNameOf(portraitKey);
            // Only drawing keys reach here with a null name, because they carry their own art and
            // have no table entry.
            if (name == null)
                return null;
            // A name such as "ghostblue" is looked up as "ghost".
            if (name.StartsWith("ghost", StringComparison.Ordinal))
                name = "ghost";
            // A name with no entry gives null rather than the "none" window.
            return Windows.TryGetValue(name, out var window) ? window : (UnityEngine.Rect?)null;
        }

        /// <summary>
        ///     The lowercase base name of the shipped sprite a key selects,
        ///     null for drawings, which carry their own art.
        /// </summary>
        public static string ResourceNameOf(string portraitKey)
        {
            // Parse returns Empty for null, empty or unrecognised keys. For Character it yields
            // the text after the prefix, which may be an empty string but is never null.
            var kind = VoteCombatPortraitKey.Parse(portraitKey, out var value);
            switch (kind)
            {
                case VoteCombatPortraitKind.Character:
                    // A value matching the no-character check maps to "none". A value that exactly
                    // names a defined CharacterId member goes through
                    // PortraitSpriteLibrary.ArtNameOf. Any other value is used as it is. Every
                    // result is lowercased with the invariant culture to match the table keys.
                    return VoteCombatPortraitResolver.IsNoCharacter(value)
                        ? "none"
                        : (Enum.IsDefined(typeof(CharacterId), value)
                            ? PortraitSpriteLibrary.ArtNameOf((CharacterId)Enum.Parse(typeof(CharacterId), value))
                            : value).ToLowerInvariant();
                case VoteCombatPortraitKind.Ghost:
                    // The ghost name is lowercased with the invariant culture so that it can match
                    // the table's keys.
                    return Host.GhostColorResolver.PortraitNameFor(value).ToLowerInvariant();
                case VoteCombatPortraitKind.Drawing:
                    // Drawings return null, so WindowFor yields no window for them.
                    return null;
                default:
                    // An empty or unknown key uses the "none" sprite name, which has its own table
                    // entry.
                    return "none";
            }
        }
    }
}
