using Febucci.UI;
using Febucci.UI.Core;
using TMPro;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// One line's words: a <c>TextAnimator</c> over a TMP label, revealed by
    /// <see cref="RenraVoTypewriterByCharacter"/>.
    /// </summary>
    public sealed class PromptTypedText : MonoBehaviour
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private TextAnimator_TMP animator;
        [SerializeField] private RenraVoTypewriterByCharacter typewriter;

        private bool revealing;
        private bool blank;

        /// <summary>The line's own label.</summary>
        public TMP_Text Label => label;

        /// <summary>True while a reveal is running (false once it completes or is interrupted).</summary>
        public bool IsRevealing => revealing;

        /// <summary>The typewriter revealing the words.</summary>
        public RenraVoTypewriterByCharacter Typewriter => typewriter;

        private void Awake()
        {
            // The handler clears revealing when the typewriter finishes; it is removed again in
            // OnDestroy.
            typewriter.onTextShowed.AddListener(OnTextShowed);
        }

        private void OnDestroy()
        {
            typewriter.onTextShowed.RemoveListener(OnTextShowed);
        }

        // A reveal started or interrupted while this object was inactive resumes when it is enabled.
        private void OnEnable()
        {
            if (revealing)
            {
                // false is passed so the text already set is kept and typing only resumes.
                typewriter.StartShowingText(false);
            }
        }

        /// <summary>
        /// Stops any reveal and pours <paramref name="body"/>, after <paramref name="leading"/>, into the
        /// animator; a blank body is set as a single space.
        /// </summary>
        public void SetHidden(string leading, string body)
        {
            // Cleared before stopping the typewriter, so a later OnEnable does not restart a
            // reveal that was dropped.
            revealing = false;
            if (typewriter.isShowingText)
            {
                typewriter.StopShowingText();
            }

            blank = PromptPlannedLine.IsBlank(body);
            // A blank body is set as one space so the animator still gets text; the leading tag
            // always comes first.
            animator.SetText((leading ?? string.Empty) + (blank ? " " : body), true);
        }

        /// <summary>
        /// Starts the reveal: the first <paramref name="alreadyShown"/> non-blank characters visible at
        /// once, the typewriter revealing the rest.
        /// </summary>
        /// <param name="clipSeconds">The length of the line's voice clip, where it has one.</param>
        public void Reveal(string pacingText, float? clipSeconds, int alreadyShown = 0)
        {
            if (blank || animator.CharactersCount == 0)
            {
                // A blank or empty line has nothing to type, so it is shown at once and revealing
                // stays false.
                ShowAll();
                return;
            }

            TypewriterPacing.Pace(typewriter, string.IsNullOrEmpty(pacingText) ? " " : pacingText, clipSeconds);

            // Whitespace is made visible but not counted.
            for (int count = 0, index = 0; index < animator.CharactersCount && count < alreadyShown; index++)
            {
                // The count stops at alreadyShown, so with 3 and "a b c" the visible characters
                // are a, space, b, space, c.
                animator.SetVisibilityChar(index, true, false);

                if (!char.IsWhiteSpace(animator.Characters[index].info.character))
                {
                    count++;
                }
            }

            revealing = true;
            // While inactive the flag alone is kept, and OnEnable starts the typewriter later.
            if (isActiveAndEnabled)
            {
                typewriter.StartShowingText(false);
            }
        }

        /// <summary>The non-blank characters revealed so far.</summary>
        public int ShownCount
        {
            get
            {
                int count = 0;
                for (int index = 0; index < animator.CharactersCount; index++)
                {
                    // Counted the same way as alreadyShown in Reveal, so ShownCount can be passed
                    // back in to resume.
                    if (animator.Characters[index].isVisible
                        && !char.IsWhiteSpace(animator.Characters[index].info.character))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public void ShowAll()
        {
            revealing = false;
            if (typewriter.isShowingText)
            {
                typewriter.StopShowingText();
            }
            animator.SetVisibilityEntireText(true, false);
        }

        private void OnTextShowed()
        {
            revealing = false;
        }
    }
}
