using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
	/// <summary>
	/// Art for the Hall of Heroes, serialized onto the HallOfHeroesStage component.
	/// </summary>
	[Serializable]
	public sealed class HallOfHeroesStageArt
	{
		public Texture Wall;
		public Texture Polaroid;
		public Texture Plaque;
		public TMP_FontAsset NumberFont;
		public TMP_FontAsset CaptionFont;
		public Material MotionBlur;
	}

	/// <summary>
	/// The Hall of Heroes backdrop: the stone wall with Eloil standing before it. Everything
	/// animated here is scripted.
	///
	/// Every coordinate below is against a 1080-tall frame, and the world layer is scaled by the
	/// frame so these numbers stay right at any resolution.
	/// </summary>
	public sealed class HallOfHeroesStage : MonoBehaviour
	{
		private const float MaxBlurPixels = 140f;
		/// <summary>
		/// Blur in frame pixels is wall speed times frame scale times this factor, so 3000 wall
		/// px/s at 1080 tall gives 50 px, capped at 140.
		/// </summary>
		private const float BlurPixelsPerSpeed = 0.0166666675f;
		private const float BlurThresholdPixels = 1.5f;
		private const float EloilScale = 2.6f;
		private const float EloilFootY = -260f;
		private const float DropInSeconds = 0.45f;
		[SerializeField]
		private HallOfHeroesStageArt art = new HallOfHeroesStageArt();
		[SerializeField]
		private RectTransform eloilSlot;
		/// <summary>The camera's x along the wall, in wall pixels; the view's centre rests here.</summary>
		public double CameraX { get; set; }
		/// <summary>The place a stone number answers for; cleared stones answer with a drawing.</summary>
		public Func<long, HallOfHeroesStoneContent> StoneAt { get; set; }
		/// <summary>The live polaroid's photo frame.</summary>
		public RectTransform LivePhotoRect
		{
			// Build runs lazily here, so the photo rect exists even when it is asked for before
			// Awake.
			get
			{
				Build();
				return livePolaroid.PhotoRect;
			}
		}
		/// <summary>The font the polaroid's caption is set in.</summary>
		public TMP_FontAsset CaptionFont => art.CaptionFont;
		/// <summary>Eloil's slot, for the presenter to load; the slot is a child of this prefab.</summary>
		public CharacterRepresentationSlot EloilSlot => eloilSlot != null ? eloilSlot.GetComponent<CharacterRepresentationSlot>() : null;
		/// <summary>The views that describe the wall this frame.</summary>
		internal IReadOnlyList<HallOfHeroesStoneView> StoneViews => stoneViews;
		/// <summary>The motion blur filling this frame, in frame pixels; 0 when the wall stands still.</summary>
		internal float BlurPixels => blurPixels;
		/// <summary>Whether the live polaroid is up.</summary>
		internal bool LivePolaroidShown => livePolaroid != null && livePolaroid.Root.gameObject.activeSelf;
		private RectTransform world;
		private RectTransform wallLayer;
		private RectTransform stoneLayer;
		private readonly List<RawImage> wallTiles = new List<RawImage>();
		private readonly List<HallOfHeroesStoneView> stoneViews = new List<HallOfHeroesStoneView>();
		private readonly HashSet<Texture> drawings = new HashSet<Texture>();
		private Polaroid livePolaroid;
		private Material blurMaterial;
		private bool built;
		private double lastCameraX;
		private float blurPixels;
		// Where the live polaroid rides while it travels to its stone, and its height there;
		// null when it stands at the camera's eye.
		private Vector2? flightPosition;
		private float flightHeight;
		// The stone a carried polaroid is travelling to: it shows bare until the polaroid lands.
		private long incomingStone;
		private void Awake()
		{
			Build();
		}
		private void OnDestroy()
		{
			// The blur material is a runtime copy, and the adopted drawings belong to the stage,
			// so both are destroyed with it.
			if (blurMaterial != null) Destroy(blurMaterial);
			foreach (Texture drawing in drawings)
			{
				if (drawing != null) Destroy(drawing);
			}
			drawings.Clear();
		}
		/// <summary>Takes ownership of a drawing to destroy once the hall is torn down.</summary>
		public void AdoptDrawing(Texture drawing)
		{
			if (drawing != null) drawings.Add(drawing);
		}
		/// <summary>Destroys a drawing the hall owns.</summary>
		public void ReleaseDrawing(Texture drawing)
		{
			// Only a drawing the stage adopted gets destroyed; anything else is left alone.
			if (drawing != null && drawings.Remove(drawing)) Destroy(drawing);
		}
		private void LateUpdate()
		{
			if (!built) return;
			float deltaTime = Time.unscaledDeltaTime;
			float frame = Screen.height / 1080f;
			// A zero delta, as on a paused frame, counts as zero speed instead of dividing by
			// zero.
			double speed = deltaTime > 0 ? Math.Abs(CameraX - lastCameraX) / deltaTime : 0;
			lastCameraX = CameraX;
			blurPixels = Mathf.Min(MaxBlurPixels, (float)(speed * frame * BlurPixelsPerSpeed));
			Relayout();
		}
		/// <summary>Presents a round's drawing on the live polaroid at the camera's eye.</summary>
		public void ShowLiveDrawing(Texture drawing, string caption)
		{
			Build();
			flightPosition = null;
			livePolaroid.SetPhoto(drawing);
			livePolaroid.SetCaption(caption);
			livePolaroid.SetHeight(560f);
			livePolaroid.Root.gameObject.SetActive(true);
			StartCoroutine(DropIn(livePolaroid.Root));
		}
		/// <summary>Takes the live polaroid down.</summary>
		public void HideLiveDrawing()
		{
			if (livePolaroid != null) livePolaroid.Root.gameObject.SetActive(false);
		}
		/// <summary>
		/// Pans the wall to a stone and, when a polaroid is up, carries it down onto its plaque.
		/// </summary>
		public IEnumerator TravelToStone(long stone)
		{
			Build();
			double from = CameraX;
			double to = HallOfHeroesWallLayout.ViewXForStone(stone);
			float seconds = HallOfHeroesWallLayout.TravelSeconds(from, to);
			// The polaroid is carried only if it is up when travel begins.
			bool carrying = livePolaroid.Root.gameObject.activeSelf;
			// From the eye down onto the plaque.
			Vector2 start = new Vector2((float)(380d - from), 490f);
			Vector2 end = new Vector2(280f, 375f);
			// Stone 0 means no incoming stone, so numbering is taken to start at 1.
			incomingStone = carrying ? stone : 0;
			for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
			{
				float u = elapsed / seconds;
				CameraX = HallOfHeroesWallLayout.TravelPosition(from, to, u);
				if (carrying)
				{
					// The polaroid lands ahead of the camera.
					float carry = HallOfHeroesWallLayout.EaseInOut(Mathf.Clamp01(u * 1.6f));
					flightPosition = Vector2.Lerp(start, end, carry);
					flightHeight = Mathf.Lerp(560f, 420f, carry);
				}
				yield return null;
			}
			// The camera snaps to the exact target, since the loop stops short of u = 1; with zero
			// seconds the loop never runs and this jump is the whole move.
			CameraX = to;
			flightPosition = null;
			incomingStone = 0;
			// The carried polaroid is hidden on landing, and from then on the stone's own content
			// shows the drawing.
			if (carrying) HideLiveDrawing();
			Relayout();
		}
		/// <summary>Pans the wall to a place over the given seconds.</summary>
		public IEnumerator PanTo(double toX, float seconds)
		{
			double from = CameraX;
			for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
			{
				// A seconds value of 0 skips the loop, and the camera jumps straight to toX.
				CameraX = from + ((toX - from) * HallOfHeroesWallLayout.EaseInOut(elapsed / seconds));
				yield return null;
			}
			CameraX = toX;
		}
		private void Build()
		{
			if (built) return;
			// built is set before any children are made, so a Relayout called from Build cannot
			// rebuild.
			built = true;
			RectTransform root = (RectTransform)transform;
			world = Polaroid.NewRect("World", root);
			// Its local scale is the frame scale, set on each layout.
			world.anchorMin = world.anchorMax = world.pivot = new Vector2(0.5f, 0f);
			world.sizeDelta = Vector2.zero;
			wallLayer = Polaroid.NewRect("Wall", world);
			stoneLayer = Polaroid.NewRect("Stones", world);
			if (eloilSlot != null)
			{
				eloilSlot.SetParent(world, false);
				eloilSlot.anchorMin = eloilSlot.anchorMax = new Vector2(0.5f, 0.5f);
				eloilSlot.localScale = Vector3.one * EloilScale;
			}
			livePolaroid = Polaroid.Create(world, "LivePolaroid", art.Polaroid, art.CaptionFont);
			livePolaroid.Root.gameObject.SetActive(false);
			if (art.MotionBlur != null) blurMaterial = new Material(art.MotionBlur);
			Relayout();
		}
		private void Relayout()
		{
			RectTransform root = (RectTransform)transform;
			float frame = root.rect.height / 1080f;
			// A zero-height rect, before layout has run, would scale the world to nothing and
			// divide by zero, so layout waits.
			if (frame <= 0) return;
			world.localScale = new Vector3(frame, frame, 1f);
			double halfWidth = root.rect.width / frame * 0.5;
			// Below 1.5 px of blur the plain material is used, so a still wall skips the shader.
			Material material = blurPixels >= BlurThresholdPixels ? blurMaterial : null;
			if (material != null) material.SetFloat("_BlurPixels", blurPixels);
			// The plaques' text fades as the blur grows, so a readable stone is a still one.
			float labelAlpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(12f, 48f, blurPixels));
			LayOutWall(halfWidth, material);
			LayOutStones(halfWidth, material, labelAlpha);
			if (eloilSlot != null) eloilSlot.anchoredPosition = new Vector2((float)(-470d - CameraX), EloilFootY);
			if (livePolaroid.Root.gameObject.activeSelf)
			{
				if (flightPosition.HasValue)
				{
					livePolaroid.SetHeight(flightHeight);
					livePolaroid.Root.anchoredPosition = flightPosition.Value;
				}
				else
				{
					livePolaroid.Root.anchoredPosition = new Vector2((float)(380d - CameraX), 490f);
				}
			}
		}
		private void LayOutWall(double halfWidth, Material material)
		{
			Texture tile = art.Wall;
			if (tile == null) return;
			// The tile width is scaled so the tile is 1080 tall: a 512x1024 tile becomes 540 px
			// wide.
			double width = (double)(1080f * tile.width) / tile.height;
			long lowest = (long)Math.Floor((CameraX - halfWidth) / width);
			long highest = (long)Math.Floor((CameraX + halfWidth) / width);
			// The tile pool only grows; spare tiles are deactivated, not destroyed.
			int needed = (int)(highest - lowest + 1);
			while (wallTiles.Count < needed)
			{
				RawImage image = Polaroid.NewRawImage("WallTile", wallLayer, tile, Color.white);
				image.rectTransform.pivot = new Vector2(0.5f, 0f);
				wallTiles.Add(image);
			}
			for (int i = 0; i < wallTiles.Count; i++)
			{
				RawImage image = wallTiles[i];
				bool used = i < needed;
				image.gameObject.SetActive(used);
				if (!used) continue;
				long k = lowest + i;
				// The extra pixel of width overlaps neighbouring tiles, which hides seams between
				// them.
				image.rectTransform.sizeDelta = new Vector2((float)width + 1f, 1080f);
				image.rectTransform.anchoredPosition = new Vector2((float)(k * width + width * 0.5 - CameraX), 0f);
				// Odd tiles are mirrored horizontally, so each edge meets its own mirror image.
				image.uvRect = (k & 1) == 0 ? new Rect(0f, 0f, 1f, 1f) : new Rect(1f, 0f, -1f, 1f);
				image.material = material;
			}
		}
		private void LayOutStones(double halfWidth, Material material, float labelAlpha)
		{
			(long lowest, long highest) = HallOfHeroesWallLayout.VisibleStones(CameraX, halfWidth);
			// The count is clamped at zero, so an empty visible range parks every view.
			int needed = (int)Math.Max(0, highest - lowest + 1);
			while (stoneViews.Count < needed)
				stoneViews.Add(HallOfHeroesStoneView.Create(stoneLayer, art));
			for (int i = 0; i < stoneViews.Count; i++)
			{
				HallOfHeroesStoneView view = stoneViews[i];
				if (i >= needed)
				{
					view.Park();
					continue;
				}
				long number = lowest + i;
				HallOfHeroesStoneContent content = StoneAt?.Invoke(number) ?? new HallOfHeroesStoneContent(number);
				// The incoming stone is drawn bare until the carried polaroid lands on it, so its
				// drawing never shows twice.
				if (number == incomingStone) content = new HallOfHeroesStoneContent(content.Number);
				view.Show(content);
				view.Root.anchoredPosition = new Vector2((float)(HallOfHeroesWallLayout.StoneX(number) - CameraX), 0f);
				view.SetMaterial(material);
				view.SetLabelAlpha(labelAlpha);
			}
		}
		// A polaroid drops in with a short settle in scale.
		private IEnumerator DropIn(RectTransform polaroid)
		{
			for (float elapsed = 0f; elapsed < DropInSeconds; elapsed += Time.unscaledDeltaTime)
			{
				float u = elapsed / DropInSeconds;
				// The scale starts at 1.12 and eases down, with a sine dip of up to 3% in the
				// middle, before it settles at 1.
				float push = 1f + (0.12f * (1f - u) * (1f - u)) - (0.03f * Mathf.Sin(u * Mathf.PI));
				polaroid.localScale = Vector3.one * push;
				yield return null;
			}
			polaroid.localScale = Vector3.one;
		}
	}
}
