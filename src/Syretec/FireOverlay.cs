using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Syretec.Quality;
using Syretec.VoteCombat.UI;

namespace Syretec
{
    /// <summary>
    /// The fire scene overlay: a heat glow along the floor and looping flame
    /// columns that flare in one after another, each standing on its bottom edge.
    /// </summary>
    public sealed class FireOverlay : ISceneOverlay
    {
        private const float GlowHeight = 0.62f;
        private const float FlareSeconds = 0.45f;
        private const string Burning = "burning";

        private readonly SceneOverlayPresenter presenter;
        private readonly System.Random random;

        public FireOverlay(ISceneOverlayHost host, System.Random random = null)
        {
            presenter = new SceneOverlayPresenter(host, RandomEventOverlay.Fire);
            this.random = random ?? new System.Random();
        }

        public IEnumerator Show(RandomEventEffect effect)
        {
            return presenter.Show(Build);
        }

        public void Clear()
        {
            presenter.Clear();
        }

        /// <summary>Heat glow first under every flame, each flame looping from
        /// its own first frame so they never burn together.</summary>
        private Tween Build(RectTransform root, SceneOverlayArt art)
        {
            Graphic glow = VoteCombatUiFactory.Image("Heat glow", root, null, 0f, false);
            glow.material = art.Band;
            var rect = glow.rectTransform;
            SceneOverlayPresenter.AlongFloor(rect, GlowHeight);

            var sequence = DOTween.Sequence();
            // With no drawings there is no frame size to size flames from; only the glow is shown.
            if (art.Drawings.Count == 0)
            {
                return sequence;
            }

            Rect frame = art.Drawings[0].rect;
            float dayHeight = root.rect.height;
            // Density comes from the quality profile, so lower settings draw fewer flame columns.
            foreach (FlamePlacement placement in FlameLayout.Arrange(GameQualityService.Profile.FlameOverlayDensity, art.Drawings.Count, art.DrawingsPerSecond, random))
            {
                RectTransform flame = VoteCombatUiFactory.Rect("Flame", root);
                flame.anchorMin = flame.anchorMax = new Vector2(placement.X, placement.Baseline);
                flame.pivot = new Vector2(0.5f, 0f);
                float height = placement.Height * dayHeight;
                // Width follows the first drawing's aspect so the flames are not stretched.
                flame.sizeDelta = new Vector2(height * frame.width / frame.height, height);
                // Hidden until its flare scales it up, so the flames start up
                // one after another rather than all at once.
                flame.localScale = new Vector3(1f, 0f, 1f);
                Image flameGraphic = VoteCombatUiFactory.Image("Burning", flame, null, 0f, false);
                flameGraphic.useSpriteMesh = true;
                var animator = flameGraphic.gameObject.AddComponent<ImageSequenceAnimator>();
                animator.Initialize(flameGraphic, placement.FramesPerSecond, false);
                animator.SetSequence(
                    Burning,
                    art.Drawings.Skip(placement.FirstFrame).Concat(art.Drawings.Take(placement.FirstFrame)).ToArray());
                animator.PlayLoop(Burning);
                // Inserted at its own delay so each flare starts independently inside the one
                // sequence.
                sequence.Insert(placement.Delay, flame.DOScaleY(1f, FlareSeconds).SetEase(Ease.OutBack));
            }
            return sequence;
        }
    }

    /// <summary>Where and how one flame stands: its root, its height as a share
    /// of the layer's height, its first frame, its frame rate, and when its
    /// flare is due.</summary>
    public readonly struct FlamePlacement
    {
        public FlamePlacement(float x, float baseline, float height, int firstFrame,
            float framesPerSecond, float delay)
        {
            X = x;
            Baseline = baseline;
            Height = height;
            FirstFrame = firstFrame;
            FramesPerSecond = framesPerSecond;
            Delay = delay;
        }

        public float X { get; }
        public float Baseline { get; }
        public float Height { get; }
        public int FirstFrame { get; }
        public float FramesPerSecond { get; }
        public float Delay { get; }
    }

    /// <summary>
    /// Where the fire overlay's flames stand: a back row in the middle of each
    /// cell and a front row on every cell boundary. Position, size, first frame,
    /// rate, and flare delay vary per flame from the same random source.
    /// </summary>
    public static class FlameLayout
    {
        /// <summary>The density the reference flame height was set for; other
        /// densities scale from here by √(12/d).</summary>
        private const int ReferenceDensity = 12;
        private const float ReferenceFrontHeight = 0.4f;

        private const float MaxFrontHeight = 0.5f;
        private const float BackRowScale = 0.55f;
        private const float FrontBaseline = -0.06f;
        private const float BackBaseline = 0.17f;
        private const float Stray = 0.25f;
        private const float HeightVariance = 0.12f;
        private const float RateVariance = 0.15f;

        /// <summary>The longest delay before a flame's flare.</summary>
        public const float MaxDelay = 0.35f;

