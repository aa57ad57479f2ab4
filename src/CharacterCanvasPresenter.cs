using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Syretec;
using UnityEngine;

/// <summary>
/// Manages dynamic multi-character display on the game board Canvas.
/// Allows 0 to N characters to appear simultaneously with automatic positioning.
/// </summary>
public class CharacterCanvasPresenter : MonoBehaviour
{
    private const string QuestCharacterSlotPrefabAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/QuestCharacterSlot.prefab";
    private const float DEATH_DWELL_SECONDS = 1.2f;
    private const float NAMEPLATE_RETURN_DELAY_SECONDS = 1.25f;

    [SerializeField] private RectTransform container;
    /// <summary>Decorates each character's cast on the canvas; defaults to a no-op decorator.</summary>
    public IStageCastDecorator CastDecorator { get; set; } = NullStageCastDecorator.Instance;
    private StageHeadroom headroom;

    [Header("Layout")]
    [Tooltip("Normalized horizontal range for positioning characters (0 = left, 1 = right)")]
    private float horizontalMin = 0.2f;   // 20% from left edge
    private float horizontalMax = 0.8f;   // 80% from left edge
    private float repositionDuration = 0.4f;
    private float fadeInDuration = 0.3f;
    private float fadeOutDuration = 0.3f;
    private float characterScale = 2f;
    private float verticalOffset = -150f;

    // The floor is the root canvas's bottom edge in container space.
    private float RestingScreenBottom()
    {
        // Without a parent Canvas the floor falls back to 0 in container space.
        Canvas hostCanvas = container.GetComponentInParent<Canvas>();
        if (hostCanvas == null) return 0f;
        ((RectTransform)hostCanvas.rootCanvas.transform).GetWorldCorners(_corners);
        // Corner 0 is bottom-left; the floor is its height above the container's own bottom edge.
        float floor = container.InverseTransformPoint(_corners[0]).y - container.rect.yMin;
        // While the container is slid away, measure against its resting position.
        float slideDisplacement = container.anchoredPosition.y - _onScreenPosition.y;
        // The stage headroom's drop lowers the floor; none without a headroom component.
        float stageLift = headroom != null ? headroom.Drop : 0f;
        // Example: floor 40, container slid down 1100 (displacement -1100), drop 20 gives 40 -
        // 1100 - 20 = -1080.
        return floor + slideDisplacement - stageLift;
    }

    private Vector2 _onScreenPosition;
    private Vector2 _offScreenBelowPosition;
    private const float OffScreenBelowOffset = -1100f;

    private Tween contentSlideTween;

    // Last measured figure per character, reused when the same character is revived.
    private readonly Dictionary<string, (CharacterId id, Rect figure)> _rememberedFigures = new Dictionary<string, (CharacterId id, Rect figure)>();

    private readonly Vector3[] _corners = new Vector3[4];

    private readonly Dictionary<string, QuestCharacterSlot> activeSlots = new Dictionary<string, QuestCharacterSlot>();

    // Characters playing their death clip before fading out. Tracked so a returning id can retire
    // the old rig immediately.
    private readonly Dictionary<string, (QuestCharacterSlot entry, Coroutine fadeRoutine)> dyingSlots = new Dictionary<string, (QuestCharacterSlot, Coroutine)>();
    // Pending nameplate returns after a speaking beat, per character.
    private readonly Dictionary<string, Tween> nameplateReturns = new Dictionary<string, Tween>();

    private void Awake()
    {
        _onScreenPosition = container.anchoredPosition;
        // Example: resting at (0, 0) gives an off-screen target of (0, -1100).
        _offScreenBelowPosition = _onScreenPosition + new Vector2(0f, OffScreenBelowOffset);
        headroom = GetComponent<StageHeadroom>();
    }

    private void Start()
    {
        // Pre-load QuestCharacterSlot prefab for instant spawning (performance optimization)
        AddressablePrefabService.Instance.LoadAsync(QuestCharacterSlotPrefabAddress);
    }

