using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Linq;
using Syretec;


public class PlayerGridUIManager : MonoBehaviour
{
	public const float FULLY_VISIBLE_POSITION_Y_OFFSET = 0f;
	public const float SILHOUETTE_AND_NAME_VISIBLE_POSITION_Y_OFFSET = -52f;
	public const float OFF_SCREEN_BELOW_Y_OFFSET = -600f;

    // Sorting order of the grid's canvas while it is shown above the pause menu.
    public const int ElevatedAbovePauseMenuSortingOrder = 55;


	public enum PlayerGridPosition {
		FullyVisible,
		SilhouetteAndNameVisible,
		OffScreenBelow,
	}

	[Tooltip("The wood bar the seats sit on (her WoodBar): it can stand in its resting place while the seats rise onto it or sink off it.")]
	[SerializeField] private RectTransform bar;

	private HorizontalLayoutGroup gridLayoutGroup;
	private RectTransform gridRectTransform;
	private Vector2 containerInitialPosition;
	private Tween containerSlideTween;
	private Canvas elevationCanvas;
	private bool shownAbovePauseMenu;
	private PlayerGridPosition intendedGridPosition;
	private bool lobbySeats;

  	public static readonly Color[] SlotColors = new Color[] {
		new Color(0.647f, 0.188f, 0.161f), // Wine.Color
		new Color(0.906f, 0.471f, 0.133f), // Pumpkin.Color
		new Color(0.427f, 0.475f, 0.302f), // Gumleaf.Color
		new Color(0.333f, 0.408f, 0.549f), // Denim.Color
		new Color(0.463f, 0.373f, 0.502f), // Violet.Color
		new Color(0.906f, 0.336f, 0.129f), // Papaya.Color
		new Color(0.353f, 0.306f, 0.286f), // Wombat.Color
		new Color(0.529f, 0.349f, 0.208f), // Sand.Color
	};

	public static readonly DiceSkinId[] SlotDiceSkins = new DiceSkinId[] {
		DiceSkinId.Red, DiceSkinId.Yellow, DiceSkinId.Green, DiceSkinId.Blue,
		DiceSkinId.Purple, DiceSkinId.Orange, DiceSkinId.Black, DiceSkinId.Brown
	};

	public IReadOnlyList<PlayerSlot> Slots => slots;
	private List<PlayerSlot> slots = new List<PlayerSlot>();
	private bool intendedInnerGridActive = true;

	// Applies and restores the grid's fit while the pause menu or the lobby holds it.
	private readonly PauseGridFit pauseFit = new PauseGridFit();

	// Reused by TopOver for every slot, so measuring the top does not allocate a list per slot.
	private readonly List<Spine.Unity.SkeletonGraphic> seatedRigs = new();
	private readonly List<bool> seatedEffects = new();

	private Syretec.IStageCastDecorator castDecorator = Syretec.NullStageCastDecorator.Instance;
	public Syretec.IStageCastDecorator CastDecorator {
		get => castDecorator;
		set {
			// A null value becomes the null decorator, so slots never receive null.
			castDecorator = value ?? Syretec.NullStageCastDecorator.Instance;
			foreach (var slot in slots) {
				slot.CastDecorator = castDecorator;
			}
		}
	}

	public void Initialize()
	{
		// Inactive seats are included, so a seat hidden by the player limit can still be filled
		// later.
		slots = GetComponentsInChildren<PlayerSlot>(true).ToList();

		ConfigureSlots();

		gridLayoutGroup = GetComponentInChildren<HorizontalLayoutGroup>(true);
		if (gridLayoutGroup != null)
		{
			gridLayoutGroup.enabled = true;
			gridRectTransform = gridLayoutGroup.GetComponent<RectTransform>();
		}

		foreach (var slot in slots)
		{
			// Every seat starts at base height, whatever the prefab left behind.
			slot.CollapseVertically(0f);
		}

		if (transform is RectTransform rectTransform)
		{
			// Every position offset is measured from this anchored position, so it is captured
			// once here.
			containerInitialPosition = rectTransform.anchoredPosition;
		}
	}

