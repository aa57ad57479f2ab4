using System;
using TMPro;
using UnityEngine;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The voice screen's subtitle, localized and broken into two lines at the
    /// sentence end nearest its middle. It refreshes when the locale changes.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public sealed class VoiceSubtitle : MonoBehaviour
    {
        [SerializeField] string key = "voice.subtitle";

        void OnEnable()
        {
            Localization.OnLocaleChanged += Apply;
            Apply();
        }

        void OnDisable() => Localization.OnLocaleChanged -= Apply;

        void Apply() => GetComponent<TMP_Text>().text = BrokenAtSentence(Localization.T(key));

        /// <summary>
        /// A text of more than one sentence breaks after the sentence end
        /// nearest the middle; a one-sentence text is returned whole (trimmed).
        /// </summary>
        public static string BrokenAtSentence(string text)
        {
            // Null comes back as an empty string; empty comes back unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            var trimmed = text.Trim();
            var best = -1;
            // The last character is skipped because a full stop at the very end would leave no
            // second line.
            for (var i = 0; i < trimmed.Length - 1; i++)
            {
                var c = trimmed[i];
                // Latin marks count only before a space, so decimals and abbreviations inside a
                // word do not break; CJK full-width marks break on their own.
                var stop = ((c == '.' || c == '!' || c == '?') && trimmed[i + 1] == ' ')
                        || c == '。' || c == '！' || c == '？';
                if (!stop) continue;
                // On a tie the earlier sentence end wins, because only a strictly nearer one
                // replaces it.
                if (best < 0 || Mathf.Abs(i - trimmed.Length / 2) < Mathf.Abs(best - trimmed.Length / 2))
                    best = i;
            }
            if (best < 0) return trimmed;
            var first = trimmed.Substring(0, best + 1);
            var second = trimmed.Substring(best + 1).TrimStart();
            // If nothing is left after the break, the text stays on one line.
            return second.Length == 0 ? trimmed : first + "\n" + second;
        }
    }
}
