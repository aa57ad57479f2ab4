using DG.Tweening;
using UnityEngine;
using Syretec.HostUi;
using TMPro;
using Ease = DG.Tweening.Ease;

namespace Syretec {
	/// <summary>
	/// The credits roll's pages: the team page, the top backers' page, and
	/// pages of backer names (a ribbon for a pledge level, a medallion for a
	/// letter). Pages turn on the roll's own clock.
	/// </summary>
	public sealed class CreditsPageView : MonoBehaviour, HostUi.IHostMotion {
		[Tooltip("The masked window the pages show in (between her banner and her bottom flourishes).")]
		[SerializeField] RectTransform window;
		[Tooltip("What turns: every page's parts live under it (its CanvasGroup fades through a turn).")]
		[SerializeField] RectTransform sheet;
		[Tooltip("Measures a backer's name as a row sets it (never drawn).")]
		[SerializeField] TMP_Text ruler;
		[Tooltip("Measures a top backer's name as the top backers' page sets it (never drawn).")]
		[SerializeField] TMP_Text topRuler;
		[Tooltip("The card's banner: \"Credits\" over the team, \"Backers\" over the backers' pages.")]
		[SerializeField] TMP_Text banner;

		[Header("The team")]
		[SerializeField] RectTransform team;
		[SerializeField] RectTransform teamRibbon;
		[SerializeField] RectTransform teamStars;        // only when there is room for them
		[SerializeField] RectTransform[] members = System.Array.Empty<RectTransform>();
		[SerializeField] TMP_Text[] roles = System.Array.Empty<TMP_Text>(), names = System.Array.Empty<TMP_Text>();
		[SerializeField] TMP_Text thanks;

		[Header("The top backers")]
		[SerializeField] RectTransform top;
		[SerializeField] RectTransform topRibbon;
		[SerializeField] TMP_Text topTitle;
		[SerializeField] RectTransform topSpark;
		[SerializeField] TMP_Text[] topNames = System.Array.Empty<TMP_Text>();
		[SerializeField] TMP_Text more;

		[Header("A page of backers")]
		[SerializeField] RectTransform list;
		[SerializeField] RectTransform listRibbon;       // level pages' hanger
		[SerializeField] TMP_Text listTitle;
		[SerializeField] RectTransform medallion;        // letter pages' medallion
		[SerializeField] TMP_Text letter;
		[SerializeField] RectTransform[] rows = System.Array.Empty<RectTransform>();

		/// <summary>Room the banner takes off the top of the window.</summary>
		public const float HeaderHeight = 72f;
		/// <summary>Room kept free below the rows.</summary>
		public const float FootRoom = 30f;
		/// <summary>A ribbon's height.</summary>
		const float RibbonHeight = 50f;
		/// <summary>The gap below a ribbon.</summary>
		const float UnderRibbon = 34f;
		const float MemberHeight = 66f, MemberGap = 30f;   // how the team's members are laid
		/// <summary>The tightest the team's members may be spaced.</summary>
		const float MinMemberGap = 12f;
		const float StarsHeight = 40f, StarsGap = 24f, ThanksHeight = 44f;
		const float TopLine = 36f, TopLeading = 29f, TopGap = 14f, MoreLine = 32f, SparkHeight = 30f;
		const float StampFrom = 1.15f, StampTime = 0.16f;   // the medallion stamps down
		/// <summary>The page turn's sound volume.</summary>
		internal const float TurnVolume = 0.175f;

		CreditsRoll roll;
		float laidFor;                       // window height the page was laid for
		CanvasGroup sheetGroup;              // the sheet's fade (lazy: Pose is callable before Awake)
		PageTurnClock turns;                 // lazy: the roll is also posed before Awake
		string lastLetter;                   // the medallion pops on a new letter, not on a re-lay
		Tween stamp;

		public CreditsPage Current { get; private set; }

		internal RectTransform Window => window;
		internal RectTransform Sheet => sheet;     // the page turn's fade group
		internal RectTransform[] Rows => rows;

