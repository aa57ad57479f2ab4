/*
 * Reads skill colours from a JSON file under the streaming assets path on the first TryGetColor
 * call and caches them for later calls. Each entry key is parsed as a Skill name and each colour
 * as an HTML colour string; entries that fail either step are left out.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Lazy-loaded lookup for StreamingAssets/Crossplatform/stats/SkillMeta.json,
    /// keyed by the <see cref="Skill"/> enum. Read once and cached. An
    /// unrecognized skill key or unparseable color string is skipped rather
    /// than throwing.
    /// </summary>
    public static class SkillMetaCatalog
    {
        [Serializable]
        private sealed class SkillMetaFile
        {
            public Dictionary<string, SkillMetaEntry> items;
        }

        [Serializable]
        private sealed class SkillMetaEntry
        {
            public string color;
        }

        private const string SubPath = "Crossplatform/stats/SkillMeta.json";

        private static Dictionary<Skill, Color> colors;

        public static bool TryGetColor(Skill skill, out Color color)
        {
            EnsureLoaded();
            return colors.TryGetValue(skill, out color);
        }

        private static void EnsureLoaded()
        {
            if (colors != null)
            {
                return;
            }

            // Assigned before reading, so a failed read leaves an empty map that is never
            // reloaded, and later lookups return false instead of retrying.
            colors = new Dictionary<Skill, Color>();

            try
            {
                string json = System.IO.File.ReadAllText(
                    System.IO.Path.Combine(Application.streamingAssetsPath, SubPath));
                var file = JsonConvert.DeserializeObject<SkillMetaFile>(json);

                if (file?.items != null)
                {
                    foreach (var kvp in file.items)
                    {
                        // Parsed without ignoring case, so keys must match the enum member's
                        // spelling and case.
                        if (!Enum.TryParse(kvp.Key, out Skill skill))
                        {
                            continue;
                        }

                        if (ColorUtility.TryParseHtmlString(kvp.Value?.color, out Color parsed))
                        {
                            colors[skill] = parsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Skills parsed before the exception keep their colours.
                Debug.LogError($"[SkillMetaCatalog] Failed to load {SubPath}: {ex}");
            }
        }
    }
}
