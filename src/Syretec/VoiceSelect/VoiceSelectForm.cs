using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Syretec.HostUi;
using Syretec.Tts;

namespace Syretec.VoiceSelect {
    /// <summary>
    /// A narrator's sample, set in ink: blind-revealed word by word while the
    /// audition speaks, and shown whole in full ink otherwise.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public sealed class InkedSampleLine : MonoBehaviour, IHostMotion {

        /// <summary>
        /// How many characters are uncovered per second, before an audition's pace.
        /// </summary>
        [SerializeField, Min(1)] private float charactersPerSecond = 28f;

        /// <summary>The words still to come, as a share of the ink's alpha.</summary>
        [Tooltip("The words still to come, as a share of the ink's alpha.")]
        [SerializeField, Range(0f, 1f)] private float unspokenAlpha = 0.66f;

        /// <summary>With motion off, a speaking line shows this share of its text inked.</summary>
        [Tooltip("With motion off, a speaking line shows this share of its text inked.")]
        [SerializeField, Range(0f, 1f)] private float stillShare = 0.55f;

        private TMP_Text label;
        private string line = string.Empty;
        private bool speaking;
        private float pace = 1f;
        private float startedAt;
        /// <summary>
        /// -1 means nothing drawn yet, so the first Draw never matches and always writes the label.
        /// </summary>
        private int shown = -1;

        // Punctuation a line breaks after, held with the closers that trail it.
        private const string PhraseEnds = "、。，！？；：!?";
        private const string Closers = "」』）”’)";

        private TMP_Text Label => label != null ? label : label = GetComponent<TMP_Text>();

        /// <summary>Whether an audition is showing in the label.</summary>
        public bool Speaking => speaking;

        /// <summary>
        /// Characters uncovered so far.
        /// </summary>
        public int Spoken => Mathf.Max(0, shown);

        /// <summary>
        /// The label's line, set in full ink and unspoken, until <see cref="Speak"/>
        /// begins an audition.
        /// </summary>
        public void SetLine(string text) {
            line = text ?? string.Empty;
            speaking = false;
            shown = -1;
            Draw(line.Length);
        }

        /// <summary>Blind-reveals the line on the utterance's clock, at its pace.</summary>
        public void Speak(float speed) {
            speaking = true;
            // Pace is floored at 0.1 so a zero or negative speed still advances the reveal.
            pace = Mathf.Max(0.1f, speed);
            startedAt = VoiceMotionClock.Now;
            // Resetting shown forces a redraw even when the new cut equals the last one.
            shown = -1;
            Draw(SpokenNow());
        }

        /// <summary>Ends the audition and shows the whole line in full ink.</summary>
        public void Stop() {
            speaking = false;
            // shown is left as it was, so Spoken keeps reporting the last revealed count after a
            // stop.
            Draw(line.Length);
        }

        /// <summary>Snaps the line to the present instant.</summary>
        public void Settle() => Draw(speaking ? SpokenNow() : line.Length);

        private void LateUpdate() {
            if (speaking) Draw(SpokenNow());
        }

        private int SpokenNow() {
            // One flag, one pace: motion off shows a placeholder share, not the whole line.
            float elapsed = HostUiMotion.Enabled
                ? (VoiceMotionClock.Now - startedAt) * charactersPerSecond * pace
                : stillShare * line.Length;
            // Example: 0.5 s at 28 chars/s and pace 1 gives 14 characters, clamped to the line's
            // length.
            return Mathf.Clamp(Mathf.FloorToInt(elapsed), 0, line.Length);
        }

        private void Draw(int spoken) {
            // Phrase-stepped: the label softens on a word's edge, so ink only changes there.
            int cut = WordEnd(line, spoken);
            // Skipping the text write when the cut is unchanged avoids rebuilding the label every
            // frame.
            if (cut == shown) return;
            shown = cut;
            Label.text = Phrased(line, cut, unspokenAlpha);
        }

        /// <summary>
        /// The spoken share, stepped to a boundary the eye reads as a word end:
        /// the spoken character count on a spaceless line, or the last space
        /// on a spaced line, so a soft edge never lands on a half-formed word.
        /// </summary>
        public static int WordEnd(string text, int spoken) {
            if (string.IsNullOrEmpty(text) || spoken >= text.Length) return text?.Length ?? 0;
            if (spoken <= 0) return 0;
            // The spoken index sitting on a space already ends a word.
            if (char.IsWhiteSpace(text[spoken])) return spoken;
            // LastIndexOf searches backwards from spoken, so on "ab cd" with spoken 4 this finds
            // the space at 2.
            int space = text.LastIndexOf(' ', spoken);
            if (space >= 0) return space;
            // A spaceless line steps per character; a spaced line with no space
            // reached yet shows nothing inked.
            return IsSpaceless(text) ? spoken : 0;
        }