		/// <summary>Starts the roll at its first page (the caller enables the card).</summary>
		public void Begin(CreditsRoll credits) {
			roll = credits;
			lastLetter = null;
			ShowNext();
		}

		/// <summary>Lays the roll's next page and starts its hold.</summary>
		public void ShowNext() {
			if (roll == null) return;
			// Not stamped, so the first page never plays the medallion pop or the turn sound.
			Lay(roll.Next(RowsHeight, Width), stampIt: false);   // the card's first page: nothing to stamp
			Turns.Begin(Current.Hold);
			// Progress -1 draws the sheet at rest.
			Pose(-1f);
		}

		/// <summary>
		/// Runs the roll's own clock (never DOTween's scalable one: a
		/// timeScale of zero must not freeze a page).
		/// </summary>
		public void Advance(float seconds) {
			// Nonpositive steps are ignored, so a zero or negative delta never moves the clock.
			if (roll == null || Current == null || seconds <= 0f) return;
			Pose(Turns.Advance(seconds));
		}

		/// <summary>Finishes any turn and stamp, and draws the current page at rest.</summary>
		public void Settle() {
			turns?.Settle();
			stamp?.Complete();
			Pose(-1f);
		}

		// A page turn is visual-only motion: under Reduce-motion the clock
		// still turns pages, but the sheet is drawn at rest.
		void Update() {
			// Unscaled time keeps pages turning when Time.timeScale is zero.
			Tick(Time.unscaledDeltaTime);
			if (!HostUiMotion.Enabled) Pose(-1f);
		}

		/// <summary>
		/// Capping a step at 0.1 s keeps a long frame hitch from jumping past a whole turn.
		/// </summary>
		internal void Tick(float deltaTime) => Advance(Mathf.Min(deltaTime, 0.1f));

		PageTurnClock Turns => turns ?? (turns = new PageTurnClock(Swap));

		// The banner resolves per page and follows the locale.
		void OnEnable() {
			Localization.OnLocaleChanged += SayBanner;
			SayBanner();
		}

		void OnDisable() {
			Localization.OnLocaleChanged -= SayBanner;
			// Settling on disable finishes any turn or stamp, so the card reopens on a page at
			// rest.
			Settle();
		}

		void SayBanner() {
			if (Current != null) banner.text = Localization.T(Current.BannerKey);
		}

		void LateUpdate() {
			if (Current == null || window == null
					|| Mathf.Approximately(laidFor, window.rect.height))
				return;
			// Re-lays the same page without stamping, so a resize never pops the medallion.
			Lay(Current);   // the window grew or shrank: the same page, redrawn
		}

		// Lays the roll's next page; a stamped turn also plays the turn sound.
		float Swap(bool stampIt) {
			Lay(roll.Next(RowsHeight, Width), stampIt);
			if (stampIt)
				SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey(), TurnVolume);
			// The clock uses this as the new page's hold.
			return Current.Hold;   // what the page holds
		}

		// Poses the sheet at the given turn progress; progress -1 rests.
		void Pose(float progress) {
			// Fetched lazily because Pose can run before Awake.
			if (sheetGroup == null) sheetGroup = sheet.GetComponent<CanvasGroup>();
			PageTurnClock.Pose(sheet, sheetGroup, progress);
		}

		/// <summary>
		/// Never less than UnderRibbon, so a very short window still gets some room for rows and
		/// Fill always has a positive height.
		/// </summary>
		float RowsHeight => Mathf.Max(UnderRibbon,
			window.rect.height - HeaderHeight - FootRoom);

		// The fill's fit measure: the names at the real size and width the
		// page lays them at.
		float Width(string name) => Measure(ruler, name);

		static float Measure(TMP_Text label, string text) {
			// Measuring writes the text into the ruler label, which is why the rulers are never
			// drawn.
			label.text = text;
			// A styled label has to refresh before its preferred size means anything.
			if (label.TryGetComponent(out HostUiText hostUiText))
				hostUiText.Refresh();
			// Unbounded width and height give the single-line width, the figure Fill compares
			// against its measures.
			return label.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
		}

