using System;
using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using TMPro;
using UnityEngine;

namespace Syretec.GameOver
{
    // The winners' top-answers card: one answer at a time, turning onto the next page every few seconds.
    public sealed class TopAnswersCard : MonoBehaviour, IHostMotion
    {
        [Tooltip("The block: placed by the Game Over stage layout (its Body child is what the entrance moves).")]
        [SerializeField] private RectTransform card;
        [Tooltip("The block's entrance (book = its Body, header = its banner).")]
        [SerializeField] private MenuOpenMotion entrance;
        [Tooltip("What turns: the answer card stands on it (its CanvasGroup fades through a turn).")]
        [SerializeField] private RectTransform sheet;
        [Tooltip("The game's answer card (Prefabs/AnswerSlot.prefab).")]
        [SerializeField] private AnswerSlot answerCard;
        // A page's hold: a base plus a share per letter, clamped.
        const float BaseHold = 4f, HoldPerLetter = 0.06f, MinHold = 6f, MaxHold = 12f;

        private IReadOnlyList<TopAnswerPage> pages = Array.Empty<TopAnswerPage>();
        private int current;

        public bool HasPages => pages.Count > 0;
        internal TopAnswerPage Current => pages[current];
        internal RectTransform Sheet => sheet;
        internal AnswerSlot AnswerCard => answerCard;

        // Takes the pages and lays the first one at its resting pose.
        public void Show(IReadOnlyList<TopAnswerPage> answers)
        {
            pages = answers ?? Array.Empty<TopAnswerPage>();
            current = 0;
            if (!HasPages) return;
            Lay();
            Turns.Begin(Hold(Current));
            Pose(-1f); // rigid at the resting pose
        }
        // The layout places the card: shown only where the plan shows the top answers.
        public void PlaceCard(bool shown, Rect rect)
        {
            card.gameObject.SetActive(shown);
            if (shown) GameOverStageLayout.Place(card, rect.position, rect.size, 1f);
        }

        public void PlayEntrance(float delay)
        {
            bool mounted = card.gameObject.activeInHierarchy;
            if (entrance != null && mounted) entrance.PlayOpen(delay);
        }
        public void ShowNext()
        {
            if (!HasPages) return;
            Next();
            Turns.Begin(Hold(Current));
            Pose(-1f); // rigid at the reading pose until a turn's first tick
        }

        // Only a card with more than one page turns.
        public void Advance(float seconds)
        {
            // A single page never turns, so its clock is never advanced.
            if (pages.Count < 2 || seconds <= 0f) return;
            Pose(Turns.Advance(seconds));
        }
        PageTurnClock turns;
        /// <summary>
        /// The clock is made on first use. When a turn completes, it moves to the next page and
        /// takes that page's hold.
        /// </summary>
        Syretec.HostUi.PageTurnClock Turns => turns ?? (turns = new Syretec.HostUi.PageTurnClock(_ => { Next(); return Hold(Current); }));

        // Back to the reading pose.
        public void Settle()
        {
            // The clock may not exist yet, in which case there is nothing to clear.
            turns?.Settle(); // clear a turn in progress
            if (HasPages) Pose(-1f);
        }

        // A frame hitch never advances the clock by more than a tenth of a second.
        internal void Tick(float deltaTime) => Advance(Mathf.Min(deltaTime, 0.1f));
        /// <summary>
        /// The hold is 4 s plus 0.06 s per letter, clamped to 6–12. 20 letters gives 5.2, raised to
        /// 6; 100 letters gives 10.
        /// </summary>
        internal static float Hold(TopAnswerPage page) => Mathf.Clamp(BaseHold + HoldPerLetter * (page.Answer?.Content?.Length ?? 0), MinHold, MaxHold);

        private void Update()
        {
            if (HostUiMotion.Enabled) Tick(Time.unscaledDeltaTime);
        }

        private void OnDisable() => Settle();

        private void Next()
        {
            // Wraps back to the first page after the last.
            current = (current + 1) % pages.Count;
            Lay();
        }

        private CanvasGroup sheetGroup;

        private void Pose(float progress)
        {
            // The CanvasGroup is looked up once, on the first pose.
            if (sheetGroup == null) sheetGroup = sheet.GetComponent<CanvasGroup>();
            PageTurnClock.Pose(sheet, sheetGroup, progress);
        }

        private void Lay()
        {
            var e = Current;
            answerCard.SetAnswer(e.Answer, true, true, false, false, false, false, false, e.Authors);
        }
    }
}