        /// <summary>
        /// The line in ink: spoken share at full strength, the rest faded by alpha tags.
        /// A cut of 0 shows all faint (the audition's first beat); a cut at the length
        /// shows plain unfaded ink.
        /// </summary>
        public static string Inked(string text, int cut, float alpha) {
            // A full cut returns the text untouched with no alpha tag.
            if (string.IsNullOrEmpty(text) || cut >= text.Length) return text ?? string.Empty;
            string faint = Faint(alpha);
            // Example: text "hello", cut 2, alpha 0.66 gives "he<alpha=#A8>llo".
            return cut > 0 ? text.Substring(0, cut) + faint + text.Substring(cut) : faint + text;
        }

        /// <summary>
        /// <see cref="Inked"/> with line breaks the label can honour.
        /// A spaceless line is cut into unbreakable phrases after its punctuation
        /// (、。，！？；：!? and the closers that trail it), with a zero-width space
        /// between phrases; a spaced line holding Hangul keeps each word whole
        /// (<see cref="Worded"/>); any other line is plain ink.
        /// </summary>
        public static string Phrased(string text, int cut, float alpha) {
            if (string.IsNullOrEmpty(text)) return Inked(text, cut, alpha);
            if (!IsSpaceless(text)) {
                if (!HasHangul(text)) return Inked(text, cut, alpha);
                return Worded(text, cut, alpha);
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length + 64);
            bool inPhrase = false;
            for (int i = 0; i < text.Length; i++) {
                // The fade tag goes before the phrase's opening nobr, so a faint phrase can start
                // mid-phrase.
                if (i == cut) sb.Append(Faint(alpha));
                if (!inPhrase) sb.Append("<nobr>");
                inPhrase = true;
                sb.Append(text[i]);
                bool breaks = PhraseEnds.IndexOf(text[i]) >= 0 || Closers.IndexOf(text[i]) >= 0;
                // A break waits while the next character is a closer, so "。」" stays in the same
                // phrase as its text.
                if (breaks && (i + 1 >= text.Length || Closers.IndexOf(text[i + 1]) < 0)) {
                    // No zero-width space follows the final phrase.
                    sb.Append(i + 1 < text.Length ? "</nobr><zwsp>" : "</nobr>");
                    inPhrase = false;
                }
            }
            if (inPhrase) sb.Append("</nobr>");
            return sb.ToString();
        }