		// Shows the page's own parts and lays them out.
		void Lay(CreditsPage page, bool stampIt = false) {
			Current = page;
			// Recorded so LateUpdate can tell when the window height changes.
			laidFor = window.rect.height;
			SayBanner();
			team.gameObject.SetActive(page.Kind == CreditsPageKind.Team);
			top.gameObject.SetActive(page.Kind == CreditsPageKind.TopBackers);
			list.gameObject.SetActive(page.Kind == CreditsPageKind.Tier || page.Kind == CreditsPageKind.Letter);
			switch (page.Kind) {
				case CreditsPageKind.Team:
					LayTeam();
					return;
				case CreditsPageKind.TopBackers:
					LayTop(page);
					return;
				default:
					LayList(page, stampIt);
					return;
			}
		}

		// The team page: ribbon, members, stars (when there is room) and the
		// closing thanks, centered in the window.
		void LayTeam() {
			float height = window.rect.height - FootRoom;
			int count = Mathf.Min(members.Length, CreditsContentBuilder.DefaultTeam.Length);
			for (int i = 0; i < members.Length; i++) {
				bool on = i < count;
				members[i].gameObject.SetActive(on);
				if (on) {
					roles[i].text = Localization.T(CreditsContentBuilder.DefaultTeam[i].roleKey);
					names[i].text = CreditsContentBuilder.DefaultTeam[i].name;   // proper nouns: never Localized
				}
			}
			thanks.text = Localization.T("credits.end");
			float contentEnd = RibbonHeight + UnderRibbon + count * MemberHeight + StarsGap + ThanksHeight;
			// Stars show only when everything fits at the full MemberGap spacing plus the stars'
			// own room.
			bool showStars = height >= contentEnd + StarsHeight + StarsGap + (count - 1) * MemberGap;
			float stars = showStars ? StarsHeight + StarsGap : 0f;
			// The members' gap gives back room down to MinMemberGap before
			// the thanks line is dropped.
			float gap = Mathf.Clamp((height - contentEnd - stars) / Mathf.Max(1, count - 1),
				MinMemberGap, MemberGap);
			// The half-unit slack keeps the thanks when the content fits within float rounding.
			bool showThanks = height >= contentEnd + (count - 1) * gap - 0.5f;
			float span = contentEnd + (count - 1) * gap + stars
				- (showThanks ? 0f : StarsGap + ThanksHeight);
			// Content taller than the window starts at the top rather than above it.
			float y = Mathf.Max(0f, (height - span) / 2f);     // when even the floor won't fit, pin top
			y = Place(teamRibbon, y, RibbonHeight) + UnderRibbon;
			for (int i = 0; i < count; i++)
				y = Place(members[i], y, MemberHeight) + gap;
			// Undoes the member gap added after the last member, replacing it with StarsGap.
			y += StarsGap - gap;   // the stars' own line gap, hung or not
			teamStars.gameObject.SetActive(showStars);
			if (showStars)
				y = Place(teamStars, y, StarsHeight) + StarsGap;
			thanks.gameObject.SetActive(showThanks);   // no room: the page ends without it
			if (showThanks)
				Place(thanks.rectTransform, y, ThanksHeight);
		}

