/*
 * Lazily loads the choreography picks table from StreamingAssets and keeps it in static state for
 * the session. The first Picks access sets the loaded flag and parses the file. A missing file
 * yields the empty table silently, while a read or parse error is logged and also yields the empty
 * table. LoadForTest installs a table and marks it loaded, so no disk read follows.
 */
using System;
using System.IO;
using UnityEngine;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Runtime Unity-side read of the vote-card choreography picks (StreamingAssets/VoteCombat/vote-card-choreography.json). Loaded once on first access; a missing or unparseable file reads as empty. Call Reload() after editing the file.
    /// </summary>
    public static class VoteCardChoreographyPicksFile
    {
        /// <summary>
        /// Text for the file's comment field; Parse reads only the picks key, so this string never
        /// affects what loads.
        /// </summary>
        public const string Comment =
            "Vote-card choreography, the one place it is authored: card id -> character id -> the action whose choreography that character plays for the card, with * -> the card's default for every character without a pick of its own. Choreography only (the card's gameplay always runs its actionId). A performer plays its own pick, else the card default, else the card's actionId, else the card-kind default, skipping any its rig has no choreography for. Edit in Window/Syretec Games/Vote Card Choreography.";

        public static readonly string[] RelativePathSegments = { "VoteCombat", "vote-card-choreography.json" };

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

        private static VoteCardChoreographyPicks picks = VoteCardChoreographyPicks.Empty;
        private static bool loaded;

        public static VoteCardChoreographyPicks Picks
        {
            get
            {
                if (!loaded)
                {
                    // Set before Load runs, so a failed read is not retried on every access; the
                    // empty table stays until Reload.
                    loaded = true;
                    picks = Load();
                }
                return picks;
            }
        }

        /// <summary>Force a fresh read on next access. Used by tests / hot-swap workflows.</summary>
        public static void Reload()
        {
            // Only clears the flag, so unlike VoteCardCatalog.Reload the file is read on the next
            // Picks access, not here.
            loaded = false;
        }

        /// <summary>Install a bundle directly (tests): bypasses the StreamingAssets read.</summary>
        internal static void LoadForTest(VoteCardChoreographyPicks bundle)
        {
            picks = bundle ?? VoteCardChoreographyPicks.Empty;
            loaded = true;
        }

        private static VoteCardChoreographyPicks Load()
        {
            string path = FilePath;
            // A missing file is not logged, unlike the parse failure below.
            if (!File.Exists(path)) return VoteCardChoreographyPicks.Empty;
            try
            {
                return VoteCardChoreographyPicks.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VoteCardChoreographyPicksFile] Failed to parse {Path.GetFileName(path)}: {ex.Message}");
                return VoteCardChoreographyPicks.Empty;
            }
        }
    }
}