	// While shown above the pause menu the grid is forced active and fully visible, its seats
	// collapse and its canvas sorts above the menu. The intended state is kept and reapplied
	// when the pause menu comes down.
	public void SetShownAbovePauseMenu(bool shown)
	{
		if (shown == shownAbovePauseMenu) return;
		if (elevationCanvas == null) elevationCanvas = GetComponent<Canvas>();
		// With no Canvas the grid cannot be lifted, so the call does nothing and the flag stays
		// unchanged.
		if (elevationCanvas == null) return;

		shownAbovePauseMenu = shown;
		if (shown)
		{
			ApplyGridActive(true);
			// Seats collapse before the position snap so the fit measures the collapsed row.
			SetSlotsCollapsedForPause(true);

			// A grid that was meant to be off screen shows without its stat panels.
			if (intendedGridPosition == PlayerGridPosition.OffScreenBelow)
			{
				foreach (var slot in slots)
				{
					slot?.HideStatPanel(0f);
				}
			}

			// Snap into place rather than tween.
			ApplyPlayerGridPosition(PlayerGridPosition.FullyVisible, 0f);
			ApplySafeFit();

			// Sorting is applied last, once the grid is active and in place.
			ApplyElevatedSorting();
		}
		else
		{
			// The override is cleared before the intended state is reapplied, so a tween that
			// slides the grid off screen runs beneath the pause menu again.
			elevationCanvas.overrideSorting = false;
			elevationCanvas.sortingOrder = 0;

			ApplySafeFit();
			SetSlotsCollapsedForPause(false);
			ApplyGridActive(intendedInnerGridActive);
			ApplyPlayerGridPosition(intendedGridPosition);
		}
    }

	// Holds the lobby's seat layout and the shared fit for as long as the lobby is up.
	public void SetLobbySeats(bool lobby)
	{
		lobbySeats = lobby;
		foreach (var slot in slots)
		{
			slot?.SetLobbySeat(lobby);
		}
		ApplySafeFit();
	}

	private bool SafeFitted => shownAbovePauseMenu || lobbySeats;

	private void ApplySafeFit()
	{
		if (SafeFitted) pauseFit.Apply(gridLayoutGroup, shownAbovePauseMenu);
		else pauseFit.Restore();
	}

	private void SetSlotsCollapsedForPause(bool collapsed)
	{
		foreach (var slot in slots)
		{
			slot?.SetCollapsedForPause(collapsed);
		}
	}

	private void ApplyElevatedSorting()
	{
		if (elevationCanvas == null) elevationCanvas = GetComponent<Canvas>();
		if (elevationCanvas == null) return;

		elevationCanvas.overrideSorting = true;
		elevationCanvas.sortingOrder = ElevatedAbovePauseMenuSortingOrder;
	}

	private void OnEnable()
	{
		// A Canvas can lose its override sorting while disabled, so the sorting is reapplied
		// whenever the object is re-enabled during pause.
		if (shownAbovePauseMenu) ApplyElevatedSorting();
	}

	public PlayerSlot GetSlot(int index)
	{
		if (index < 0 || index >= slots.Count)
		{
			return null;
		}
		return slots[index];
	}

	public PlayerSlot GetSlotByPlayerId(string playerId)
	{
		// A cleared seat has an empty PlayerId, so passing an empty id can match one.
		return slots.FirstOrDefault(s => s.PlayerId == playerId);
	}

    public bool IsGridActive
    {
        get
        {
            return gridLayoutGroup != null && gridLayoutGroup.gameObject.activeSelf;
        }
    }

    // Whether the grid is meant to be visible: the gate for showing speech bubbles.
    public bool IsOnScreen => intendedInnerGridActive && intendedGridPosition != PlayerGridPosition.OffScreenBelow;