    /// <summary>
    /// Adds a character to the board Canvas with fade-in and repositioning animations.
    /// </summary>
    /// <param name="character">The character to add.</param>
    public async void AddCharacter(QuestCharacter character, bool revived = false)
    {
        if (character == null || string.IsNullOrEmpty(character.Id))
        {
            return;
        }

        // Checked again after the await because a second call for the same id can finish first.
        if (activeSlots.ContainsKey(character.Id))
        {
            return; // Already on the board
        }

        // A revive reuses the same id while the dying rig may still be fading out —
        // retire that rig first so the id is free.
        DiscardDyingSlot(character.Id);

        var slotInstance = await AddressablePrefabService.Instance.InstantiateAsync(QuestCharacterSlotPrefabAddress, container);
        // Unity's overloaded == reports a destroyed presenter during the await; the new instance
        // would otherwise be orphaned.
        if (this == null)
        {
            if (slotInstance != null)
                Destroy(slotInstance);
            return;
        }

        if (slotInstance == null)
        {
            Debug.LogError($"[CharacterCanvasPresenter] Failed to instantiate QuestCharacterSlot for '{character.Id}'");
            return;
        }

        // Another AddCharacter for this id completed while this one awaited; the later instance is
        // dropped.
        if (activeSlots.ContainsKey(character.Id))
        {
            Destroy(slotInstance);
            return;
        }

        var questSlot = slotInstance.GetComponent<QuestCharacterSlot>();
        if (questSlot == null)
        {
            questSlot = slotInstance.AddComponent<QuestCharacterSlot>();
        }

        questSlot.BindCharacter(character);

        if (questSlot.RectTransform != null)
        {
            // Scale is set before any measuring so StandOn's footing uses the same characterScale.
            questSlot.RectTransform.localScale = Vector3.one * characterScale;
        }

        if (questSlot.CanvasGroup != null)
        {
            // Starts fully transparent so it appears only through the fade below.
            questSlot.CanvasGroup.alpha = 0f;
        }

        var slot = questSlot.Slot;
        if (slot == null)
        {
            Debug.LogError($"[CharacterCanvasPresenter] QuestCharacterSlot is missing CharacterRepresentationSlot for '{character.Id}'");
            Destroy(slotInstance);
            return;
        }

        slot.LoadViaCharacterId(character.CharacterId);
        // Canvas-cast figures start in the non-combat stage setup.
        slot.Spine()?.InitializeForNonCombatStage();
        slot.Spine()?.ApplyAuthoredLook(character.AuthoredLook);

        CastDecorator.Decorate(slot, StageCastPlacement.SceneCanvas);

        SceneCharacterShadow.Attach(slot.Spine());

        if (questSlot.RectTransform != null)
        {
            questSlot.RectTransform.anchoredPosition = new Vector2(0f, verticalOffset);
        }

        // Settle the figure's feet on the stage floor: reuse the figure measured when this same
        // character last stood (revives), else measure it as it draws.
        if (revived && _rememberedFigures.TryGetValue(character.Id, out var remembered)
            && remembered.id == character.CharacterId)
        {
            StandOn(questSlot, remembered.figure);
        }
        else
        {
            questSlot.MeasureAsItDraws(figure => StandOn(questSlot, figure));
        }

        if (revived)
        {
            slot.Spine()?.PlayRevivedEntrance();
        }

        ShowNameplateOrHide(questSlot);
        // Registered before RepositionAll so the new slot is counted in the spread.
        activeSlots[character.Id] = questSlot;

        // Fade in
        if (questSlot.CanvasGroup != null)
        {
            questSlot.CanvasGroup.DOFade(1f, fadeInDuration);
        }

        RepositionAll();
        Debug.Log($"[CharacterCanvasPresenter] Added character: {character.Id} ({character.DisplayName})");
    }

