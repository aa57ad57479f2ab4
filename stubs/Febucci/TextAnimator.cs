// Stand-in for Text Animator for Unity (Febucci.UI): a text animator over a TMP label and a typewriter that reveals it over frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    /// <summary>What is known of one character of the shown text.</summary>
    public struct CharacterInfoData
    {
        public char character;
        public int index;
        /// <summary>False for characters that draw nothing (spaces, line breaks).</summary>
        public bool isRendered;
    }

    /// <summary>One character of the shown text and whether it is visible.</summary>
    public struct CharacterData
    {
        public CharacterInfoData info;
        public bool isVisible;
    }

    public enum StartTypewriterMode
    {
        FromScriptOnly = 0,
        OnEnable = 1,
        OnShowText = 2,
        AutomaticallyFromAllEvents = 3,
    }

    /// <summary>
    /// Keeps the text of a label as characters, each visible or not, and shows the label's leading
    /// visible characters through <c>TMP_Text.maxVisibleCharacters</c>.
    /// </summary>
    public abstract class TAnimCore : MonoBehaviour
    {
        string fullText = string.Empty;
        CharacterData[] characters = new CharacterData[0];
        int latestShownIndex = -1;

        /// <summary>The text with its tags; setting it starts the typewriter on this object when it types automatically.</summary>
        public string textFull
        {
            get => fullText;
            set
            {
                var typewriter = GetComponent<TypewriterCore>();
                if (typewriter != null && typewriter.enabled && typewriter.useTypeWriter
                    && (typewriter.startTypewriterMode == StartTypewriterMode.OnShowText
                        || typewriter.startTypewriterMode == StartTypewriterMode.AutomaticallyFromAllEvents))
                {
                    typewriter.ShowText(value);
                }
                else
                {
                    SetText(value, false);
                }
            }
        }

        public CharacterData[] Characters => characters;
        public int CharactersCount => characters.Length;

        /// <summary>True when every character is visible.</summary>
        public bool allLettersShown
        {
            get
            {
                foreach (var c in characters) if (!c.isVisible) return false;
                return true;
            }
        }

        /// <summary>The character shown last (a blank one before any is shown).</summary>
        public CharacterData latestCharacterShown
            => latestShownIndex >= 0 && latestShownIndex < characters.Length ? characters[latestShownIndex] : default;

        protected abstract void SetLabelText(string text);

        /// <summary>A disabled animator hides nothing: the label shows all its text again.</summary>
        protected virtual void OnDisable() => SetLabelVisibleCount(int.MaxValue);

        protected virtual void OnEnable() => RefreshVisible();

        protected abstract void SetLabelVisibleCount(int count);

        /// <summary>Sets the text; with <paramref name="hideText"/> every character starts hidden.</summary>
        public void SetText(string text, bool hideText = false)
        {
            fullText = text ?? string.Empty;
            string parsed = StripTags(fullText);
            characters = new CharacterData[parsed.Length];
            for (int i = 0; i < parsed.Length; i++)
            {
                char c = parsed[i];
                characters[i] = new CharacterData
                {
                    info = new CharacterInfoData { character = c, index = i, isRendered = !char.IsWhiteSpace(c) },
                    isVisible = !hideText,
                };
            }
            latestShownIndex = hideText ? -1 : characters.Length - 1;
            SetLabelText(StripTags(fullText, '{', '}'));
            RefreshVisible();
        }

        public void SetVisibilityChar(int index, bool isVisible, bool canPlayEffects = true)
        {
            if (index < 0 || index >= characters.Length) return;
            characters[index].isVisible = isVisible;
            if (isVisible) latestShownIndex = index;
            RefreshVisible();
        }

        public void SetVisibilityEntireText(bool isVisible, bool canPlayEffects = true)
        {
            for (int i = 0; i < characters.Length; i++) characters[i].isVisible = isVisible;
            latestShownIndex = isVisible ? characters.Length - 1 : -1;
            RefreshVisible();
        }

        /// <summary>The label shows the characters up to the first hidden one.</summary>
        void RefreshVisible()
        {
            int count = 0;
            while (count < characters.Length && characters[count].isVisible) count++;
            SetLabelVisibleCount(count);
        }

        /// <summary>The text without tags of one kind ({...} are Text Animator's own; TMP never sees them).</summary>
        internal static string StripTags(string text, char open, char close)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == open)
                {
                    int end = text.IndexOf(close, i + 1);
                    if (end > i + 1 && text.IndexOf(open, i + 1, end - i - 1) < 0) { i = end; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>The text without rich-text tags (&lt;...&gt;) and Text Animator tags ({...}).</summary>
        internal static string StripTags(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<' || c == '{')
                {
                    char close = c == '<' ? '>' : '}';
                    int end = text.IndexOf(close, i + 1);
                    if (end > i + 1 && text.IndexOf(c, i + 1, end - i - 1) < 0)
                    {
                        i = end;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Reveals the text animator's characters one by one over frames, waiting after each one the time
    /// <see cref="GetWaitAppearanceTimeOf"/> gives, then raises <see cref="onTextShowed"/>.
    /// </summary>
    public abstract class TypewriterCore : MonoBehaviour
    {
        public bool useTypeWriter = true;
        public StartTypewriterMode startTypewriterMode = StartTypewriterMode.AutomaticallyFromAllEvents;
        public bool resetTypingSpeedAtStartup = true;

        public UnityEvent onTextShowed = new UnityEvent();
        public UnityEvent onTypewriterStart = new UnityEvent();
        public UnityEvent onTextDisappeared = new UnityEvent();
        public CharacterEvent onCharacterVisible = new CharacterEvent();

        [Serializable]
        public class CharacterEvent : UnityEvent<char> { }

        TAnimCore textAnimator;
        Coroutine routine;
        bool resumeOnEnable;
        bool showing;
        // Runtime state belongs to the component that made it; a copy made by Instantiate starts afresh.
        [NonSerialized] int runtimeOwnerId;

        public bool isShowingText { get { OwnRuntime(); return showing; } private set { OwnRuntime(); showing = value; } }

        void OwnRuntime()
        {
            int id = GetInstanceID();
            if (runtimeOwnerId == id) return;
            bool copied = runtimeOwnerId != 0;
            runtimeOwnerId = id;
            if (!copied) return;
            routine = null;
            resumeOnEnable = false;
            showing = false;
        }

        public TAnimCore TextAnimator
        {
            get
            {
                if (textAnimator == null) textAnimator = GetComponent<TAnimCore>();
                return textAnimator;
            }
        }

        /// <summary>Seconds to wait after character <paramref name="charIndex"/> appears.</summary>
        protected abstract float GetWaitAppearanceTimeOf(int charIndex);

        /// <summary>Sets <paramref name="text"/> hidden and types it from the start.</summary>
        public void ShowText(string text)
        {
            var anim = TextAnimator;
            if (anim == null) return;
            if (!useTypeWriter)
            {
                anim.SetText(text, false);
                onTextShowed?.Invoke();
                return;
            }
            anim.SetText(text, true);
            StartShowingText(true);
        }

        /// <summary>Types the hidden characters; with <paramref name="restart"/> everything is hidden first.</summary>
        public void StartShowingText(bool restart = false)
        {
            var anim = TextAnimator;
            if (anim == null) return;
            if (!useTypeWriter)
            {
                anim.SetVisibilityEntireText(true);
                onTextShowed?.Invoke();
                return;
            }
            if (restart) anim.SetVisibilityEntireText(false, false);
            StopRoutine();
            isShowingText = true;
            if (!isActiveAndEnabled)
            {
                resumeOnEnable = true;
                return;
            }
            resumeOnEnable = false;
            onTypewriterStart?.Invoke();
            routine = StartCoroutine(ShowRoutine());
        }

        /// <summary>Stops typing where it is.</summary>
        public void StopShowingText()
        {
            StopRoutine();
            isShowingText = false;
            resumeOnEnable = false;
        }

        /// <summary>Shows what is left at once and reports the text shown.</summary>
        public void SkipTypewriter()
        {
            bool wasShowing = isShowingText;
            StopRoutine();
            isShowingText = false;
            resumeOnEnable = false;
            var anim = TextAnimator;
            if (anim == null) return;
            anim.SetVisibilityEntireText(true);
            if (wasShowing) onTextShowed?.Invoke();
        }

        void StopRoutine()
        {
            OwnRuntime();
            if (routine != null)
            {
                StopCoroutine(routine);
                routine = null;
            }
        }

        protected virtual void OnEnable()
        {
            OwnRuntime();
            if (resumeOnEnable && isShowingText) StartShowingText(false);
        }

        protected virtual void OnDisable()
        {
            if (isShowingText)
            {
                StopRoutine();
                resumeOnEnable = true;
            }
        }

        IEnumerator ShowRoutine()
        {
            var anim = TextAnimator;
            float waitLeft = 0f;
            for (int i = 0; i < anim.CharactersCount; i++)
            {
                if (anim.Characters[i].isVisible) continue;
                while (waitLeft > 0f)
                {
                    yield return null;
                    waitLeft -= Time.deltaTime;
                }
                if (i >= anim.CharactersCount) break;
                anim.SetVisibilityChar(i, true);
                onCharacterVisible?.Invoke(anim.Characters[i].info.character);
                waitLeft += GetWaitAppearanceTimeOf(i);
            }
            // The wait after the last character (0 unless the typewriter waits for it) ends the reveal.
            while (waitLeft > 0f)
            {
                yield return null;
                waitLeft -= Time.deltaTime;
            }
            routine = null;
            isShowingText = false;
            onTextShowed?.Invoke();
        }
    }
}

namespace Febucci.UI
{
    /// <summary>The text animator on a TextMeshPro label.</summary>
    public class TextAnimator_TMP : Core.TAnimCore
    {
        TMP_Text label;

        public TMP_Text TMProComponent
        {
            get
            {
                if (label == null) label = GetComponent<TMP_Text>();
                return label;
            }
        }

        protected override void SetLabelText(string text)
        {
            var l = TMProComponent;
            if (l != null) l.text = text;
        }

        protected override void SetLabelVisibleCount(int count)
        {
            var l = TMProComponent;
            if (l == null) return;
            if (!isActiveAndEnabled && count < CharactersCount) return;
            l.maxVisibleCharacters = count >= CharactersCount ? 99999 : count;
        }
    }

    /// <summary>A typewriter that waits per character: normal, middle (comma-like) and long (sentence end) pauses.</summary>
    public class TypewriterByCharacter : Core.TypewriterCore
    {
        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;
        public float waitMiddle = 0.2f;
        public bool avoidMultiplePunctuationWait = false;
        public bool waitForNewLines = true;
        public bool waitForLastCharacter = true;
        public bool useTypewriterWaitForDisappearances = true;

        protected override float GetWaitAppearanceTimeOf(int charIndex)
        {
            var anim = TextAnimator;
            char c = anim.Characters[charIndex].info.character;
            if (!waitForLastCharacter && anim.allLettersShown) return 0f;
            if (!waitForNewLines && (c == '\n' || c == '\r')) return 0f;
            bool nextIsPunctuation = charIndex + 1 < anim.CharactersCount && char.IsPunctuation(anim.Characters[charIndex + 1].info.character);
            switch (c)
            {
                case '.': case '!': case '?': case ';': case ':':
                    return avoidMultiplePunctuationWait && nextIsPunctuation ? waitForNormalChars : waitLong;
                case ',':
                    return avoidMultiplePunctuationWait && nextIsPunctuation ? waitForNormalChars : waitMiddle;
                default:
                    return waitForNormalChars;
            }
        }
    }
}