        /// <summary><paramref name="perScreenWidth"/> cells across the back row
        /// — floored at one so there is always a flame — and a front row on
        /// every cell boundary.</summary>
        public static IReadOnlyList<FlamePlacement> Arrange(int perScreenWidth, int frameCount, float framesPerSecond, System.Random random)
        {
            // At least one cell, so the back row always has a flame and spacing never divides by
            // zero.
            int staging = Math.Max(1, perScreenWidth);
            float spacing = 1f / staging;
            FlamePlacement Flame(float x, float baseline, float height)
            {
                return new FlamePlacement(
                    x + Spread(random) * Stray * spacing,
                    baseline,
                    height * (1f + Spread(random) * HeightVariance),
                    random.Next(Math.Max(1, frameCount)),
                    framesPerSecond * (1f + Spread(random) * RateVariance),
                    (float)random.NextDouble() * MaxDelay);
            }

            // Height scales with √(12/d): at density 12 flames are 0.4 high, at 3 the 0.8 result
            // is capped at 0.5, and at 48 they are 0.2.
            float frontHeight = Math.Min(
                MaxFrontHeight,
                ReferenceFrontHeight * (float)Math.Sqrt(ReferenceDensity / (double)staging));

            // staging back flames plus staging + 1 boundary flames.
            var placements = new List<FlamePlacement>(2 * staging + 1);
            for (int cell = 0; cell < staging; cell++)
            {
                // The back row is added first, so its flames are built first and drawn behind the
                // front row.
                placements.Add(Flame((cell + 0.5f) * spacing, BackBaseline, frontHeight * BackRowScale));
            }

            for (int boundary = 0; boundary <= staging; boundary++)
            {
                placements.Add(Flame(boundary * spacing, FrontBaseline, frontHeight));
            }

            return placements;
        }

        /// <summary>
        /// Uniform in [-1, 1).
        /// </summary>
        private static float Spread(System.Random random) => (float)random.NextDouble() * 2f - 1f;
    }

    /// <summary>
    /// The lava scene overlay: a band along the floor, a 0.30 share of the
    /// layer's height, that rises from below the floor.
    /// </summary>
    public sealed class LavaOverlay : ISceneOverlay
    {
        private const float BandHeight = 0.3f;
        private const float RiseSeconds = 1.4f;

        private readonly SceneOverlayPresenter presenter;

        public LavaOverlay(ISceneOverlayHost host)
        {
            presenter = new SceneOverlayPresenter(host, RandomEventOverlay.Lava);
        }

        public IEnumerator Show(RandomEventEffect effect)
        {
            return presenter.Show(Build);
        }

        public void Clear()
        {
            presenter.Clear();
        }

        private static Tween Build(RectTransform root, SceneOverlayArt art)
        {
            Graphic band = VoteCombatUiFactory.Image("Lava", root, null, 0f, false);
            band.material = art.Band;
            RectTransform rect = band.rectTransform;
            SceneOverlayPresenter.AlongFloor(rect, BandHeight);
            // Below the floor from the first frame, so the band rises into view.
            rect.anchoredPosition = new Vector2(0f, -BandHeight * root.rect.height);
            return rect.DOAnchorPosY(0f, RiseSeconds).SetEase(Ease.OutCubic);
        }
    }

    /// <summary>
    /// A scene overlay's art: its drawings, their frame rate, and the band
    /// material.
    /// </summary>
    [CreateAssetMenu(menuName = "RenraVo/Scene Overlay Art", fileName = "SceneOverlayArt")]
    public sealed class SceneOverlayArt : ScriptableObject
    {
        [SerializeField] private UnityEngine.Sprite[] drawings = new UnityEngine.Sprite[0];

        [SerializeField]
        [Min(1f)]
        private float drawingsPerSecond = 12f;

        [SerializeField]
        private Material band;

        public IReadOnlyList<Sprite> Drawings => drawings;
        public float DrawingsPerSecond => drawingsPerSecond;
        public Material Band => band;

        /// <summary>The address of an overlay's art asset.</summary>
        public static string AddressOf(RandomEventOverlay kind) =>
            "Assets/MelsaVik/Addressable Groups/UIPrefabs/SceneOverlays" + "/" + kind + ".asset";

        /// <summary>Whether the art loaded while it is still wanted; otherwise
        /// logs a miss (when still wanted) and releases the load.</summary>
        public static bool Lands(IAddressableLoadHandle<SceneOverlayArt> load,
            RandomEventOverlay kind, bool stillWanted)
        {
            // A load that succeeded but is no longer wanted is released rather than used.
            if (stillWanted && load.Succeeded)
            {
                return true;
            }

            if (stillWanted)
            {
                UnityEngine.Debug.LogError(
                    $"[RandomEvents] No {kind} art at {AddressOf(kind)}; the overlay is skipped.");
            }
            load.Release();
            return false;
        }
    }
}
