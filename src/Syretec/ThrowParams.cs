using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// How a throw should go: the velocity an item is hurled with in web space, and where across the player end of the
    /// board its line of fire passes. These arrive with an item use's payload.
    /// </summary>
    public readonly struct ThrowParams
    {
        /// <summary>
        /// A toss straight over the board's centre line, with no sideways offset.
        /// </summary>
        public static readonly ThrowParams CenteredToss = new ThrowParams(new Vector3(0f, 4f, -18f), 0f);

        /// <summary>The use payload's key for the throw.</summary>
        public const string PayloadKey = "throw";

        public ThrowParams(Vector3 webVelocity, float xOffsetNormalized)
        {
            WebVelocity = webVelocity;
            // Values past the board's edges are pulled back to -1 or 1.
            XOffsetNormalized = Mathf.Clamp(xOffsetNormalized, -1f, 1f);
        }

        /// <summary>The velocity the item is hurled with, in web space.</summary>
        public Vector3 WebVelocity { get; }

        /// <summary>Where across the player end of the board, -1 (the left edge) .. 1 (the right edge), the line of fire
        /// passes.</summary>
        public float XOffsetNormalized { get; }

        public static ThrowParams? FromItemUsePayload(Dictionary<string, object> use)
        {
            // Null when there is no use, no throw key, or the throw is not a dictionary, so the
            // caller can tell "no throw" from a centred one.
            if (use is null || !use.TryGetValue(PayloadKey, out object raw) || raw is not Dictionary<string, object> payload)
            {
                return null;
            }
            (Vector3 vec, float xOffset) = RollsParser.ParseFlick(payload);
            return new ThrowParams(vec, xOffset);
        }
    }
}
