using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One head's pose at a moment: how big it is and how it is turned. Pure data, so the motion
    /// can be checked without a frame of rendering.
    /// </summary>
    public readonly struct SixSevenPose
    {
        public SixSevenPose(float scale, float rotation)
        {
            Scale = scale;
            Rotation = rotation;
        }

        /// <summary>0 hidden, 1 at rest.</summary>
        public float Scale { get; }

        /// <summary>Degrees of turn, positive counter-clockwise.</summary>
        public float Rotation { get; }
    }

    /// <summary>
    /// The whole plays inside <see cref="TotalSeconds"/>, then the view removes itself.
    ///
    /// Phases, per head:
    ///   from its AppearAt, for 0.30  appears: grows from nothing while twisting into its resting tilt;
    ///   0.85-1.65  spins a full turn in its own direction;
    ///   2.10-2.40  shrinks away.
    /// </summary>
    public static class SixSevenChoreography
    {
        public const float PopSeconds = 0.30f;
        public const float PopTwist = 25f;
        public const float SpinAt = 0.85f;
        public const float SpinSeconds = 0.80f;
        public const float LeaveAt = 2.10f;
        public const float LeaveSeconds = 0.30f;
        /// <summary>
        /// 2.10 + 0.30 = 2.40 seconds; the view destroys itself at this time, so the leave phase
        /// must end exactly here.
        /// </summary>
        public const float TotalSeconds = LeaveAt + LeaveSeconds;

        /// <summary>
        /// How much of the canvas height each head's glyph takes.
        /// </summary>
        public const float SizeShare = 0.62f;

        /// <summary>
        /// Outline width of the lettering.
        /// </summary>
        public const float StrokeWidth = 0.75f;

        /// <summary>
        /// Used for every head's outline, so both numbers share one ink whatever their own face
        /// colour.
        /// </summary>
        public static readonly Color StrokeInk = new Color(0.17f, 0.10f, 0.07f, 1f);

        /// <summary>
        /// The 6 leans counter-clockwise and the 7 leans the other way, so the two never line up and
        /// the pair always reads as deliberately composed.
        /// </summary>
        public static readonly SixSevenDigit[] Digits = new SixSevenDigit[]
        {
            new SixSevenDigit("6", 0f, -0.16f, 8f, +1, new Color(1.00f, 0.80f, 0.24f, 1f)),
            new SixSevenDigit("7", 0.35f, 0.16f, -8f, -1, new Color(0.74f, 0.50f, 1.00f, 1f)),
        };

        /// <summary>
        /// One head's pose at <paramref name="seconds"/>, which is how far into the whole play we
        /// are. Rotation runs continuously across every phase, so the pop, the spin and the leave
        /// never jump at a boundary.
        /// </summary>
        public static SixSevenPose Sample(SixSevenDigit digit, float seconds)
        {
            // Negative before the head's AppearAt; the 7 (AppearAt 0.35) has age -0.35 at zero
            // seconds and stays hidden until then.
            float age = seconds - digit.AppearAt;
            // Clamped, so the pop progress holds at 0 before appearing and at 1 once the 0.30
            // seconds are over.
            float t = Mathf.Clamp01(age / PopSeconds);

            // Twists toward its own side while popping in, meets the resting tilt at the end.
            float popTwist = -digit.SpinDirection * PopTwist * (1f - DOVirtual.EasedValue(0f, 1f, t, Ease.OutCubic));

            // One full turn in the head's own direction.
            float spinT = Mathf.Clamp01((seconds - SpinAt) / SpinSeconds);
            // spinT is 0 before 0.85 and 1 after 1.65, so the spin contributes nothing early and
            // exactly 360 degrees after, which matches the resting tilt.
            float spin = digit.SpinDirection * DOVirtual.EasedValue(0f, 360f, spinT, Ease.InOutCubic);

            // Computed before the visibility test so a hidden head still carries a continuous
            // angle; at zero seconds the 6 sits at 8 - 25 = -17 degrees.
            float rotation = digit.RestTilt + popTwist + spin;
            // Hidden before its own appearance and from TotalSeconds on, so a sample past the end
            // never shows a head.
            if (age < 0f || seconds >= TotalSeconds)
            {
                return new SixSevenPose(0f, rotation);
            }

            // The leave takes priority over the pop once LeaveAt is reached; at 2.25 seconds the
            // leave is halfway, at t = 0.5.
            float scale = seconds >= LeaveAt
                ? DOVirtual.EasedValue(1f, 0f, (seconds - LeaveAt) / LeaveSeconds, Ease.InBack)
                : DOVirtual.EasedValue(0f, 1f, t, Ease.OutBack);
            // OutBack overshoots above 1 and InBack dips below 0, so the floor at zero keeps the
            // scale from ever turning a head inside out.
            return new SixSevenPose(Mathf.Max(0f, scale), rotation);
        }
    }

    /// <summary>
    /// Shows "6" and "7" in the game's hand-lettered typeface with an outline, and waits until the
    /// view has played and removed itself.
    ///
    /// The choreography lives in <see cref="SixSevenChoreography"/> so it can be asserted without
    /// rendering a frame; this class only puts the view on screen.
    /// </summary>
    public sealed class SixSevenSpectacle : IRandomEventSpectacle
    {
        private readonly GameUIManager uiManager;

        public SixSevenSpectacle(GameUIManager uiManager)
        {
            this.uiManager = uiManager;
        }

        public IEnumerator Play(RandomEventRoll roll)
        {
            // Without a canvas there is nowhere to draw, so the event ends at once instead of
            // failing.
            Transform canvas = uiManager != null && uiManager.canvas != null ? uiManager.canvas.transform : null;
            if (canvas == null)
            {
                yield break;
            }

            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TMPro.TMP_FontAsset> handle =
                UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<TMPro.TMP_FontAsset>(
                    "Assets/MelsaVik/Fonts/DarumadropOne SDF.asset");
            // The font is loaded before any view exists, so the lettering never appears in a
            // fallback typeface.
            yield return handle;

            if (handle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded
                || handle.Result == null)
            {
                // A missing typeface is not fatal: the event just shows nothing.
                Debug.LogError("[RandomEvents] SixSeven: the lettering did not load; the numbers stay away.");
                // A failed load can still leave a valid handle, which has to be released or the
                // load would stay referenced.
                if (handle.IsValid())
                {
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
                }
                yield break;
            }

            SixSevenView view = SixSevenView.Create(canvas, handle);
            // Unity's null check turns true once the view has been destroyed at the end of its
            // play, so this waits out the whole choreography.
            while (view != null)
            {
                yield return null;
            }
            // The view releases the handle itself when it is destroyed, so it is not released here as well.
        }
    }

    /// <summary>
    /// Builds the two heads and drives their choreography.
    /// </summary>
    public sealed class SixSevenView : MonoBehaviour
    {
        private RectTransform[] numbers;
        private float clock;

        public static SixSevenView Create(Transform canvas, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TMPro.TMP_FontAsset> lettering)
        {
            RectTransform rect = Syretec.VoteCombat.UI.VoteCombatUiFactory.Stretch("[Six Seven]", canvas);
            rect.SetAsLastSibling();
            SixSevenView view = rect.gameObject.AddComponent<SixSevenView>();
            // Ties the font's lifetime to the view's object, so the font is released only after
            // the numbers using it are gone.
            AddressableReleaseOnDestroy.Bind(rect.gameObject, lettering);

            // Read after stretching, so the sizes follow the canvas; with a 1000-high canvas each
            // head is 620 units.
            Rect canvasSize = rect.rect;
            float size = canvasSize.height * SixSevenChoreography.SizeShare;

            view.numbers = new RectTransform[SixSevenChoreography.Digits.Length];
            for (int i = 0; i < view.numbers.Length; i++)
            {
                SixSevenDigit digit = SixSevenChoreography.Digits[i];
                TMPro.TextMeshProUGUI ink = Syretec.VoteCombat.UI.VoteCombatUiFactory.StrokedText(
                    digit.Text, rect, lettering.Result, size, digit.Face,
                    SixSevenChoreography.StrokeInk, SixSevenChoreography.StrokeWidth,
                    TMPro.TextAlignmentOptions.Center, out TMPro.TextMeshProUGUI halo);
                // Without wrapping turned off, a large glyph in a narrow box could break onto a
                // second line.
                ink.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                halo.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                Syretec.VoteCombat.UI.VoteCombatUiFactory.SetStrokedText(ink, halo, digit.Text);

                // One holder per head, so each turns about its own middle rather than all of them
                // about the middle of the whole grid — otherwise the 7 would swing through the 6.
                view.numbers[i] = (RectTransform)ink.transform.parent;
                // The OffsetX value is a share of the canvas width; on a 1920-wide canvas the 7
                // sits 0.16 × 1920 ≈ 307 units right of centre.
                Syretec.VoteCombat.UI.VoteCombatUiFactory.Place(view.numbers[i],
                    new Vector2(canvasSize.width * digit.OffsetX, 0f), new Vector2(size, size));
            }

            // Applied once right away, so the first frame already shows the time-zero pose with
            // both heads hidden, not at full size.
            view.Apply();
            return view;
        }

        /// <summary>Positions the numbers at a given time.</summary>
        internal void Seek(float seconds)
        {
            clock = seconds;
            Apply();
        }

        private void Update()
        {
            clock += Time.deltaTime;
            // The view is destroyed rather than given a final pose, and Play's wait loop ends on
            // that destruction.
            if (clock >= SixSevenChoreography.TotalSeconds)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            for (int i = 0; i < numbers.Length; i++)
            {
                SixSevenPose pose = SixSevenChoreography.Sample(SixSevenChoreography.Digits[i], clock);
                numbers[i].localScale = Vector3.one * pose.Scale;
                numbers[i].localEulerAngles = new Vector3(0f, 0f, pose.Rotation);
            }
        }
    }
}
