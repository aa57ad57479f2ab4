using System;
using System.Collections.Generic;

namespace Syretec.Tts
{
    /// <summary>
    /// The narrator's fallback walk — one ordered plan decided off the voice catalog before
    /// anything speaks.
    ///
    /// <para>The plan opens with the saved voice's candidate (or the catalog's first option
    /// when nothing saved matches), continues with the remaining options in catalog order,
    /// and ends on the silent candidate. One plan entry stands for one engine: later options
    /// sharing an engine key are skipped, as are engines listed as failed.
    /// </para>
    /// </summary>
    public static class NarratorServicePlan
    {
        public static List<NarratorCandidate> Build(
            IReadOnlyList<NarratorVoiceOption> options,
            string savedProvider,
            string savedVoiceId,
            ICollection<string> failedEngines = null)
        {
            var plan = new List<NarratorCandidate>();
            // Ordinal matching keeps engine keys that differ only in case apart.
            var enginesSeen = new HashSet<string>(StringComparer.Ordinal);

            void Consider(NarratorVoiceOption option)
            {
                if (option == null)
                    return;
                NarratorCandidate candidate = NarratorCandidate.For(option);
                // The key is marked seen before the failed check, so a failed engine is also never
                // added by a later option with the same key.
                if (!enginesSeen.Add(candidate.EngineKey))
                    return;
                if (failedEngines != null && failedEngines.Contains(candidate.EngineKey))
                    return;
                plan.Add(candidate);
            }

            // The saved voice's candidate goes first; without a match, the catalog's first option.
            NarratorVoiceOption first = options != null && options.Count > 0
                ? NarratorVoiceCatalog.Find(options, savedProvider, savedVoiceId) ?? options[0]
                : null;
            Consider(first);

            if (options != null)
                for (int i = 0; i < options.Count; i++)
                    if (!ReferenceEquals(options[i], first))
                        Consider(options[i]);

            // Silent is added outside Consider, so it always ends the plan, even when "silent" is
            // listed as failed.
            plan.Add(new NarratorCandidate { Engine = NarratorEngine.Silent });
            return plan;
        }
    }
}
