using DG.Tweening;
using Syretec.HostUi;
using Syretec.VoteCombat.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Syretec.ReadingPrompt
{
	/// The turn bookmark: a cloth ribbon reading "Turn x of y" that rises into place when
	/// shown and sways when the page grows. The skip ends either motion at once (Settle).
	public sealed class TurnBookmarkView : MonoBehaviour, IHostMotion
	{
		// The label's ink alpha on the cloth.
		public const float LabelAlpha = 0.94f;
		public const float DropSeconds = 0.45f;

		[SerializeField] RectTransform cloth;
		[SerializeField] TMP_Text label;
		[SerializeField] TMP_Text number;
		[SerializeField] TMP_FontAsset duper;
		[SerializeField] PromptPageView page;

		Vector2 hang;
		bool hangKnown;
		Tween drop;
		float swingStep;
		float swingAfter;
		float swingStarted = -1f;

		public float Scale => transform.localScale.y;
		public float ClothHeight => cloth.sizeDelta.y * Scale;
		public bool AtRest => drop == null;
		RectTransform Root => (RectTransform)transform;

		void Awake() { KeepHang(); }

		void OnEnable() { page.Grew += Swing; Drop(); }
		void OnDisable() { page.Grew -= Swing; Settle(); }

		/// Lays out "Turn x of y" at the ribbon's 28.5 (TurnBookmarkLayout) and fits the
		/// cloth to it.
		/// THE STATE THIS OWNS: the cloth's height and both texts.
		public void SetTurn(int current, int limit)
		{
			string text = Localization.T("prompt.turn");
			var measure = new TmpTextMeasurer(duper, duper);
			// The 28.5 target is divided by the view's scale, so the ribbon keeps its size on
			// screen whatever the transform's scale.
			var layout = TurnBookmarkLayout.Lay(text, current, limit, measure, 28.5f / Scale);
			// 129.5 is taken as the laid-out text width, so the pens are offset to centre it on
			// the cloth.
			float pen = (cloth.sizeDelta.x - 129.5f) / 2f;
			cloth.sizeDelta = new Vector2(cloth.sizeDelta.x, layout.ClothHeight);

			var font = VoteCombatScriptFont.For(duper, text);
			PromptTextStyle.Lettering(label, duper, font, 0.2f, layout.LabelSize);
			// The layout's tracking, expressed in the label's own ems.
			label.characterSpacing = layout.LabelSize > 0f ? layout.LabelTrackingUnits / layout.LabelSize * 100f : 0f;
			label.alpha = LabelAlpha;
			label.text = text;
			PromptFrame.PlaceText(label.rectTransform, pen + layout.LabelPenX,
				layout.LabelBaseline, layout.LabelWidth + 8f, Vector2.zero, 0f);

			PromptTextStyle.Lettering(number, duper, duper, 0f, layout.NumberSize);
			// Kerning off, so the digits sit at the measured pens.
			number.fontFeatures.Remove(UnityEngine.TextCore.OTL_FeatureTag.kern);
			number.text = layout.NumberMarkup;
			PromptFrame.PlaceText(number.rectTransform, pen + layout.NumberPens[0], layout.NumberBaseline,
				layout.NumberWidth + 8f, Vector2.zero, 0f);
		}

		/// Ends every motion of this view at once: the skip must not leave her falling or swinging.
		/// THE STATE THIS OWNS: none (overwrites the drop & the swing by design).
		public void Settle()
		{
			drop?.Kill(false);
			drop = null;
			// Before Awake has recorded the hang, no position is forced.
			if (hangKnown) Root.anchoredPosition = hang;
			swingStarted = -1f;
			cloth.localRotation = Quaternion.identity;
		}

		void KeepHang()
		{
			if (hangKnown) return;
			// Kept once, so later Drop calls always return to the original rest position, never to
			// a position mid-rise.
			hang = Root.anchoredPosition;
			hangKnown = true;
		}

		/// The rise: the cloth starts offset by as much of it as lies below the page's
		/// edge, at most its own height, and moves back to where it hangs.
		/// THE STATE THIS OWNS: the position (the run position).
		void Drop()
		{
			KeepHang();
			drop?.Kill(false);
			drop = null;
			if (!HostUiMotion.Enabled || !Application.isPlaying)
			{
				Root.anchoredPosition = hang;
				return;
			}
			// The rise starts from as far as the cloth hangs below the page's height, between zero
			// and the cloth's own height.
			float depth = Mathf.Max(0f, Mathf.Min(ClothHeight, page.Height - hang.y));
			Root.anchoredPosition = hang + new Vector2(0f, depth);
			drop = Root.DOAnchorPosY(hang.y, DropSeconds).SetEase(Ease.OutCubic).SetUpdate(true)
				.SetLink(gameObject)
				.OnComplete(() => drop = null);
			// The rise also starts a 60 step sway, held back until the rise ends.
			StartSwing(60f, DropSeconds);
		}

		/// The page has grown: the cloth sways by the step (TurnBookmarkLayout.Swing).
		void Swing(float step) { StartSwing(step, 0.3f); }

		void StartSwing(float step, float afterSeconds)
		{
			// A sway asked for while inactive or with motion off is dropped.
			if (!HostUiMotion.Enabled || !isActiveAndEnabled) return;
			swingStep = step;
			swingAfter = afterSeconds;
			swingStarted = Time.unscaledTime;
		}

		void LateUpdate()
		{
			if (swingStarted < 0f) return;
			float t = Time.unscaledTime - swingStarted;
			// The sway stops 1.32 s after its delay, and at once if motion is turned off mid-sway.
			if (t > swingAfter + 1.3199999f || !HostUiMotion.Enabled)
			{
				swingStarted = -1f;
				cloth.localRotation = Quaternion.identity;
				return;
			}
			float landed = TurnBookmarkLayout.Swing(swingStep, t - swingAfter);
			cloth.localRotation = Quaternion.Euler(0f, 0f, landed);
		}
	}
}
