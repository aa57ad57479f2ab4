using System;
using System.Collections.Generic;
using System.IO;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Unity-side read of the vote-card catalog
    /// (StreamingAssets/Crossplatform/actions/vote-cards.json).
    ///
    /// Loaded once on first access and cached for the session: the file is
    /// read-only at runtime. Call <see cref="Reload"/> from a test or after
    /// replacing the file.
    /// </summary>
    public static class VoteCardCatalog
    {
        /// <summary>Path (relative to Application.streamingAssetsPath) of the catalog JSON.</summary>
        public static readonly string[] RelativePathSegments =
        {
            "Crossplatform", "actions", "vote-cards.json"
        };

        /// <summary>
        /// Built one segment at a time with Path.Combine so each platform gets its own separator.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string root = Application.streamingAssetsPath;
                foreach (string segment in RelativePathSegments)
                    root = Path.Combine(root, segment);
                return root;
            }
        }

        private static VoteCardCatalogData data = VoteCardCatalogData.Empty;
        private static bool loaded;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set before the read, so a missing or broken file is tried only once per
            // session and then stays Empty until Reload.
            loaded = true;
            data = LoadFromStreamingAssets();
        }

        public static VoteCardCatalogData Data { get { EnsureLoaded(); return data; } }

        public static IReadOnlyList<VoteCardDefinition> All => Data.All;

        public static VoteCardDefinition Get(string id) => Data.Get(id);

        /// <summary>
        /// The cards whose pools include the tag.
        /// </summary>
        public static IReadOnlyList<VoteCardDefinition> ForPool(string poolTag) => Data.ForPool(poolTag);

        /// <summary>The matchups table.</summary>
        public static IReadOnlyList<MatchupDefinition> Matchups => Data.Matchups;

        /// <summary>The enemy-family ladders.</summary>
        public static IReadOnlyList<EnemyFamilyDefinition> EnemyFamilies => Data.EnemyFamilies;

        /// <summary>The balance table, as a queryable list.</summary>
        public static IReadOnlyList<BalanceRow> BalanceTable => Data.BalanceTable;

        /// <summary>The tier stat tuples (HP, purse, XP).</summary>
        public static IReadOnlyList<TierDefinition> Tiers => Data.Tiers;

        /// <summary>Force a fresh read now. Used by tests / hot-swap workflows.</summary>
        public static void Reload()
        {
            // Clearing the flag first is what makes EnsureLoaded read the file again at once.
            loaded = false;
            EnsureLoaded();
        }

        /// <summary>
        /// Install a bundle directly (tests): bypasses the StreamingAssets read.
        /// </summary>
        internal static void LoadForTest(VoteCardCatalogData bundle)
        {
            // A null bundle installs Empty, so later queries never see null data.
            data = bundle ?? VoteCardCatalogData.Empty;
            loaded = true;
        }

        internal static void LoadForTest(string json)
        {
            LoadForTest(VoteCardJsonMapper.Parse(json));
        }

        private static VoteCardCatalogData LoadFromStreamingAssets()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                Debug.LogError($"[VoteCardCatalog] vote-cards.json not found at {path}");
                // A missing file logs an error and returns Empty rather than throwing, so callers
                // see no cards.
                return VoteCardCatalogData.Empty;
            }

            try
            {
                var bundle = VoteCardJsonMapper.Parse(File.ReadAllText(path));
                Debug.Log($"[VoteCardCatalog] Loaded {bundle.All.Count} vote cards, {bundle.Matchups.Count} matchups, {bundle.EnemyFamilies.Count} families");
                return bundle;
            }
            catch (Exception ex)
            {
                // Any parse failure, including a duplicate card id, is logged and the catalog
                // reads as Empty.
                Debug.LogError($"[VoteCardCatalog] Failed to parse {Path.GetFileName(path)}: {ex.Message}");
                return VoteCardCatalogData.Empty;
            }
        }
    }
}
