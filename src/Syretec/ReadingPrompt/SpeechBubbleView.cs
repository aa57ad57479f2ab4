using DG.Tweening;
using Syretec.HostUi;
using Syretec.VoteCombat.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace Syretec.ReadingPrompt
{
	/// A speech bubble: the paper in three pieces (the left, and the right's top and
	/// bottom, each fitted to its own edge), a pendant tail with its inner and shadow,
	/// the typed words and the speaker's name ribbon. It pops in from the tail tip and
	/// grows with its words row by row.
	public sealed class SpeechBubbleView : MonoBehaviour, IHostMotion
	{
		public const float PopSeconds = 0.2f;
		public const float PopFrom = 0.86f;
		public const float PopOvershoot = 1.6f;
		public const float RightWidth = 66f;
		public const float NaturalHeight = 82f;
		public const float RightTopNatural = 43.5f;
		public const float RightBottomNatural = 38.5f;
		public const float RootInset = 7f;

		[Tooltip("The pop's point (the tail tip): every piece is placed from it, and it is what scales.")]
		[SerializeField] RectTransform pop;
		[SerializeField] CanvasGroup group;
		/// <summary>The bubble's rect: the paper's face grown by her pad.</summary>
		[Tooltip("The bubble's rect: the paper's face grown by her pad.")]
		[SerializeField] RectTransform paper;
		[SerializeField] RectTransform leftHalf;
		[SerializeField] RectTransform rightTop;
		[SerializeField] RectTransform rightBottom;
		/// <summary>Her pendant at 40 / 80 / 130 / 180 ref (BubbleTail.ArtLengths), each with its over-the-paper inner and its shadow.</summary>
		[Tooltip("Her pendant at 40 / 80 / 130 / 180 ref (BubbleTail.ArtLengths), each with its over-the-paper inner and its shadow.")]
		[SerializeField] TailArt[] tails = Array.Empty<TailArt>();
		[SerializeField] Image tail;
		[SerializeField] Image tailInner;
		[SerializeField] Image tailShadow;
		/// <summary>Where the tail's shadow falls, in reference px (x right, y down on the frame).</summary>
		[Tooltip("Where the tail's shadow falls, in reference px (x right, y down on the frame).")]
		[SerializeField] Vector2 tailShadowDrop = new Vector2(0f, 6f);
		[SerializeField] PromptTypedText words;
		[SerializeField] CanvasGroup wordsGroup;
		[SerializeField] NameRibbonView ribbon;
		[SerializeField] BubbleFlightView flight;

		Tween popTween;
		Tween growTween;
		Vector2 origin;
		Vector2 shift;
		BubblePlacement placed;
		BubbleTail tailPlan;
		Rect ribbonRect;
		BubbleGrowth growth;
		Rect wordsRect;
		Vector2 wordsPivot;
		float ribbonAboveBottom;
		float rowsShown;
		int rowsTo;
		bool growing;

		public PromptTypedText Words => words;
		public BubbleFlightView Flight => flight;
		public Vector2 Origin => origin;
		/// The paper as it now lies: the line's face, untouched by the tail pinning.
		public Rect Paper { get; private set; }
		/// The place the whole piece now lies: the placed footprint plus any follow.
		public Rect Footprint
		{
			get
			{
				// Before the first Show there is no placement, so the footprint is empty.
				if (placed == null) return Rect.zero;
				var rect = placed.Footprint;
				rect.position += shift;
				return rect;
			}
		}
		/// The follow's offset, the neighbours' stairs included.
		public Vector2 Shifted => shift;
		public float TailShown { get; private set; }
		public float Alpha => group.alpha;
		public float WordsAlpha => wordsGroup.alpha;

		/// Lays the bubble out for a line and starts it growing with its words.
		/// THE STATE THIS OWNS: the pop's localScale (reset to one here).
		public void Show(BubblePlacement bubble, PromptPlannedLine line, TMP_FontAsset font, bool fallback)
		{
			// Completing any running pop or grow first keeps a reused view's earlier tweens from
			// writing over the new layout.
			Settle();
			origin = bubble.Tail.Tip;
			shift = Vector2.zero;
			placed = bubble;
			PromptFrame.Place(pop, new Rect(origin, Vector2.zero), Vector2.zero);
			pop.localScale = Vector3.one;
			group.alpha = 1f;

			tailPlan = bubble.Tail;
			SetTail(1f);

			var text = bubble.Text;
			float first = bubble.FirstBaseline;
			PromptTextStyle.Body(words.Label, font, fallback, text.FontSize);
			// The words' rect starts two units tall around the first baseline and is moved down by
			// WordsDrop as rows are added.
			wordsRect = Rect.MinMaxRect(bubble.Paper.xMin, first - 1f, bubble.Paper.xMax, first + 1f);
			// The pivot y is the paper centre's offset from this rect, as a fraction of its
			// height, so scaling in ShiftWords happens about the paper centre.
			wordsPivot = new Vector2(0.5f, 0.5f - (bubble.Paper.center.y - wordsRect.center.y) / wordsRect.height);
			words.transform.localScale = Vector3.one;
			wordsGroup.alpha = 1f;

			// The name keeps its distance from the paper's bottom edge, so as the paper
			// grows the name moves with it.
			ribbonRect = bubble.Ribbon;
			ribbonAboveBottom = bubble.Paper.yMax - bubble.Ribbon.yMin;
			ribbon.Show(line.DisplayName, bubble.Ribbon, origin, SpeakerPalette.Fill(line.Colour));

			growth = new BubbleGrowth(bubble);
			// The bubble starts one row tall; Update grows it as typing crosses more rows.
			rowsTo = 1;
			growing = true;
			Grow(rowsTo);

			// Leading is passed as a ratio to the font size, so 30 leading at 20 size gives 1.5.
			words.SetHidden(PromptTextStyle.Leading(text.Leading / text.FontSize), text.BrokenText());
		}

		/// The bubble as if it had finished: the whole line, the paper at its true face.
		public void Finish()
		{
			words.ShowAll();
			growing = false;
			growTween?.Kill(false);
			// Jumps straight to the full row count with no tween.
			if (growth != null) Grow(growth.Rows);
		}
		/// THE STATE THIS OWNS: the pop's localScale (reset to one on every run and every restore).
		public void Pop()
		{
			popTween?.Kill(false);
			group.alpha = 1f;
			// With motion off, or while the object is inactive, the bubble appears at full size at
			// once instead of tweening.
			if (!HostUiMotion.Enabled || !isActiveAndEnabled)
			{
				pop.localScale = Vector3.one;
				return;
			}
			pop.localScale = Vector3.one * PopFrom;
			// SetUpdate(true) runs on unscaled time, so the pop still plays while the game is
			// paused.
			popTween = pop.DOScale(1f, PopSeconds).SetEase(Ease.OutBack, PopOvershoot).SetUpdate(true).SetLink(gameObject);
		}

		/// THE STATE THIS OWNS: the paper (all three pieces, size and position).
		public void SetPaper(Rect face)
		{
			Paper = face;
			// The drawn rect is the face grown by 4 on each side.
			Rect rect = StageRects.Grow(face, 4f);
			PromptFrame.Place(paper, rect, origin);
			// Only the right column is split: the top piece takes half of the growth and the
			// bottom the rest. At 102 tall the growth is 20, so the top is 53.5 and the bottom
			// 48.5.
			float grow = rect.height - NaturalHeight;
			float rightTopH = RightTopNatural + grow / 2f;
			Vector2 pivot = rect.position;
			PromptFrame.Place(leftHalf, Rect.MinMaxRect(rect.xMin, rect.yMin, rect.xMax - RightWidth, rect.yMax), pivot);
			PromptFrame.Place(rightTop, Rect.MinMaxRect(rect.xMax - RightWidth, rect.yMin, rect.xMax, rect.yMin + rightTopH), pivot);
			PromptFrame.Place(rightBottom, Rect.MinMaxRect(rect.xMax - RightWidth, rect.yMin + rightTopH, rect.xMax, rect.yMax), pivot);
		}

		/// <summary>
		/// Disabling completes the tweens, so a view deactivated for the pool never resumes
		/// mid-motion.
		/// </summary>
		void OnDisable() { Settle(); }

		/// THE STATE THIS OWNS: the tail pieces (which plan's images are up, their pivots
		/// and their scale).
		public void SetTail(float shown)
		{
			TailShown = shown;
			// A nearly retracted tail, or a view with no tail art, hides all three tail images.
			bool lit = shown > 0.01f && tails.Length > 0;
			tail.gameObject.SetActive(lit);
			tailInner.gameObject.SetActive(lit);
			tailShadow.gameObject.SetActive(lit);
			if (!lit) return;
			var plan = tailPlan;
			float pendant = BubbleTail.ArtLengthFor(plan.Length);
			// An art length missing from ArtLengths gives index -1, which is clamped to 0; the
			// upper clamp covers having fewer art sets than lengths.
			int index = Math.Max(0, Math.Min(tails.Length - 1, Array.IndexOf(BubbleTail.ArtLengths, pendant)));
			var art = tails[index];
			// The pendant reaches the tip by sinking its extra length under the paper.
			float radians = plan.Rotation * Mathf.Deg2Rad;
			var axis = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
			// The pivot sits 7 plus the spare length behind the root along the tail axis. A 100
			// long tail using 130 art sinks 7 + 30 = 37.
			Vector2 pivot = plan.Root - axis * (7f + pendant - plan.Length);
			PlaceTail(tail, art.tail, pivot, plan.Rotation, shown);
			PlaceTail(tailInner, art.inner, pivot, plan.Rotation, shown);
			PlaceTail(tailShadow, art.shadow, pivot + tailShadowDrop, plan.Rotation, shown);
		}

		void PlaceTail(Image image, Sprite sprite, Vector2 pivot, float rotation, float shown)
		{
			PromptFrame.FitNative(image, sprite);
			var rect = image.rectTransform;
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			// Owner space has y growing down, while the anchored position has y growing up, hence
			// origin.y minus pivot.y.
			rect.anchoredPosition = new Vector2(pivot.x - origin.x, origin.y - pivot.y);
			rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
			// Only y is scaled, so the tail grows out along its length.
			rect.localScale = new Vector3(1f, shown, 1f);
		}

		/// The whole piece carried by the given offset from the tail's tip where it was born.
		/// THE STATE THIS OWNS: the pop's anchoredPosition (the root moved off the tip).
		public void Shift(Vector2 by)
		{
			shift = by;
			// The shift is measured from the birth tip, not added to the last shift.
			PromptFrame.Place(pop, new Rect(origin + by, Vector2.zero), Vector2.zero);
		}

		/// THE STATE THIS OWNS: the words' alpha.
		public void SetWordsAlpha(float alpha) { wordsGroup.alpha = alpha; }

		/// The words' rect carried by a shift and scaled about their own pivot.
		/// THE STATE THIS OWNS: the words' anchoredPosition + localScale.
		public void ShiftWords(Vector2 shift, float scale)
		{
			var rect = wordsRect;
			rect.position += shift;
			PromptFrame.Place(words.transform as RectTransform, rect, origin, wordsPivot);
			words.transform.localScale = new Vector3(scale, scale, 1f);
		}

		/// The ribbon's top-left, in the bubble's owner space: the flight's start and end.
		public void SetRibbonAt(Vector2 topLeft)
		{
			ribbonRect.position = topLeft;
			PromptFrame.Place(ribbon.transform as RectTransform, ribbonRect, origin);
		}

		public void SetAlpha(float alpha) { group.alpha = alpha; }

		/// Ends every motion of this bubble at once: the skip must not leave one mid-way.
		/// THE STATE THIS OWNS: none.
		public void Settle()
		{
			if (popTween != null && popTween.IsActive()) popTween.Complete();
			if (growTween != null && growTween.IsActive()) growTween.Complete();
		}

		/// The words grow the paper and the name with them: each time revealing crosses a
		/// row, the paper grows to that many rows.
		void Update()
		{
			if (!growing) return;
			// Rows never shrink: a lower count is ignored.
			int rows = growth.RowsFor(words.ShownCount);
			if (rows <= rowsTo) return;
			// The tween starts from the row count drawn now, which can be a fraction mid-tween, so
			// a new row does not snap.
			float from = rowsShown;
			rowsTo = rows;
			growTween?.Kill(false);
			if (!HostUiMotion.Enabled) { Grow(rows); return; }
			// Grow is the tween's per-frame callback, so fractional row counts give a smooth
			// height.
			growTween = DOVirtual.Float(from, rows, 0.12f, Grow).SetEase(Ease.OutCubic).SetLink(gameObject);
		}

		/// The paper, the words and the ribbon, for a height of so many rows.
		/// THE STATE THIS OWNS: the paper, the words and the ribbon, placed for this row
		/// count (growTween drives it).
		void Grow(float rows)
		{
			rowsShown = rows;
			Rect paper = growth.PaperFor(rows);
			SetPaper(paper);
			Rect w = wordsRect;
			w.y += growth.WordsDrop(rows);
			PromptFrame.Place(words.transform as RectTransform, w, origin, wordsPivot);
			// The ribbon's top keeps its recorded distance from the paper's bottom edge.
			SetRibbonAt(new Vector2(ribbonRect.x, paper.yMax - ribbonAboveBottom));
		}

		[Serializable]
		struct TailArt
		{
			public Sprite tail;
			public Sprite inner;
			public Sprite shadow;
		}
	}

	public sealed class TmpTextMeasurer : ITextMeasurer
	{
		public const float UndrawnAdvance = 1f;

		// The style's word spacing, in hundredths of the size, and the lead-in's small
		// caps' size over the text's.
		public const float WordSpacing = -3f;
		public const float SmallCaps = 0.8f;
		readonly TMP_FontAsset body;
		readonly TMP_FontAsset ribbon;

		public TmpTextMeasurer(TMP_FontAsset body, TMP_FontAsset ribbon, string message = null)
		{
			this.body = body;
			this.ribbon = ribbon;
			// One message is one face: her bubble settles it here, so her measure and her
			// drawing agree.
			messageFace = message != null ? PromptTextStyle.BodyFontFor(body, message) : null;
		}
		readonly TMP_FontAsset messageFace;

		/// Whether this text draws from another face than the one it was given.
		public bool UsesFallback(string text, PromptFace face)
		{
			text = Plain(text);
			return FontFor(text, face) != (face == PromptFace.Ribbon ? ribbon : body);
		}

		/// TMPro's metrics, scaled to the caller's size. The lead-in draws its lowercase as
		/// small caps.
		public float Advance(string text, float size, PromptFace face)
		{
			text = Plain(text);
			if (text.Length == 0) return 0f;
			var font = FontFor(text, face);
			// The lead-in's letter-spacing, per adjoining pair of drawn characters.
			bool small = face == PromptFace.LeadIn;
			float letterSpacing = small ? 0.06f * size : 0f;
			// A lone space takes letter spacing on both sides, unlike the general case below.
			if (text == " ") return Space(font, size) + 2f * letterSpacing;
			float width = 0f;
			int drawn = 0;
			for (int i = 0; i < text.Length; i += UnitsAt(text, i))
			{
				drawn++;
				uint c = CodePointAt(text, i);
				if (c == ' ') { width += Space(font, size); continue; }
				// Only characters in the basic plane can be tested as lowercase; lowercase ones
				// are measured as uppercase at 0.8 size.
				bool seal = small && c <= ushort.MaxValue && char.IsLower((char)c);
				width += GlyphOf(font, seal ? char.ToUpperInvariant((char)c) : c,
					seal ? size * SmallCaps : size, out _, out _);
			}
			// Spacing goes between adjoining drawn characters, so n characters add n - 1 gaps.
			return width + letterSpacing * Math.Max(0, drawn - 1);
		}

		/// The whole text's combined ink: pen ticked across, every glyph's rect placed.
		/// Glyph metrics are in pointSize units, scaled by the caller's size over the owning
		/// font's point size, times that font's scale, times the element's and the glyph's.
		public PromptInk Ink(string text, float size, PromptFace face)
		{
			text = Plain(text);
			var font = FontFor(text, face);
			float pen = 0f;
			// The sentinels stay untouched when no glyph has ink, which gives the zero ink below.
			float left = float.MaxValue, right = float.MinValue;
			float top = float.MinValue, bottom = float.MaxValue;
			for (int i = 0; i < text.Length; i += UnitsAt(text, i))
			{
				uint c = CodePointAt(text, i);
				float advance = GlyphOf(font, c, size, out var metrics, out var scale);
				// Whitespace only moves the pen and never widens the ink.
				if (c <= ushort.MaxValue && char.IsWhiteSpace((char)c))
				{
					pen += c == ' ' ? Space(font, size) : advance;
					continue;
				}
				if (metrics.width > 0f)
				{
					float x = pen + metrics.horizontalBearingX * scale;
					left = Math.Min(left, x);
					right = Math.Max(right, x + metrics.width * scale);
					top = Math.Max(top, metrics.horizontalBearingY * scale);
					bottom = Math.Min(bottom, (metrics.horizontalBearingY - metrics.height) * scale);
				}
				pen += c == ' ' ? Space(font, size) : advance;
			}
			return left == float.MaxValue ? new PromptInk(0, 0, 0, 0) : new PromptInk(left, right, top, bottom);
		}

		/// The face for this face in this text's script; a message's settled face wins for
		/// the body.
		TMP_FontAsset FontFor(string text, PromptFace face) => face == PromptFace.Ribbon
			? VoteCombatScriptFont.For(ribbon, text)
			: messageFace ?? VoteCombatScriptFont.For(body, text);

		float Space(TMP_FontAsset font, float size) =>
			GlyphOf(font, ' ', size, out _, out _) + WordSpacing / 100f * size;

		static string Plain(string text) =>
			text == null ? string.Empty : text.IndexOf('<') < 0 ? text : SpeechText.WithoutMarkup(text);
		static int UnitsAt(string text, int i) => char.IsSurrogatePair(text, i) ? 2 : 1;
		static uint CodePointAt(string text, int i) =>
			char.IsSurrogatePair(text, i) ? (uint)char.ConvertToUtf32(text[i], text[i + 1]) : text[i];

		/// One glyph's layout metrics and the scale the layout applies to them, at a size.
		/// A character no face in the chain draws still takes one unit of the size.
		static float GlyphOf(TMP_FontAsset font, uint c, float size, out GlyphMetrics metrics, out float scale)
		{
			metrics = default;
			scale = 0f;
			var owner = Owner(font, c);
			if (owner == null || !owner.characterLookupTable.TryGetValue(c, out var character) || character.glyph == null)
			{
				// Whitespace no face can draw takes no width.
				if (c <= ushort.MaxValue && char.IsWhiteSpace((char)c)) return 0f;
				scale = 1f;
				metrics = new GlyphMetrics(UndrawnAdvance * size, SmallCaps * size, 0f, SmallCaps * size, UndrawnAdvance * size);
				return UndrawnAdvance * size;
			}
			// The glyph may come from another asset through the fallback chain, and its point size
			// and scale are the ones that apply.
			var drawn = character.textAsset as TMP_FontAsset ?? owner;
			var faceInfo = drawn.faceInfo;
			scale = size / faceInfo.pointSize * faceInfo.scale * character.scale * character.glyph.scale;
			metrics = character.glyph.metrics;
			return metrics.horizontalAdvance * scale;
		}

		/// The face whose glyph table draws this character under the full chain of the
		/// face: its own table, then its fallback assets in their own order, then the
		/// settings-wide fallback chain; none when no face draws it.
		static TMP_FontAsset Owner(TMP_FontAsset font, uint c)
		{
			if (Has(font, c)) return font;
			if (font != null && font.fallbackFontAssetTable != null)
				foreach (var fallback in font.fallbackFontAssetTable)
					if (Has(fallback, c)) return fallback;
			var settings = TMP_Settings.instance;
			var global = TMP_Settings.fallbackFontAssets;
			if (settings != null && global != null)
				foreach (var fallback in global)
					if (Has(fallback, c)) return fallback;
			return null;
		}
		static bool Has(TMP_FontAsset font, uint c) => font != null &&
			(font.characterLookupTable.ContainsKey(c)
				|| (c > ushort.MaxValue ? font.TryAddCharacters(new[] { c }, false)
					: font.HasCharacter((char)c, false, true)));
	}
}