		// The top backers' page: ribbon, the names (each as tall as its
		// wrapped lines), the spark when there is room, and the "+X MORE"
		// line, the group centered in the window.
		void LayTop(CreditsPage page) {
			float height = window.rect.height - FootRoom;
			topTitle.text = page.Title;
			float y = RibbonHeight + UnderRibbon;
			var offsets = new float[topNames.Length];   // each name's height
			float span = 0f;                            // all names, with their gaps
			for (int i = 0; i < topNames.Length; i++) {
				// Slots beyond the page's rows are hidden; rows beyond the slots are never shown.
				bool on = i < page.Rows.Count;
				topNames[i].gameObject.SetActive(on);
				if (on) {
					(string shown, int lines) = CreditsPages.Across(page.Rows[i].Left, s => Measure(topRuler, s));
					topNames[i].text = shown;
					offsets[i] = TopLine + (lines - 1) * TopLeading;
					span += offsets[i] + (i > 0 ? TopGap : 0f);
				}
			}
			more.text = page.Footer ?? "";
			more.gameObject.SetActive(!string.IsNullOrEmpty(page.Footer));
			// The "+X MORE" block sizes to its own text, so a longer
			// translation keeps all its lines.
			float moreHeight = more.gameObject.activeSelf
				? Mathf.Max(MoreLine, Mathf.Ceil(more.GetPreferredValues(more.text, more.rectTransform.rect.width, 0f).y)) : 0f;
			const float spare = 58f;   // the spark's room above the "+X MORE" line
			bool showSpark = more.gameObject.activeSelf
				&& y + span + spare + moreHeight <= height;
			float titleRows = y + span + (showSpark ? spare : TopGap) + moreHeight;
			y = Mathf.Max(0f, (height - titleRows) / 2f);   // when even that won't fit, pin top
			y = Place(topRibbon, y, RibbonHeight) + UnderRibbon;
			for (int i = 0; i < topNames.Length; i++) {
				if (!topNames[i].gameObject.activeSelf) continue;
				y = Place(topNames[i].rectTransform, y, offsets[i]) + TopGap;
			}
			topSpark.gameObject.SetActive(showSpark);
			if (showSpark)
				y = Place(topSpark, y, SparkHeight) + TopGap;
			if (more.gameObject.activeSelf)
				Place(more.rectTransform, y, moreHeight);
		}

		// A level page (ribbon) or a letter page (medallion). The medallion
		// pops when a turn brings a new letter (a re-lay at another window
		// height keeps its size, and reduce-motion never stamps it).
		void LayList(CreditsPage page, bool stampIt) {
			bool badged = page.Kind == CreditsPageKind.Tier;
			listRibbon.gameObject.SetActive(badged);
			medallion.gameObject.SetActive(!badged);
			if (badged)
				listTitle.text = page.Title;
			else
				letter.text = page.Title;
			// Stamps only on a turn, with motion enabled and a letter that differs from the last
			// one.
			if (!badged && stampIt && HostUiMotion.Enabled && page.Title != lastLetter) {
				// Killing the running stamp first keeps two scale tweens from fighting over the
				// medallion.
				stamp?.Kill();
				medallion.localScale = Vector3.one * StampFrom;   // the medallion stamps down to its size
				stamp = medallion.DOScale(1f, StampTime)
					.SetEase(Ease.OutBack).SetUpdate(true).SetLink(gameObject);
			}
			// Kept even when not stamped, so a re-lay or reduce-motion turn still sets the letter
			// to compare against.
			if (!badged) lastLetter = page.Title;
			float y = HeaderHeight;
			float end = HeaderHeight + RowsHeight;
			for (int i = 0; i < rows.Length; i++) {
				RectTransform row = rows[i];
				// A row that would reach past the rows' room stays hidden.
				bool on = i < page.Rows.Count && y + page.Rows[i].Height <= end + 0.5f;
				row.gameObject.SetActive(on);
				if (!on) continue;
				CreditsRow item = page.Rows[i];
				var left = row.GetChild(0).GetComponent<TMP_Text>();
				var middle = row.GetChild(1).GetComponent<TMP_Text>();   // the pair's second name
				var right = row.GetChild(2).GetComponent<TMP_Text>();
				// A one-name row uses the centered label even if it is not wide.
				bool wide = item.Wide || item.Right == null;
				left.gameObject.SetActive(!wide);
				middle.gameObject.SetActive(!wide);
				right.gameObject.SetActive(wide);
				if (wide) right.text = item.Left;          // the single name, centered across the row
				else {
					left.text = item.Left; middle.text = item.Right;
				}
				y = Place(row, y, item.Height);
			}
		}

		/// <summary>Reseats a part at the given line; returns the line below it.</summary>
		static float Place(RectTransform part, float y, float height) {
			// UI y runs downward from the top, hence the negated offset; x and width are left as
			// placed.
			part.anchoredPosition = new Vector2(part.anchoredPosition.x, -y);
			part.sizeDelta = new Vector2(part.sizeDelta.x, height);
			return y + height;
		}
	}
}