	public void ShowSpeechBubble(string playerId, string text, float visibleSeconds = 4f)
	{
		if (string.IsNullOrWhiteSpace(text) || !IsOnScreen)
		{
			return;
		}
		var slot = GetSlotByPlayerId(playerId);
		if (slot == null)
		{
			return;
		}
		PlayerSlotSpeechBubble.For(slot).Show(text, visibleSeconds);
	}

	public void SetGridActive(bool active)
	{
		intendedInnerGridActive = active;
		// The request is stored and applied when the pause ends; the pause keeps the grid forced
		// active until then.
		if (shownAbovePauseMenu) return;    // reapplied when the pause comes down
		ApplyGridActive(active);
	}

	private void ApplyGridActive(bool active)
	{
		if (gridLayoutGroup != null)
		{
			gridLayoutGroup.gameObject.SetActive(active);
		}
	}

	public void ApplyPlayerLimit(int limit)
	{
		if (slots == null || slots.Count == 0) return;

		// Companions keep their seats past the limit.
		for (int i = 0; i < slots.Count; i++)
		{
			// Seats at or past the limit stay visible if they hold a companion.
			bool visible = i < limit || slots[i].IsCompanion;
			slots[i].gameObject.SetActive(visible);
		}
	}

	public void UpdatePlayerSlots(List<Player> players, GameState currentState, List<Answer> currentAnswers = null, IEnumerable<Syretec.CombatantModel> companions = null, int offGridSeats = 0, bool pauseSeatOffered = false)
	{
		var playerArray = Syretec.PlayerGridOrder.Order(players);
		var companionRiders = companions != null
			? companions.Where(c => c != null).OrderBy(c => c.Id).ToList()
			: new List<Syretec.CombatantModel>();
		int occupied = playerArray.Count + companionRiders.Count;
		for (int i = 0; i < slots.Count; i++) {
			if (i < playerArray.Count) {
				// An empty PlayerId in the lobby means this seat has just been filled, so the join
				// sound plays once for each new player.
				if (currentState == GameState.Lobby && slots[i].PlayerId.Length == 0) {
					Debug.Log($"Player joined: " + playerArray[i].Name);
					SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Click_1.ToSoundEffectKey());
				}
				// A player's dice reveal is pending while prompts or answers are in progress and
				// no answer from that player has been recorded yet.
				bool isDiceRevealPending = (currentState == GameState.SubmittingAnswers || currentState == GameState.ReadingPrompt)
					&& (currentAnswers == null || !currentAnswers.Any(a => a.PlayerId == playerArray[i].Id));
				bool showPlaceholder = (currentState == GameState.Lobby);
				slots[i].gameObject.SetActive(true);
				slots[i].SetPlayer(playerArray[i], isDiceRevealPending, showPlaceholder);
			} else if (i < occupied) {
				slots[i].gameObject.SetActive(true);
				// Companions take the seats directly after the players, in Id order, so their
				// seating stays stable between updates.
				slots[i].SetCompanion(companionRiders[i - playerArray.Count]);
			} else if (IsEmptySeat(i, occupied, currentState, GameSettings.PlayerLimit - offGridSeats,
				pauseSeatOffered && shownAbovePauseMenu)) {
				// An open seat waiting for a player.
				slots[i].SetWaitingState();
				slots[i].gameObject.SetActive(true);
			} else {
				slots[i].Clear();
				slots[i].gameObject.SetActive(false);
			}
		}