        /// <summary>
        /// Word-safe inline layout for a paced line: <c>&lt;nobr&gt;</c> keeps each
        /// word on one line, so wrapping reaches only at the spaces between words.
        /// </summary>
        public static string Worded(string text, int cut, float alpha) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length + 64);
            bool inWord = false;
            for (int i = 0; i < text.Length; i++) {
                // The fade tag may fall inside a word; the nobr around it is unaffected.
                if (i == cut) sb.Append(Faint(alpha));
                bool space = char.IsWhiteSpace(text[i]);
                // Spaces stay outside nobr so wrapping can happen there.
                if (space && inWord) {
                    sb.Append("</nobr>");
                    inWord = false;
                } else if (!space && !inWord) {
                    sb.Append("<nobr>");
                    inWord = true;
                }
                sb.Append(text[i]);
            }
            if (inWord) sb.Append("</nobr>");
            return sb.ToString();
        }

        private static bool HasHangul(string text) {
            // 44032 to 55203 is the precomposed Hangul syllables block; jamo alone are not
            // detected.
            foreach (char c in text) if (c >= 44032 && c <= 55203) return true;
            return false;
        }

        private static string Faint(float alpha) =>
            "<alpha=#" + Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f).ToString("X2") + ">";

        /// <summary>
        /// Only the ASCII space counts; other whitespace leaves a line treated as spaceless.
        /// </summary>
        private static bool IsSpaceless(string text) => !string.IsNullOrEmpty(text) && text.IndexOf(' ') < 0;

        /// <summary>Whether <see cref="Phrased"/> marks a line's own breaks.</summary>
        public static bool BreaksItsOwnLines(string text) => IsSpaceless(text) || HasHangul(text);
    }

    /// <summary>
    /// The lectern: the narrator's name, the audition medallion and the
    /// sample line, laid out once per language so the card fits the sample.
    /// </summary>
    public sealed class VoiceLectern : MonoBehaviour {

        [SerializeField] private TMP_Text voiceName;
        [SerializeField] private VoicePlayMedallion medallion;
        [Tooltip("The medallion as a button: the pointer's, and the pad's from the speed rail (Up) or Continue's row.")]
        [SerializeField] private Button play;
        [SerializeField] private InkedSampleLine sample;
        [SerializeField] private VoiceNarrator narrator;
        [Header("Layout (once per language)")]
        [Tooltip("The card's block (its medallion, name, sample and tome; top-anchored children) and her page under it.")]
        [SerializeField] private RectTransform card;
        [SerializeField] private RectTransform paper;
        [Tooltip("What sits under the card on the page: it moves down with a taller card.")]
        [SerializeField] private RectTransform[] below = Array.Empty<RectTransform>();
        [SerializeField, Min(1f)] private float cardHeight = 240f;
        [SerializeField, Min(1f)] private float tallCardHeight = 264f;
        [Tooltip("Lines of sample the short card holds.")]
        [SerializeField, Min(1)] private int shortCardLines = 2;

        public NarratorVoiceOption Voice { get; private set; }

        public event Action PlayPressed;

        /// <summary>The medallion's button — the pad begins an audition through it.</summary>
        public Button Play => play;

        /// <summary>The card's height for this language — the page's section spacer matches.</summary>
        public float CardHeight { get; private set; }

        // Seams for the page's choreography: the card, the sample's label and the narrator.
        internal RectTransform Card => card;
        internal TMP_Text SampleLabel => sample != null ? sample.GetComponent<TMP_Text>() : null;
        internal RectTransform Narrator => narrator != null ? (RectTransform)narrator.transform : null;

        public void Nod() {
            if (narrator != null) narrator.Nod();
        }

        private void Awake() {
            if (play != null) play.onClick.AddListener(() => PlayPressed?.Invoke());
        }

        // Re-shows the name and sample whenever the locale changes.
        private void OnEnable() {
            Localization.OnLocaleChanged += ShowText;
            ShowText();
        }

        private void OnDisable() {
            Localization.OnLocaleChanged -= ShowText;
        }

        /// <summary>Shows the narrator's identity and play state.</summary>
        public void Show(NarratorVoiceOption voice, VoicePlayState state, float speed) {
            // Voice is compared by reference, so an equal but distinct option still redraws.
            bool switching = voice != Voice;
            Voice = voice;
            // A new voice redraws the name and the sample line.
            if (switching) ShowText();
            SetState(state, speed);
        }

        /// <summary>Settles the surfaces on play/pause/advance: medallion, narrator's talk, and the sample line's paging.</summary>
        public void SetState(VoicePlayState state, float speed) {
            // A sample already speaking is not restarted.
            bool narrating = medallion != null && medallion.State == VoicePlayState.Speaking;
            if (medallion != null) medallion.SetState(state);
            if (narrator != null) narrator.SetSpeaking(state == VoicePlayState.Speaking);
            if (sample == null) return;
            // Speaking again while already speaking keeps the current reveal instead of restarting
            // it.
            if (state == VoicePlayState.Speaking && !narrating) sample.Speak(speed);
            else if (state != VoicePlayState.Speaking) sample.Stop();
        }

        private void ShowText() {
            if (voiceName != null) voiceName.text = Voice != null ? NarratorVoiceSelection.DisplayName(Voice) : string.Empty;
            if (sample == null) return;
            sample.SetLine(Quoted(Localization.T("voice.sample"), Localization.CurrentLocale));
            LayOut();
        }

        // Once per language: the resting positions are captured the first time, the card's
        // height follows the sample's measured lines, and the card, page, sample,
        // narrator and the parts below are moved by the extra height.
        private void LayOut() {
            if (card == null) return;
            TMP_Text text = sample.GetComponent<TMP_Text>();
            // Resting positions are captured once, so every later layout offsets from the original
            // places, never from the last move.
            if (!rested) {
                rested = true;
                rest = new Layout {
                    Card = card.anchoredPosition,
                    Paper = paper != null ? paper.anchoredPosition : Vector2.zero,
                    Sample = text.rectTransform.sizeDelta,
                    Narrator = narrator != null ? ((RectTransform)narrator.transform).anchoredPosition : Vector2.zero,
                    Below = Array.ConvertAll(below, part => part != null ? part.anchoredPosition : Vector2.zero),
                };
            }
            // A line that marks its own breaks needs no balancing, nor its margins.
            SettingsBalancedText balance = text.GetComponent<SettingsBalancedText>();
            bool inline = InkedSampleLine.BreaksItsOwnLines(Localization.T("voice.sample"));
            // Toggles only on a mismatch; margins are zeroed when balancing is switched off, not
            // restored when it is turned back on.
            if (balance != null && balance.enabled == inline) {
                balance.enabled = !inline;
                if (inline) text.margin = Vector4.zero;
            }
            // More lines than the short card holds take the tall card.
            float wanted = Lines(text, rest.Sample.x) > shortCardLines ? tallCardHeight : cardHeight;
            CardHeight = wanted;
            // The drop is 0 for the short card, and with defaults 24 for the tall card.
            float drop = wanted - cardHeight;
            card.sizeDelta = new Vector2(card.sizeDelta.x, wanted);
            // Half the drop keeps the card's top edge fixed when it is centre-anchored and grows
            // by the full drop.
            card.anchoredPosition = rest.Card - new Vector2(0f, drop / 2f);
            if (paper != null) {
                paper.sizeDelta = new Vector2(paper.sizeDelta.x, wanted);
                paper.anchoredPosition = rest.Paper - new Vector2(0f, drop / 2f);
            }
            // The sample grows by the extra height on its fixed width.
            text.rectTransform.sizeDelta = rest.Sample + new Vector2(0f, drop);
            // The narrator moves with the card's centre; the parts below by the whole drop.
            if (narrator != null)
                ((RectTransform)narrator.transform).anchoredPosition = rest.Narrator - new Vector2(0f, drop / 2f);
            for (int i = 0; i < below.Length; i++)
                if (below[i] != null) below[i].anchoredPosition = rest.Below[i] - new Vector2(0f, drop);
        }

        /// <summary>
        /// How many lines the label's text wraps across at this width, measured against
        /// the preferred heights of one and two rows of a single letter, without margins.
        /// </summary>
        public static int Lines(TMP_Text text, float width) {
            if (text == null || string.IsNullOrEmpty(text.text)) return 0;
            // Refresh the host text first so the measure reads the current string.
            HostUiText html = text.GetComponent<HostUiText>();
            if (html != null) html.Refresh();
            // Measured without the label's margins, which are restored afterwards.
            Vector4 margin = text.margin;
            text.margin = Vector4.zero;
            // One-row height gives the base; the two-row difference gives the height of each extra
            // line.
            float idle = text.GetPreferredValues("A", width, 0f).y;
            float reach = text.GetPreferredValues("A\nA", width, 0f).y;
            float used = text.GetPreferredValues(text.text, width, 0f).y;
            // Margins are restored even though zero margins were used for measuring.
            text.margin = margin;
            float pitch = Mathf.Max(1f, reach - idle);
            // Example: idle 30, reach 60, used 90 gives pitch 30 and 1 + 2 = 3 lines; the pitch is
            // at least 1 so there is no divide by zero.
            return 1 + Mathf.Max(0, Mathf.RoundToInt((used - idle) / pitch));
        }

        // Every resting edge the layout re-anchors from — one per part, so no gap has to be
        // derived through a proportion at a size the layout is about to change.
        private struct Layout {
            public Vector2 Card, Paper, Sample, Narrator;
            public Vector2[] Below;
        }

        /// <summary>
        /// A line in the language's own double quotes.
        /// Presentation only: every lookup keeps the bare string.
        /// </summary>
        public static string Quoted(string line, LanguageCode locale) {
            // A null line returns an empty string; an empty line returns with no quotes around it.
            if (string.IsNullOrEmpty(line)) return line ?? string.Empty;
            switch (locale) {
                case LanguageCode.De: return "„" + line + "“";      // 99 low-9 opener, 66 closer
                case LanguageCode.Pl: return "„" + line + "”";      // low-9 opener, 99 closer
                case LanguageCode.Fr: return "«\u00A0" + line + "\u00A0»"; // no-break space inside
                case LanguageCode.Ru:
                case LanguageCode.Es:
                case LanguageCode.It: return "«" + line + "»";      // no space inside
                case LanguageCode.Ja: return "「" + line + "」";     // no space by convention
                default: return "“" + line + "”";                   // en/zh: curly quotes
            }
        }

        private Layout rest;
        private bool rested;
    }
}
