using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// The Host-UI toggle medallion's face: the star stamped in when on, the On/Off word beneath.  Off shows the grey
    /// ToggleStarOff art, smaller, in the same face when it is assigned; without it the star is hidden.  The star pops in
    /// with an overshoot and a spin, and shrinks out.
    /// </summary>
    public sealed class HostToggleView : MonoBehaviour
    {
        [Tooltip("Off: the star in her page's hatch grey (ToggleStarOff), smaller, so an Off medallion never reads as missing art.")]
        [SerializeField] private Sprite offStar;
        [SerializeField, Range(.3f, 1f)] private float offScale = .7f;
        [SerializeField] private HostUiKit kit;
        [SerializeField] private Toggle toggle;
        [Tooltip("The gold star in the medallion's face.")]
        [SerializeField] private RectTransform star;
        private Image starImage;
        private Sprite onStar;
        [Tooltip("The On / Off word.")]
        [SerializeField] private TMP_Text word;
        private Tween stamp;

        public const string OnKey = "common.on";
        public const string OffKey = "common.off";

        private void OnEnable()
        {
            if (toggle != null) toggle.onValueChanged.AddListener(OnChanged);
            // The word is re-read on locale change, so it follows the language without the star
            // animating.
            Localization.OnLocaleChanged += ShowWord;
            Show(animate: false);
        }

        private void OnDisable()
        {
            if (toggle != null) toggle.onValueChanged.RemoveListener(OnChanged);
            Localization.OnLocaleChanged -= ShowWord;
            stamp?.Kill(true);
        }

        private void OnChanged(bool on) => Show(animate: HostUiMotion.Enabled);

        private void ShowWord()
        {
            if (word != null && toggle != null) word.text = Localization.T(toggle.isOn ? OnKey : OffKey);
        }

        private void Show(bool animate)
        {
            ShowWord();
            if (star == null || toggle == null) return;
            bool on = toggle.isOn;
            // Completing the previous stamp runs its OnComplete, so an off shrink finishes its
            // sprite swap before a new state starts.
            stamp?.Kill(true);
            if (starImage == null)
            {
                starImage = star.GetComponent<Image>();
                // The sprite on the Image at first use is taken as the on art; Wear later swaps
                // between it and offStar.
                onStar = starImage != null ? starImage.sprite : null;
            }
            bool greyOff = offStar != null && starImage != null;     // no off art or no Image: Off hides the star
            // Only the grey off star rests smaller; the on star, and an off star with no grey art,
            // rest at 1.
            float rest = on || !greyOff ? 1f : offScale;
            if (!animate)
            {
                Wear(on);
                star.gameObject.SetActive(on || greyOff);
                star.localScale = Vector3.one * rest;
                star.localRotation = Quaternion.identity;
                return;
            }
            var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
            if (on)
            {
                Wear(true);
                star.gameObject.SetActive(true);
                // The on stamp starts oversized at 1.35 and tilted -12 degrees, then eases back
                // with OutBack overshoot.
                star.localScale = Vector3.one * 1.35f;
                star.localRotation = Quaternion.Euler(0f, 0f, -12f);
                stamp = DOTween.Sequence().SetUpdate(true)
                    .Join(star.DOScale(1f, motion.stampIn).SetEase(Ease.OutBack))
                    .Join(star.DOLocalRotate(Vector3.zero, motion.stampIn, RotateMode.Fast).SetEase(Ease.OutBack));
            }
            else stamp = star.DOScale(greyOff ? rest : 0f, motion.stampOut).SetEase(Ease.InBack).SetUpdate(true)
                .OnComplete(() => { Wear(false); star.gameObject.SetActive(greyOff); star.localScale = Vector3.one * rest; });
        }

        // Swaps the star's sprite to the one the state owns (ToggleStar / ToggleStarOff).
        private void Wear(bool on)
        {
            if (starImage == null || offStar == null) return;
            var traded = on ? onStar : offStar;
            if (traded != null && starImage.sprite != traded) starImage.sprite = traded;
        }
    }
}