		// Seats joining or leaving change the row's width, so the fit is reapplied.
		if (SafeFitted) ApplySafeFit();
	}

	/// <summary>
	/// True for a seat past the occupied ones that shows as open: before and in the lobby
	/// up to the given seat count, otherwise only the first seat after the occupants, when
	/// a pause seat is offered and the game is not over.
	/// </summary>
	public static bool IsEmptySeat(int index, int occupied, GameState state, int lobbySeats, bool pauseSeat)
	{
		if (index < occupied) return false;
		if (state == GameState.PreGame || state == GameState.Lobby)
		{
			// Before and in the lobby, the lobbySeats bound counts seats, occupied ones included.
			// For example, with a limit of 8 and 3 seated, seats 3 to 7 show as open.
			return index < lobbySeats;
		}
		return pauseSeat && state != GameState.GameOver && index == occupied;
	}

	public void SetPlayerAnswerStatuses(List<Player> players, List<Answer> currentAnswers)
	{
		foreach (var slot in slots)
		{
			if (slot != null && !slot.IsCompanion)
			{
				// currentAnswers must not be null here.
				bool hasAnswered = currentAnswers.Any(a => a.PlayerId == slot.PlayerId);
				slot.SetAnswerStatus(hasAnswered);
			}
		}
	}

	public void ResetPlayerAnswerStatuses()
	{
		foreach (var slot in slots)
		{
			if (slot != null && !slot.IsCompanion)
			{
				slot.SetAnswerStatus(true);
			}
		}
	}

	public void SetPlayerGridPosition(PlayerGridPosition position, float tweenDuration = 0.5f, float delayBeforeBeginningTween = 0f, bool barStands = false)
	{
		intendedGridPosition = position;
		if (shownAbovePauseMenu) return;    // reapplied when the pause comes down
		ApplyPlayerGridPosition(position, tweenDuration, delayBeforeBeginningTween, barStands);
	}

	private void ApplyPlayerGridPosition(PlayerGridPosition position, float tweenDuration = 0.5f, float delayBeforeBeginningTween = 0f, bool barStands = false)
	{
		// Killing the previous slide runs its OnKill, which puts the bar back at rest before any
		// new offset is measured.
		containerSlideTween?.Kill();

		if (transform is not RectTransform containerRect) return;

		Vector2 targetPos = ContainerPositionFor(position);
		bool shouldDeactivateOnComplete = position == PlayerGridPosition.OffScreenBelow;
		Ease ease = shouldDeactivateOnComplete ? Ease.InSine : Ease.OutSine;
		// The container is activated first, because a container hidden by an earlier off-screen
		// slide could not be seen sliding back.
		containerRect.gameObject.SetActive(true);

		// When there is no duration and no delay, the seat snaps at once. Deactivating immediately
		// for the off-screen position matches the tweened path, which deactivates on completion.
		if (tweenDuration <= 0.001f && delayBeforeBeginningTween <= 0.001f)
		{
			containerRect.anchoredPosition = targetPos;
			if (shouldDeactivateOnComplete) containerRect.gameObject.SetActive(false);
		}
		else
		{
			Sequence seq = DOTween.Sequence()
				.AppendInterval(delayBeforeBeginningTween)
				.Append(containerRect.DOAnchorPos(targetPos, tweenDuration).SetEase(ease));

			// The bar keeps its place on screen while the container slides: it is offset against
			// the container, tweened alongside it, and put back at rest when the sequence is killed.
			if (barStands && bar != null)
			{
				Vector2 restPos = bar.anchoredPosition;
				float currentY = containerInitialPosition.y + FULLY_VISIBLE_POSITION_Y_OFFSET;
				// The bar is first shifted by the opposite of the container's offset from fully
				// visible, so the bar stays on screen where it was at rest.
				bar.anchoredPosition = restPos + new Vector2(0f, currentY - containerRect.anchoredPosition.y);

				// The bar's target offset is the opposite of the container's target offset, so the
				// two slides cancel on screen.
				seq.Join(bar.DOAnchorPos(restPos + new Vector2(0f, currentY - targetPos.y), tweenDuration).SetEase(ease));
				// OnKill also runs when the sequence completes, so the bar always ends back at its
				// rest position.
				seq.OnKill(() => {
					if (bar != null) bar.anchoredPosition = restPos;
				});
			}

			containerSlideTween = seq.AppendCallback(() => {
					if (shouldDeactivateOnComplete) containerRect.gameObject.SetActive(false);
				})
				.SetLink(containerRect.gameObject);
		}
	}

	private Vector2 ContainerPositionFor(PlayerGridPosition position) {
		var yOffset = position switch {
				PlayerGridPosition.FullyVisible => FULLY_VISIBLE_POSITION_Y_OFFSET,
				PlayerGridPosition.SilhouetteAndNameVisible => SILHOUETTE_AND_NAME_VISIBLE_POSITION_Y_OFFSET,
				PlayerGridPosition.OffScreenBelow => OFF_SCREEN_BELOW_Y_OFFSET,
				_ => FULLY_VISIBLE_POSITION_Y_OFFSET
			};
		return containerInitialPosition + new Vector2(0f, yOffset);
	}

	/// <summary>
	/// The topmost point the row reaches in the given space, over an x-band: the wood
	/// bar's top edge and the drawn bounds of every seated figure crossing the band,
	/// measured where the grid will rest. Null when the bar is missing or hidden, or
	/// the grid is meant to be off screen.
	/// </summary>
	public float? TopOver(Transform space, float xMin, float xMax) {
		if (bar == null || !bar.gameObject.activeSelf || intendedGridPosition == PlayerGridPosition.OffScreenBelow)
		{
			return null;
		}
		// Starts from the top centre of the bar, mapped from bar space into the requested space.
		float top = space.InverseTransformPoint(bar.TransformPoint(new Vector3(bar.rect.center.x, bar.rect.yMax, 0f))).y;

		foreach (var slot in slots)
		{
			var rect = slot?.characterRepresentationSlot;
			if (slot == null || rect == null || !rect.gameObject.activeInHierarchy) continue;

			// A seat may hold several rigs; each one's drawn bounds count.
			rect.GetComponentsInChildren(false, seatedRigs);
			foreach (var graphic in seatedRigs)
			{
				if (PaperStandeeSilhouette.TryDrawnBoundsIn(graphic, space, seatedEffects, out var bounds)
					&& bounds.xMax > xMin && bounds.xMin < xMax)
				{
					top = Mathf.Max(top, bounds.yMax);
				}
			}
		}

		// Measure against where the grid will rest, not where its slide currently has it.
		var rectTransform = (RectTransform)transform;
		// The slide's remaining offset is added so the result reflects where the grid will rest.
		// While the grid is mid-slide, the live measurement alone would be off by this amount.
		float restingOffset = ContainerPositionFor(intendedGridPosition).y - rectTransform.anchoredPosition.y;
		if (rectTransform.parent != null) top += space.InverseTransformVector(rectTransform.parent.TransformVector(new Vector3(0f, restingOffset, 0f))).y;

		return top;
	}

	/// <summary>
	/// Grows the players' seats into a podium by score. A poser, when given, supplies each
	/// player's order, height, scale and position; it is kept for ReplayPlayerGrid.
	/// </summary>
	public void AnimatePlayerGrid(List<Player> players, float animationDuration = 1.45f, Func<IReadOnlyList<Player>, IReadOnlyDictionary<string, PodiumPose>> poser = null)
	{
		podiumPoser = poser;
		StartCoroutine(AnimatePlayerGridCoroutine(players, animationDuration, poser?.Invoke(players)));
	}

		// How far a seat's anchored position moves to keep its bottom in place after growing
		// by 'extra' and scaling about its pivot.
		static float BottomKept(float height, float extra, float scale, float pivotY) {
			// Returns the anchored-position shift that keeps a seat's bottom edge where it was
			// after it grows by extra and scales about its pivot. Growing by extra moves the
			// bottom down by extra * pivotY, and scaling by scale pulls the bottom up by (1 -
			// scale) * height * pivotY. For example, with height 615, extra 500, scale 1.2 and
			// pivot 0.5, the shift is 250 - (-0.2 * 615 * 0.5) = 311.5.
			return extra * pivotY - (1f - scale) * height * pivotY;
		}

	/// <summary>
	/// Sinks the grown seats back to their base height, lets the layout rebuild the row,
	/// then plays the podium rise again.
	/// </summary>
	public void ReplayPlayerGrid(List<Player> players)
	{
		StartCoroutine(ReplayPlayerGridCoroutine(players));
	}

	private IEnumerator ReplayPlayerGridCoroutine(List<Player> players)
	{
		// Record each grown seat's extra height, scale and bottom position, then sink it back.
		var settleFrom = new Dictionary<PlayerSlot, (float height, float scale, Vector2 position)>();
		foreach (var slot in slots)
		{
			if (slot.IsHeightHeld) continue; // held seats are left alone
			var rect = (RectTransform)slot.transform;
			// Any height above the 115 base is treated as podium growth and sinks back to zero
			// over the settle.
			float height = rect.sizeDelta.y - 115f; // the height above the base 115
			float scale = ((RectTransform)slot.transform).localScale.x;
			// The stored position is the seat's base position with the bottom-keeping shift taken
			// out, so each sink frame can add back the shift for that frame's height and scale.
			settleFrom[slot] = (height, scale, rect.anchoredPosition - new Vector2(0f, BottomKept(115f + height, height, scale, rect.pivot.y)));
		}

		float elapsed = 0f;
		while (elapsed < PodiumSinkSeconds)
		{
			// The ease runs from 1 down to 0, so height and scale shrink smoothly toward the base
			// of 115 and scale 1.
			float backEase = 1f - Mathf.SmoothStep(0f, 1f, elapsed / PodiumSinkSeconds);
			foreach (var pair in settleFrom)
			{
				if (pair.Key.IsHeightHeld) continue;
				var rect = (RectTransform)pair.Key.transform;
				float height = pair.Value.height * backEase;
				float scale = Mathf.Lerp(1f, pair.Value.scale, backEase);
				rect.sizeDelta = new Vector2(rect.sizeDelta.x, 115f + height);
				((RectTransform)pair.Key.transform).localScale = new Vector3(scale, scale, 1f);
				rect.anchoredPosition = pair.Value.position + new Vector2(0f, BottomKept(115f + height, height, scale, rect.pivot.y));
			}
			elapsed += Time.deltaTime;
			yield return null;
		}
		// This snaps seats to their base height and unit scale after the loop, because the last
		// frame can stop short of an ease of exactly 0.
		foreach (var slot in slots) { slot.CollapseVertically(0f); if (!slot.IsHeightHeld) ((RectTransform)slot.transform).localScale = Vector3.one; }

		if (gridLayoutGroup == null) yield break;

		// Keep each seat's horizontal place across the layout rebuild, so the rise starts from it.
		var xStarts = new Dictionary<PlayerSlot, float>();
		// Records each seat's x before the forced rebuild moves it, so the rise lerps from the
		// seat's on-screen place and does not jump.
		foreach (var slot in slots) xStarts[slot] = ((RectTransform)slot.transform).anchoredPosition.x;
		gridLayoutGroup.enabled = true;
		LayoutRebuilder.ForceRebuildLayoutImmediate(gridRectTransform);
		foreach (var slot in slots)
		{
			var rect = (RectTransform)slot.transform;
			rect.anchoredPosition = new Vector2(xStarts[slot], rect.anchoredPosition.y);
		}

		// The poser kept from AnimatePlayerGrid is asked again, so a replay can pose the current
		// scores.
		yield return AnimatePlayerGridCoroutine(players, PodiumRiseSeconds, podiumPoser?.Invoke(players));
	}

	public void StopAudioOnAllPlayerSlots(float fadeOutTime = 0.5f)
	{
		foreach (var slot in slots)
		{
			if (slot != null && slot.characterRepresentationSlot != null && slot.characterRepresentationSlot.HasValidLoadedCharacter())
			{
				slot.characterRepresentationSlot.loadedCharacterRepresentation.StopAudioOnCharacter(fadeOutTime);
			}
		}
	}

	private void ConfigureSlots()
	{
		for (int i = 0; i < slots.Count; i++)
		{
			var slot = slots[i];

			// Every slot shares the grid's cast decorator.
			slot.CastDecorator = castDecorator;

			// Set background color
			if (i < SlotColors.Length && slot.backgroundImage != null)
			{
				slot.backgroundImage.color = SlotColors[i];
				slot.TypingIndicator?.SetTargetColor(SlotColors[i]);
			}

			// Set dice skin
			if (i < SlotDiceSkins.Length)
			{
				slot.defaultDiceSkin = SlotDiceSkins[i];
			}
		}
	}

	/// <summary>
	/// Where a seat stands on the podium: its place in the order, its height, the scale it
	/// grows to, and its horizontal centre relative to the centre of the grid.
	/// </summary>
	public readonly struct PodiumPose
	{
		public readonly int Order;
		public readonly float Height;
		public readonly float Scale;
		public readonly float CentreX;

		public PodiumPose(int order, float height, float scale, float centreX)
		{
			Order = order;
			Height = height;
			Scale = scale;
			CentreX = centreX;
		}
	}

	private Func<IReadOnlyList<Player>, IReadOnlyDictionary<string, PodiumPose>> podiumPoser;

	/// <summary>How long the replayed podium rise takes.</summary>
	public const float PodiumRiseSeconds = 1.45f;

	/// <summary>How long they take to come back down again.</summary>
	private const float PodiumSinkSeconds = 0.4f;

	/// <summary>
	/// Orders the seats for the podium and grows them by score.
	/// </summary>
	private IEnumerator AnimatePlayerGridCoroutine(List<Player> players, float duration, IReadOnlyDictionary<string, PodiumPose> poses)
	{
		if (players == null || players.Count == 0) {
			yield break;
		}

		SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Drumroll_1.ToSoundEffectKey());

		HorizontalLayoutGroup gridLayout = gridLayoutGroup;
		RectTransform gridRect = gridRectTransform;

		Dictionary<PlayerSlot, Vector2> startPositions = new Dictionary<PlayerSlot, Vector2>();

		foreach (var slot in slots) {
			RectTransform slotRect = slot.GetComponent<RectTransform>();
			startPositions[slot] = slotRect.anchoredPosition;
		}

		// Podium order: by score, or by the poser's order when poses are given.
		List<Player> ordered = players.OrderByDescending(p => p.Score).ToList();
		Dictionary<string, PlayerSlot> slotByPlayer = slots
			.Where(s => !string.IsNullOrEmpty(s.PlayerId))
			.ToDictionary(s => s.PlayerId, s => s);

		List<Player> sequence = poses == null
			? ordered
			: players.OrderBy(p => poses.TryGetValue(p.Id, out var pose) ? pose.Order : int.MaxValue).ToList();

		for (int i = 0; i < sequence.Count; i++)
		{
			if (slotByPlayer.TryGetValue(sequence[i].Id, out var slot))
			{
				// Sibling index sets the left-to-right seat order in the horizontal layout. Seats
				// without a player keep the indices after the ordered ones.
				slot.transform.SetSiblingIndex(i);
			}
		}

		// Sibling order has just changed, so the layout is rebuilt now and each seat's laid-out
		// position can be read as its target.
		LayoutRebuilder.ForceRebuildLayoutImmediate(gridRect);

		Dictionary<PlayerSlot, Vector2> targetPositions = new Dictionary<PlayerSlot, Vector2>();
		Dictionary<PlayerSlot, float> targetScales = new Dictionary<PlayerSlot, float>();

		foreach (var slot in slots)
		{
			RectTransform slotRect = slot.GetComponent<RectTransform>();
			Vector2 targetPos = slotRect.anchoredPosition;

			if (poses != null && !string.IsNullOrEmpty(slot.PlayerId) && poses.TryGetValue(slot.PlayerId, out var pose))
			{
				// Centre the seat over the pose's position, measured from its anchor and
				// allowing for its pivot and scale.
				float headX = gridRect.rect.xMin + gridRect.rect.width * slotRect.anchorMin.x;
				// The target x is chosen so that the seat's visual centre lands at the grid centre
				// plus CentreX. headX is the x of the seat's anchor inside the grid rect. The
				// pivot term corrects for a pivot that is off centre, at the scaled width.
				targetPos.x = gridRect.rect.center.x + pose.CentreX - headX + (slotRect.pivot.x - 0.5f) * slotRect.rect.width * pose.Scale;
				targetScales[slot] = pose.Scale;
			}

			targetPositions[slot] = targetPos;
		}

		if (gridLayout != null)
		{
			// The layout is disabled before seats are put back at their start positions, so the
			// group does not override the positions set each frame during the tween.
			gridLayout.enabled = false;
		}

		foreach (var slot in slots)
		{
			slot.GetComponent<RectTransform>().anchoredPosition = startPositions[slot];
		}

		// ordered is non-empty because the empty case returns early, so First and Last are both
		// valid.
		int maxScore = ordered.First().Score;
		int minScore = ordered.Last().Score;

		Debug.Log($"[PlayerGridUI] Max score: {maxScore}, Min score: {minScore}");
		// Players are sorted by score already
		Debug.Log($"[PlayerGridUI] Ordered players: " + string.Join(", ", ordered.Select(p => $"{p.Name}: {p.Score}")));

		// With equal scores every seat rises the same 500, so dividing by maxScore is never
		// needed.
		bool equalScores = maxScore == minScore || ordered.Count == 1;

		Dictionary<PlayerSlot, float> extraHeights = new Dictionary<PlayerSlot, float>();
		foreach (var player in ordered)
		{
			if (slotByPlayer.TryGetValue(player.Id, out var slot))
			{
				float extra;
				if (poses != null && poses.TryGetValue(player.Id, out var pose))
				{
					// A pose's Height is the seat's full height, so the 115 base is subtracted to
					// get the growth.
					extra = pose.Height - 115f;
				}
				else if (equalScores)
				{
					extra = 500f;
				}
				else
				{
					// Mathf.Max(1, ...) avoids dividing by zero when the top score is 0 or
					// negative. For example, a score of 30 against a max of 60 gives 0.5, which
					// maps to an extra height of 350.
					float normalised = (float)player.Score / Mathf.Max(1, maxScore);
					extra = Mathf.Lerp(0f, 700f, normalised);
				}
				extraHeights[slot] = extra;
			}
		}

		float elapsed = 0f;
		while (elapsed < duration)
		{
			float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);

			foreach (var slot in slots)
			{
				if (slot.IsHeightHeld) continue; // held seats are left alone
				RectTransform slotRect = slot.GetComponent<RectTransform>();

				float extraHeight = extraHeights.TryGetValue(slot, out var e) ? e : 0f;
				float currentHeight = extraHeight * t;
				slotRect.sizeDelta = new Vector2(slotRect.sizeDelta.x, 115f + currentHeight);

				float currentScale = Mathf.Lerp(1f, targetScales.TryGetValue(slot, out var s) ? s : 1f, t);
				slotRect.localScale = new Vector3(currentScale, currentScale, 1f);

				if (targetPositions.TryGetValue(slot, out var targetPos))
				{
					Vector2 currentPos = Vector2.Lerp(startPositions[slot], targetPos, t);

					// Keep the seat's bottom on the bar while it grows and scales.
					currentPos.y += BottomKept(115f + currentHeight, currentHeight, currentScale, slotRect.pivot.y);
					slotRect.anchoredPosition = currentPos;
				}
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		// Settle every seat on its final height, scale and position.
		foreach (var slot in slots) {
			RectTransform slotRect = slot.GetComponent<RectTransform>();

			float extraHeight = extraHeights.TryGetValue(slot, out var e) ? e : 0f;
			// ExpandVertically is given the final full height, so the seat keeps it after the
			// coroutine ends.
			slot.ExpandVertically(115f + extraHeight, 0f);

			float scale = targetScales.TryGetValue(slot, out var s) ? s : 1f;
			slotRect.localScale = new Vector3(scale, scale, 1f);

			if (targetPositions.TryGetValue(slot, out var targetPos))
			{
				slotRect.anchoredPosition = new Vector2(targetPos.x, targetPos.y + BottomKept(115f + extraHeight, extraHeight, scale, slotRect.pivot.y));
			}
		}

		SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Applause_And_Cheering_1.ToSoundEffectKey());
	}
}