    /// <summary>
    /// Removes a character from the board with fade-out animation.
    /// </summary>
    /// <param name="characterId">The ID of the character to remove.</param>
    /// <param name="withDeath">Play the character's death clip instead of a plain fade-out — when
    /// the rig reports a death clip, the figure dies first and then fades out. Without a death
    /// clip it falls back to the plain fade-out.</param>
    public void RemoveCharacter(string characterId, bool withDeath = false)
    {
        if (string.IsNullOrEmpty(characterId))
        {
            return;
        }

        if (!activeSlots.TryGetValue(characterId, out var entry))
        {
            return;
        }

        // Removed from active slots first so repositioning and later lookups already ignore the
        // leaving character.
        activeSlots.Remove(characterId);

        // Hide the nameplate before the figure goes.
        entry?.HideNameLabel();

        var rig = entry?.Slot?.Spine();
        if (withDeath && rig != null && rig.TryGetDeathClipSeconds(out float deathClip))
        {
            // The rig stays live for the death clip, then the standard fade-and-destroy closes it.
            Coroutine fade = StartCoroutine(DieThenFadeOut(characterId, entry, rig, deathClip));
            // Kept under the id so a revive can stop this routine and retire the rig at once.
            dyingSlots[characterId] = (entry, fade);
            Debug.Log($"[CharacterCanvasPresenter] Killed character: {characterId}");
            return;
        }

        // Plain exits reposition immediately; death exits reposition only after the dwell.
        FadeOutAndDestroy(entry);
        RepositionAll();
        Debug.Log($"[CharacterCanvasPresenter] Removed character: {characterId}");
    }

    private IEnumerator DieThenFadeOut(string characterId, QuestCharacterSlot entry,
        SpineUICharacterRepresentation rig, float clipSeconds)
    {
        rig.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_DEAD);

        // Hold for the clip plus a closing beat before the figure fades.
        yield return new WaitForSeconds(clipSeconds + DEATH_DWELL_SECONDS);

