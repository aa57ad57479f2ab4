using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The loot heap's five tiers: which tier a pile shows, and each tier's size on the floor
    /// (in world units), its art's top, its mound's depth and its badge's scale. Tier 0 is the
    /// empty heap.
    /// </summary>
    public static class VoteCombatLootPileTiers
    {
        public const int MaxTier = 5;
        /// <summary>The empty heap's art top.</summary>
        public const float EmptyArtTop = 0.15f;

        /// <summary>The least value each tier shows from, tier 1 upward.</summary>
        private static readonly int[] TierFloors = { 1, 25, 75, 150, 300 };
        private static readonly float[] Widths = { 0.75f, 1.0f, 1.3f, 1.6f, 1.9f, 2.2f };
        private static readonly float[] ArtTops = { EmptyArtTop, 0.35f, 0.55f, 0.8f, 1.05f, 1.3f };
        private static readonly float[] MoundZs = { 0f, 0.02f, 0.05f, 0.08f, 0.12f, 0.16f };
        private static readonly float[] Scales = { 1f, 1f, 1.08f, 1.16f, 1.24f, 1.32f };

        /// <summary>A pile's worth for the heap: its gold plus one for each item unit.</summary>
        public static int ValueOf(LootPileSnapshot pile)
        {
            if (pile == null) return 0;
            int value = Math.Max(0, pile.Gold);
            if (pile.Items != null)
            {
                foreach (KeyValuePair<string, int> item in pile.Items) value += Math.Max(0, item.Value);
            }
            return value;
        }

        /// <summary>The tier a pile shows: 0 when empty, then by its worth.</summary>
        public static int TierFor(LootPileSnapshot pile)
        {
            int value = ValueOf(pile);
            int tier = 0;
            for (int i = 0; i < TierFloors.Length; i++)
            {
                if (value >= TierFloors[i]) tier = i + 1;
            }
            return tier;
        }

        /// <summary>The line over the heap: its gold, and how many items lie in it.</summary>
        public static string BannerText(LootPileSnapshot pile)
        {
            if (pile == null || pile.IsEmpty) return string.Empty;
            int items = 0;
            if (pile.Items != null)
            {
                foreach (KeyValuePair<string, int> item in pile.Items) items += Math.Max(0, item.Value);
            }
            string gold = Math.Max(0, pile.Gold).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return items > 0 ? gold + " +" + items.ToString(System.Globalization.CultureInfo.InvariantCulture) : gold;
        }

        public static float WidthFor(int tier) => Widths[Clamp(tier)];
        public static float ArtTopFor(int tier) => ArtTops[Clamp(tier)];
        public static float MoundZFor(int tier) => MoundZs[Clamp(tier)];
        public static float ScaleFor(int tier) => Scales[Clamp(tier)];

        /// <summary>The banner stands a little above the art's top.</summary>
        public static float BannerTopFor(int tier) => ArtTopFor(tier) + 0.45f;

        /// <summary>A richer heap is drawn a little larger than its footprint.</summary>
        public static float VisualBoostFor(int tier) => 1f + 0.04f * Clamp(tier);

        /// <summary>The badge grows with the heap, from 1 at tier 1.</summary>
        public static float BadgeScaleFor(int tier) => 1f + 0.06f * Math.Max(0, Clamp(tier) - 1);

        private static int Clamp(int tier) => Math.Max(0, Math.Min(MaxTier, tier));
    }
}
