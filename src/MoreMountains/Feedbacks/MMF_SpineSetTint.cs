using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
	/// <summary>
	/// This feedback lets you control the tint color of a spine character.
	/// </summary>
	[AddComponentMenu("")]
	[FeedbackHelp("Sets a spine character's tint color.")]
	[FeedbackPath("Spine/SpineSetTint")]
	public class MMF_SpineSetTint : MMF_Feedback
	{
		/// the possible ways to set a tint color
		public enum ColorModes { Instant, Tween }

        /// a static bool used to disable all feedbacks of this type at once
        public static bool FeedbackTypeAuthorized = true;

		[MMFInspectorGroup("Target", true, 58, true)]
		/// Spine Animation Controller to apply the tint to.
		[Tooltip("Spine Animation Controller to apply the tint to.")]
		public SpineUIAnimationController TargetSpineUIAnimationController;

		[MMFInspectorGroup("Color", true, 36)]
		/// the selected color mode :
		/// None : set the tint color instantly,
		/// Tween : lerps from the current color to the destination one
		[Tooltip("the selected color mode :" +
		         "None : set the tint color instantly,"  + 
		         "Tween : lerps from the current color to the destination one")]
		public ColorModes ColorMode = ColorModes.Instant;
		/// how long the color of the text should change over time
		[Tooltip("how long the color of the text should change over time")]
		[MMFEnumCondition("ColorMode", (int)ColorModes.Tween)]
		public float Duration = 0.2f;
		/// the destination color
		[Tooltip("the destination color")]
		public Color DestinationColor = Color.yellow;
		/// the curve to use when interpolating towards the destination color
		[Tooltip("the curve to use when interpolating towards the destination color")]
		[MMFEnumCondition("ColorMode", (int)ColorModes.Tween)]
		public AnimationCurve ColorCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
		/// if this is true, calling that feedback will trigger it, even if it's in progress. If it's false, it'll prevent any new Play until the current one is over
		[Tooltip("if this is true, calling that feedback will trigger it, even if it's in progress. If it's false, it'll prevent any new Play until the current one is over")]
		public bool AllowAdditivePlays = false;
        public bool AffectColorAlpha = true;

		/// the duration of this feedback is the duration of the color transformation, or 0 if instant
		public override float FeedbackDuration { get { return (ColorMode == ColorModes.Instant) ? 0f : ApplyTimeMultiplier(Duration); } set { Duration = value; } }
		public override bool HasAutomatedTargetAcquisition => true;

		protected Color _initialColor;
		protected Coroutine _coroutine;

		/// <summary>
		/// Finds the target controller on the owner or its parents
		/// </summary>
		protected override void AutomateTargetAcquisition()
		{
			// Lookup order: the owner, then its parents (including inactive ones), then the
			// controller of a character representation found in a parent.
			TargetSpineUIAnimationController = TryGettingSpineUIAnimationController(Owner.gameObject);
		}

		public static SpineUIAnimationController TryGettingSpineUIAnimationController(GameObject ownerGameObject)
		{
			SpineUIAnimationController anime = null;
			anime = ownerGameObject.GetComponent<SpineUIAnimationController>();

			if(anime == null)
			{
				anime = ownerGameObject.GetComponentInParent<SpineUIAnimationController>(true);
			}

			if (anime == null)
			{
				SpineUICharacterRepresentation rep = ownerGameObject.GetComponentInParent<SpineUICharacterRepresentation>(true);
				if(rep != null)
				{
					anime = rep.spineUIAnimationController;
				}
			}

			if(anime != null)
			{
				return anime;
			}

			return null;
		}

		/// <summary>
		/// Get target automatically on add
		/// </summary>
		public override void OnAddFeedback()
		{
			base.OnAddFeedback();
			TargetSpineUIAnimationController = TryGettingSpineUIAnimationController(Owner.gameObject);
		}

		/// <summary>
		/// Custom init
		/// </summary>
		/// <param name="owner"></param>
		protected override void CustomInitialization(MMF_Player owner)
		{
			base.CustomInitialization(owner);
			if (Active && (TargetSpineUIAnimationController == null) && (owner != null))
			{
				TargetSpineUIAnimationController = TryGettingSpineUIAnimationController(Owner.gameObject);
			}
		}

		/// <summary>
		/// On play, we change our color
		/// </summary>
		/// <param name="position"></param>
		/// <param name="feedbacksIntensity"></param>
		protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f)
		{
			if (!Active || !FeedbackTypeAuthorized || (TargetSpineUIAnimationController == null))
			{
				return;
			}

			// The current colour is captured on every play that is not blocked, so each tween starts from whatever
			// tint is showing. Restore returns to the colour before the most recent play.
			if ((ColorMode == ColorModes.Instant) || AllowAdditivePlays || (_coroutine == null))
			{
				_initialColor = GetColorFromSkeletonAnimation();
			}

			switch (ColorMode)
			{
				case ColorModes.Instant:
					ApplyColorToSkeletonAnimation(DestinationColor);
					break;
				case ColorModes.Tween:
					// When additive plays are off, a tween already running blocks new ones. The
					// instant mode always applies.
					if (!AllowAdditivePlays && (_coroutine != null))
					{
						return;
					}
					_coroutine = Owner.StartCoroutine(ChangeColor());
					break;
			}
		}

		/// <summary>
		/// Changes the graphic's color over time
		/// </summary>
		/// <returns></returns>
		protected virtual IEnumerator ChangeColor()
		{
			float journey = NormalPlayDirection ? 0f : FeedbackDuration;
			IsPlaying = true;

			// Also exits straight away when the duration is 0. In that case only the final colour
			// below is applied.
			while ((journey >= 0) && (journey <= FeedbackDuration) && (FeedbackDuration > 0))
			{
				float remappedTime = MMFeedbacksHelpers.Remap(journey, 0f, FeedbackDuration, 0f, 1f);
				SetColor(remappedTime);

				journey += NormalPlayDirection ? FeedbackDeltaTime : -FeedbackDeltaTime;
				yield return null;
			}

			// The final colour is applied after the loop ends, because the step that overshoots
			// the duration is never drawn. This guarantees the tween lands exactly on its end
			// value.
			SetColor(FinalNormalizedTime);
			_coroutine = null;
			IsPlaying = false;
		}

		/// <summary>
		/// Sets the graphic's color
		/// </summary>
		/// <param name="time"></param>
		protected virtual void SetColor(float time)
		{
			if (ColorMode == ColorModes.Tween)
			{
				float colorCurveEvaluate = ColorCurve.Evaluate(time);
				// LerpUnclamped allows curve values outside 0..1 to overshoot past either colour.
				ApplyColorToSkeletonAnimation(Color.LerpUnclamped(_initialColor, DestinationColor, colorCurveEvaluate));
			}
		}

		/// <summary>
		/// On stop, we stop our color coroutine if needed
		/// </summary>
		/// <param name="position"></param>
		/// <param name="feedbacksIntensity"></param>
		protected override void CustomStopFeedback(Vector3 position, float feedbacksIntensity = 1.0F)
		{
			base.CustomStopFeedback(position, feedbacksIntensity);
			if (!Active)
			{
				return;
			}
            
			if (_coroutine != null)
			{
				Owner.StopCoroutine(_coroutine);
				_coroutine = null;
			}
		}

		/// <summary>
		/// On restore, we put our color back to its original value
		/// </summary>
		protected override void CustomRestoreInitialValues()
		{
			if (!Active || !FeedbackTypeAuthorized)
			{
				return;
			}

			ApplyColorToSkeletonAnimation(_initialColor);
		}

		private Color GetColorFromSkeletonAnimation()
		{
			return TargetSpineUIAnimationController.skeletonGraphic.color;
		}

		private void ApplyColorToSkeletonAnimation(Color color)
		{
			if (AffectColorAlpha)
			{
				TargetSpineUIAnimationController.skeletonGraphic.color = color;
			}
			else
			{
				Color destColor = color;
				// When alpha is not affected, the skeleton keeps its current alpha, so fades
				// driven elsewhere are not overwritten.
				destColor.a = TargetSpineUIAnimationController.skeletonGraphic.color.a;
				TargetSpineUIAnimationController.skeletonGraphic.color = destColor;
			}
		}
	}
}