        dyingSlots.Remove(characterId);
        FadeOutAndDestroy(entry);
        RepositionAll();
    }

    /// <summary>The CanvasGroup fade every figure exit shares, closed with the slot's destroy.
    /// Callers own the board-layout reposition.</summary>
    private void FadeOutAndDestroy(QuestCharacterSlot entry)
    {
        CanvasGroup slotCanvasGroup = entry?.CanvasGroup;
        if (slotCanvasGroup != null)
        {
            // Destroy waits for the fade; if the object dies first DOTween may not call
            // OnComplete.
            slotCanvasGroup.DOFade(0f, fadeOutDuration).OnComplete(() => DestroySlotEntry(entry));
        }
        else
        {
            DestroySlotEntry(entry);
        }
    }

    /// <summary>
    /// A character id coming back supersedes a pending death fade-out: stop waiting and retire
    /// the dying rig immediately, so AddCharacter can take the slot.
    /// </summary>
    private void DiscardDyingSlot(string characterId)
    {
        if (!dyingSlots.TryGetValue(characterId, out var dying))
            return;

        dyingSlots.Remove(characterId);
        // The coroutine is stopped so it cannot later destroy or reposition an entry that is
        // already gone.
        if (dying.fadeRoutine != null)
            StopCoroutine(dying.fadeRoutine);
        DestroySlotEntry(dying.entry);
    }

    /// <summary>
    /// Sets a character's speaking status.
    /// </summary>
    /// <param name="characterId">The character's ID.</param>
    /// <param name="speaking">True if the character is speaking, false otherwise.</param>
    public void SetSpeaking(string characterId, bool speaking)
    {
        if (!activeSlots.TryGetValue(characterId, out var slotUi))
        {
            return;
        }

        var slot = slotUi?.Slot;
        if (slot == null || !slot.HasValidLoadedCharacter())
        {
            return;
        }

        if (speaking)
        {
            slot.loadedCharacterRepresentation.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_TALKING);
        }
        else
        {
            slot.loadedCharacterRepresentation.ActivateAppropriateIdleResponse();
        }
    }

    /// <summary>Slot for a character id, or null once that character has left.</summary>
    public CharacterRepresentationSlot SlotFor(string characterId)
        => characterId != null && activeSlots.TryGetValue(characterId, out var entry) && entry != null ? entry.Slot : null;

    /// <summary>Re-reads one active slot's name label.</summary>
    public void RefreshNameplate(string characterId)
    {
        if (characterId != null && activeSlots.TryGetValue(characterId, out var entry) && entry != null)
            ShowNameplateOrHide(entry);
    }

    /// <summary>
    /// Re-applies the cast decorator to every active slot, re-measures each figure and stands it
    /// on the floor again, then refreshes its nameplate.
    /// </summary>
    public void RedecorateCast()
    {
        foreach (var entry in activeSlots.Values)
        {
            if (entry == null) continue;
            CastDecorator.Decorate(entry.Slot, StageCastPlacement.SceneCanvas);
            if (entry.TryMeasureFigure(out var rerolledFigure))
            {
                StandOn(entry, rerolledFigure);
            }
            // Characters without a nameplate keep their current label state here, unlike
            // ShowNameplateOrHide, which would hide it.
            if (entry.Character?.ShowsNameplate ?? false)
                ShowNameplateOrHide(entry);
        }
    }

    /// <summary>
    /// Seats the figure's feet squarely on the stage floor, so the plate row over the feet
    /// settles beneath the head.
    /// </summary>
    private void StandOn(QuestCharacterSlot slot, Rect figure)
    {
        if (slot == null || slot.RectTransform == null) return;
        float floorY = RestingScreenBottom();
        // The vertical position depends on figure, scale and floor; x is kept so an active
        // horizontal tween is not disturbed.
        float targetY = Syretec.CanvasCastFooting.SlotY(figure, characterScale, floorY);
        slot.RectTransform.anchoredPosition = new Vector2(
            slot.RectTransform.anchoredPosition.x, targetY);
        slot.RestNameplateOn(figure.yMax);
        if (slot.Character != null)
            _rememberedFigures[slot.Character.Id] = (slot.Character.CharacterId, figure);
    }

    /// <summary>
    /// Hides a character's nameplate while they speak and brings it back shortly after they stop.
    /// </summary>
    public void YieldNameplate(string characterId, bool speaking)
    {
        if (characterId == null || !activeSlots.TryGetValue(characterId, out var entry) || entry == null
            || entry.Character?.ShowsNameplate != true)
        {
            return;
        }

        // Any pending return is cancelled first so a stale delayed call cannot show the plate
        // mid-speech.
        if (nameplateReturns.TryGetValue(characterId, out var pendingReturn))
        {
            pendingReturn.Kill();
            nameplateReturns.Remove(characterId);
        }

        if (speaking)
        {
            entry.HideNameLabel();
            return;
        }

        // SetLink kills the delayed call if the slot's GameObject is destroyed; the callback still
        // rechecks the id in case it was replaced.
        nameplateReturns[characterId] = DOVirtual.DelayedCall(NAMEPLATE_RETURN_DELAY_SECONDS, () =>
        {
            nameplateReturns.Remove(characterId);
            if (activeSlots.TryGetValue(characterId, out var current) && current != null)
            {
                ShowNameplateOrHide(current, fadeInDuration);
            }
        }, false).SetLink(entry.gameObject);
    }

    /// <summary>Shows the character's decorated name on its nameplate, or hides the plate when
    /// the character shows none.</summary>
    private void ShowNameplateOrHide(QuestCharacterSlot slot, float fadeSeconds = 0f)
    {
        // An empty decorated name hides the plate, just as a character without a nameplate does.
        string name = slot.Character?.ShowsNameplate ?? false
            ? CastDecorator.NameFor(slot.Character.DisplayName)
            : null;

        if (string.IsNullOrEmpty(name))
        {
            slot.HideNameLabel();
            return;
        }

        slot.ShowNameLabel(name, fadeSeconds);
    }

    /// <summary>
    /// Sets emotion on a specific character.
    /// </summary>
    /// <param name="characterId">The character's ID.</param>
    /// <param name="emotion">The emotion to apply.</param>
    public void SetCharacterEmotion(string characterId, CharacterEmotion emotion)
    {
        if (!activeSlots.TryGetValue(characterId, out var slotUi))
        {
            return;
        }

        var slot = slotUi?.Slot;
        if (slot != null && slot.HasValidLoadedCharacter())
        {
            slot.loadedCharacterRepresentation.SetCharacterEmotion(emotion);
        }
    }

    /// <summary>
    /// Clears all character slots from the board.
    /// </summary>
    public void ClearAllSlots()
    {
        foreach (var kvp in activeSlots)
        {
            // Active slots are destroyed immediately without fading.
            DestroySlotEntry(kvp.Value);
        }
        activeSlots.Clear();

        // Retire any rigs still playing their death clip.
        foreach (var dyingId in dyingSlots.Keys.ToList())
            DiscardDyingSlot(dyingId);
    }

    /// <summary>
    /// Slides the presenter's content downward to its off-screen position, ready for dissolve.
    /// </summary>
    /// <param name="duration">Animation duration in seconds. Pass 0 for immediate snap (e.g. first boot).</param>
    public void SlideOffScreenBelow(float duration)
    {
        if (container == null) return;

        contentSlideTween?.Kill();

        // Durations up to 1 ms snap at once and leave no tween to kill later.
        if (duration <= 0.001f)
        {
            container.anchoredPosition = _offScreenBelowPosition;
            contentSlideTween = null;
            return;
        }

        // Killing first stops an opposite slide still running from fighting this one.
        contentSlideTween = container
            .DOAnchorPos(_offScreenBelowPosition, duration)
            .SetEase(Ease.InCubic);
    }

    /// <summary>
    /// Slides the presenter's content back to its on-screen position.
    /// </summary>
    /// <param name="duration">Animation duration in seconds. Pass 0 for immediate snap (e.g. first boot).</param>
    public void SlideBackOnScreen(float duration)
    {
        if (container == null) return;

        contentSlideTween?.Kill();

        if (duration <= 0.001f)
        {
            container.anchoredPosition = _onScreenPosition;
            contentSlideTween = null;
            return;
        }

        contentSlideTween = container
            .DOAnchorPos(_onScreenPosition, duration)
            .SetEase(Ease.OutCubic);
    }

    /// <summary>
    /// Repositions all active characters based on count.
    /// </summary>
    private void RepositionAll()
    {
        int count = activeSlots.Count;
        if (count == 0) return;

        float containerWidth = container.rect.width;
        // The order comes from dictionary enumeration, so which character takes which place is not
        // tied to arrival order.
        List<QuestCharacterSlot> slots = activeSlots.Values.ToList();

        for (int i = 0; i < count; i++)
        {
            // Calculate normalized position [horizontalMin, horizontalMax]
            float normalizedX;
            // One character sits at horizontalMin (0.2), not in the centre.
            if (count == 1)
            {
                // Single character: start of the range
                normalizedX = horizontalMin;
            }
            else
            {
                // Multiple characters: distribute evenly across range
                float t = (float)i / (count - 1);
                // Example: 3 characters give t = 0, 0.5, 1, i.e. x = 0.2, 0.5, 0.8.
                normalizedX = Mathf.Lerp(horizontalMin, horizontalMax, t);
            }

            // Convert normalized [0, 1] to anchoredX (centered: -0.5 to +0.5 times container width)
            float anchoredX = (normalizedX - 0.5f) * containerWidth;

            QuestCharacterSlot slot = slots[i];
            if (slot?.RectTransform != null)
            {
                slot.RectTransform.DOAnchorPosX(anchoredX, repositionDuration)
                    .SetEase(Ease.OutCubic);
            }

            // Update facing direction based on character position
            ApplyInwardFacingDirection(slots[i], anchoredX);
        }
    }

    /// <summary>
    /// Sets character facing direction based on position (left side faces right, right side faces left).
    /// </summary>
    private void ApplyInwardFacingDirection(QuestCharacterSlot slotEntry, float xPos)
    {
        if (slotEntry == null) return;

        // xPos <= 0 means on the left side
        bool isOnLeftSide = xPos <= 0f;
        
        // Set directly without tween
        slotEntry.SetFacingDirection(isOnLeftSide);
    }

    private void DestroySlotEntry(QuestCharacterSlot entry)
    {
        if (entry == null)
        {
            return;
        }

        entry.HideNameLabel();
        // The character is unloaded before the GameObject is destroyed.
        entry.Slot?.UnloadAndDestroyCurrentCharacter();
        if (entry.RectTransform != null)
        {
            Destroy(entry.RectTransform.gameObject);
        }
    }
}
