using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>Where a character's head and face sit around its mouth, as
    /// fractions of its bounds' height. A rig facing left mirrors the boxes.
    ///
    /// A rig with no entry of its own uses the average of the declared ones.</summary>
    public static class StageRigAnchors
    {
        /// <summary>Places the head and face boxes of a rig around its mouth,
        /// scaled by the height of its bounds.</summary>
        public static void Resolve(CharacterId rig, Rect bounds, Vector2 mouth, bool facingRight,
            out Rect head, out Rect face)
        {
            // A rig missing from ByRig falls back to Average instead of failing.
            var found = ByRig.TryGetValue(rig, out var geometry);
            var box = found ? geometry.Head : Average.Head;
            var collar = found ? geometry.Face : Average.Face;
            // Both boxes scale by the bounds' height alone. For example, a height of 100 with
            // Behind 0.27 puts the box's edge 27 behind the mouth.
            var size = bounds.height;
            head = Place(box, size, mouth, facingRight);
            face = Place(collar, size, mouth, facingRight);
        }

        static Rect Place(Box box, float size, Vector2 mouth, bool facingRight)
        {
            // Facing left swaps Behind and Ahead, which mirrors the box about the mouth's x.
            var behind = facingRight ? box.Behind : box.Ahead;
            var ahead = facingRight ? box.Ahead : box.Behind;
            // Above is subtracted from mouth.y, so a smaller y counts as higher up.
            return Rect.MinMaxRect(mouth.x - behind * size, mouth.y - box.Above * size,
                mouth.x + ahead * size, mouth.y + box.Below * size);
        }

        static readonly (Box Head, Box Face) Average =
            (new Box(0.27f, 0.19f, 0.34f, 0.08f), new Box(0.16f, 0.12f, 0.15f, 0.06f));

        /// <summary>Each declared rig's head and face boxes.</summary>
        static readonly Dictionary<CharacterId, (Box Head, Box Face)> ByRig =
            new Dictionary<CharacterId, (Box, Box)>
            {
                {
                    CharacterId.MerchantBram,
                    (new Box(0.311f, 0.241f, 0.395f, 0.144f), new Box(0.203f, 0.115f, 0.110f, 0.090f))
                },
                {
                    CharacterId.Troll,
                    (new Box(0.142f, 0.130f, 0.164f, 0.052f), new Box(0.099f, 0.078f, 0.121f, 0.028f))
                },
                {
                    CharacterId.Paladin,
                    (new Box(0.283f, 0.137f, 0.356f, 0.055f), new Box(0.137f, 0.103f, 0.134f, 0.055f))
                },
                {
                    CharacterId.RogueBandit,
                    (new Box(0.352f, 0.259f, 0.439f, 0.079f), new Box(0.207f, 0.186f, 0.253f, 0.058f))
                },
            };

        /// <summary>A box's extent around the mouth, per whole bounds height.</summary>
        readonly struct Box
        {
            /// <summary>
            /// All four values are fractions of the bounds' height, measured out from the mouth.
            /// </summary>
            public readonly float Behind, Ahead, Above, Below;

            public Box(float behind, float ahead, float above, float below)
            {
                Behind = behind;
                Ahead = ahead;
                Above = above;
                Below = below;
            }
        }
    }
}
