using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// A seat card in the player row. It shows a player, a companion, a game master or a waiting
    /// seat, and it owns its height, which the stat panel, the context panel and the pause state
    /// all compete for.
    /// </summary>
    public class PlayerSlot : MonoBehaviour, IPointerClickHandler
    {
        public event Action<PlayerSlot> OnSlotClicked;

        [SerializeField]
        public CharacterRepresentationSlot characterRepresentationSlot;
        [SerializeField]
        public Image emptyCharacterImage;

        [SerializeField]
        private Sprite gameMasterPortrait;

        [SerializeField]
        public Image backgroundImage;
        [SerializeField]
        private TMP_Text playerNameText;
        [SerializeField]
        private TMP_Text scoreText;

        [SerializeField]
        private Image scoreBackground;
        [SerializeField]
        public string PlayerId;
        [SerializeField]
        private LoadingIndicatorObject typingIndicator;

        [SerializeField]
        private PlayerSlotStatPanel statPanel;

        [SerializeField]
        private PlayerSlotContextPanel contextPanel;

        [Tooltip("The seat's card (its colour and its ink border): in the lobby and while paused it runs on past the screen's bottom edge under the lifted, fitted row.")]
        [SerializeField]
        private RectTransform[] card = System.Array.Empty<RectTransform>();

        public IStageCastDecorator CastDecorator { get; set; } = NullStageCastDecorator.Instance;

        public DiceSkinId defaultDiceSkin;

        public CharacterId currentDisplayedCharacter;

        private Sprite emptyCharacterSprite;
        private Color emptyCharacterColor;
        private Vector2 emptyCharacterSize;
        private Vector2 emptyCharacterPosition;

        private static readonly Color PortraitDimmedColor = new Color(0.5f, 0.5f, 0.5f, 0.85f);
        private static readonly Color NotReadyTint = new Color(0.52f, 0.52f, 0.52f, 1f);

        //Size of the game master's portrait when it replaces the empty-seat icon.
        private const float GameMasterPortraitHeight = 300f;

        /// <summary>
        /// Declared here but not read by any member of this class.
        /// </summary>
        private const float GameMasterPortraitBelowPlaque = 110f;

        //Whether this seat shows a companion rather than a player.
        public bool IsCompanion { get; private set; }

        //Whether this seat belongs to the game master: it shows the game master's portrait
        //instead of a character.
        public bool IsGameMaster { get; private set; }

        private bool seatDimmed;
        private bool previousHasAnswered = false;
        private PlayerEquipment lastAppliedEquipment;

        //The height the seat takes while its context panel is open.
        public float ContextPanelOpenHeight => DefaultHeight + contextPanel.ShownHeight + (IsCollapsedForPause ? PausedContextPanelOpenHeightAdjust : ContextPanelOpenHeightAdjust);
        public bool IsContextPanelOpen { get; private set; }

        //Whether the seat is in its collapsed state for the pause banner.
        public bool IsCollapsedForPause { get; private set; }

        //While the context panel is open or the seat is collapsed for pause, requested height
        //changes are only recorded, not applied.
        public bool IsHeightHeld => IsContextPanelOpen || IsCollapsedForPause;

        //Where the seat should sit when nothing is holding its height: the last height requested
        //through ExpandVertically/CollapseVertically.
        private float RestingHeight {
            get {
                // While paused, the seat rests at DefaultHeight whatever was last requested. Once
                // the pause ends, the recorded requestedHeight (for example 625 with stats shown)
                // comes back.
                return IsCollapsedForPause ? DefaultHeight : requestedHeight;
            }
        }

        // Public properties to expose serialized fields
        public LoadingIndicatorObject TypingIndicator => typingIndicator;
        public PlayerSlotStatPanel StatPanel => statPanel;
        public PlayerSlotContextPanel ContextPanel => contextPanel;
        public TMP_Text NameText => playerNameText;

        //Seats that are waiting for a player.
        public bool IsWaiting { get; private set; }

        //The default height (single line)
        public const float DefaultHeight = 115f;
        //The height used when stats are shown and a player is online (multi-line)
        public const float StatsExpandedHeight = 625f;
        //Animation time for expanding/collapsing
        public const float SlotExpandDuration = 0.5f;
        public const float SlotCollapseDuration = 0.4f;
        //Target height used when the context panel is open, relative to the rest height
        public const float ContextPanelOpenHeightAdjust = -38f;
        public const float PausedContextPanelOpenHeightAdjust = 10f;
        //How far the card runs past the slot's bottom edge in the lobby and while paused
        public const float CardBleed = 72f;
        public const float ContextPanelPeekHeight = 225f;

        public bool CanShowContextPanel {
            get {
                // A companion never gets a panel. Any other seat needs either a player id or the
                // waiting state. An inactive seat is refused because the open animation would
                // start a coroutine on it.
                return contextPanel != null && !IsCompanion && (IsWaiting || !string.IsNullOrEmpty(PlayerId)) && gameObject.activeInHierarchy;
            }
        }

        void Awake()
        {
            if (playerNameText != null)
            {
                // Rich text is off so that a player-chosen name is drawn literally and cannot
                // inject markup tags.
                playerNameText.richText = false;
            }
            if (typingIndicator != null)
            {
                // The typing indicator picks up the seat's background colour, or null when the
                // seat has no background image.
                typingIndicator.Initialize(backgroundImage == null ? null : (Color?)backgroundImage.color);
            }
        }

        /// <summary>
        /// Returns true only when a new skeleton was actually loaded. A matching character, a
        /// missing slot or CharacterId.None return false. Callers use that result to force a
        /// cosmetics reapply and the talking clip.
        /// </summary>
        private bool EnsureSkeletonForCharacter(CharacterId charId)
        {
            if (currentDisplayedCharacter == charId)
            {
                return false;
            }

            if (characterRepresentationSlot == null)
            {
                return false;
            }

            characterRepresentationSlot.UnloadAndDestroyCurrentCharacter();
            // The old skeleton is gone, so the cached equipment no longer describes anything on
            // screen. Clearing it keeps ApplyCosmetics from skipping the new skeleton.
            lastAppliedEquipment = null;
            // Reset before the None check so that a cleared seat does not still claim the old
            // character and then skip its next reload.
            currentDisplayedCharacter = CharacterId.None;

            if (charId == CharacterId.None)
            {
                return false;
            }
            currentDisplayedCharacter = charId;
            characterRepresentationSlot.LoadViaCharacterId(charId);
            // Player slot UI: keep skeleton idle/freeze (no mining / battle intro triggers / combat pose)
            characterRepresentationSlot.Spine()?.InitializeForPlayerSlot();
            CastDecorator.Decorate(characterRepresentationSlot, StageCastPlacement.PartyGrid);

            return true;
        }

        public void SetPlayer(Player player, bool forceShowEmptyCharacterImage = false, bool playTalkingAudioOnSuccessfulLoad = false)
        {
            // Compared before PlayerId is overwritten below. This is the only place that can tell
            // a reseat from a refresh of the same player.
            bool playerChanged = PlayerId != player.Id;

            //A slot is reused as different people come and go, so it must not carry one player's
            //panel or dim state over to another.
            if (playerChanged)
            {
                // Zero duration snaps the height and hides the panel at once, so nothing from the
                // previous owner survives the frame.
                CloseContextPanel(duration: 0f);

                SetSeatDimmed(false);
            }

            IsCompanion = false;
            IsWaiting = false;
            // IsGameMaster must be set before ShowStandIn and SetPortraitDimmed, because
            // SetPortraitDimmed does nothing on non-GM seats.
            IsGameMaster = PlayerRosterManager.IsGameMaster(player);
            PlayerId = player.Id;
            playerNameText.text = player.Name;

            bool isCpu = CpuPlayers.IsCpu(player);

            //CPU seats show no score line; the game master's seat shows the game master's name.
            SetScoreLine(isCpu ? "" : IsGameMaster ? Localization.TCharacterName(CharacterId.GameMaster.ToString()) : Localization.T("lobby.score", ("score", player.Score.ToString())), !IsGameMaster);

            bool showCharacter = (player.Character != CharacterId.None) && !IsGameMaster;
            //The game master's seat shows its portrait; other seats show the empty-seat icon.
            ShowStandIn(IsGameMaster ? gameMasterPortrait : null);

            if (IsGameMaster && playerChanged)
            {
                // A GM portrait starts dim only when the seat first takes the game master. A
                // refresh of the same game master keeps whatever dim a caller set since.
                SetPortraitDimmed(true);
            }

            if (characterRepresentationSlot != null)
            {
                characterRepresentationSlot.gameObject.SetActive(showCharacter);
            }

            bool skeletonReloaded = EnsureSkeletonForCharacter(showCharacter ? player.Character : CharacterId.None);
            // After a fresh skeleton, forceReapply is true, so equipment equal to the last applied
            // set is still painted onto the new skeleton.
            ApplyCosmetics(player, skeletonReloaded);
            //Every seat shows its character facing forward.
            characterRepresentationSlot?.Spine()?.SetFacingDirection(false);
            // Resets the outline to white. The dim check below then darkens it again if the seat
            // is still not ready.
            characterRepresentationSlot?.Spine()?.Outline.Set(Color.white);

            //A seat refilled while it is still dimmed must come back dim.
            if (seatDimmed)
            {
                ApplySeatDim();
            }

            // A CPU seat never shows the forced empty icon; the forced icon applies only to seats
            // that are not CPU.
            emptyCharacterImage.gameObject.SetActive(!showCharacter || (forceShowEmptyCharacterImage && !isCpu));

            //new player seat just loaded, so play talking on the character spine if requested
            if (showCharacter && skeletonReloaded && playTalkingAudioOnSuccessfulLoad)
            {
                AudioClip characterTalkingClip = SoundEffectManager.Instance?.GetRandomCharacterVocalizationClip(player.Character);
                if (characterTalkingClip != null)
                {
                    characterRepresentationSlot.loadedCharacterRepresentation?.PlayAudioClipAndMakeCharacterTalkForItsDuration(
                        characterTalkingClip
                    );
                }
            }
        }

        //Shows the game master's portrait in place of the empty-seat icon, or restores the icon.
        //The icon's original sprite, colour, size and position are recorded the first time so
        //they can be restored later.
        private void ShowStandIn(Sprite portrait)
        {
            if (emptyCharacterImage == null)
            {
                return;
            }

            RectTransform standInRect = (RectTransform)emptyCharacterImage.transform;
            // The original icon state is captured once, on the first call where the image does not
            // already hold the GM portrait. This keeps the portrait's own look from being saved as
            // the "original".
            if (emptyCharacterSprite == null && emptyCharacterImage.sprite != gameMasterPortrait)
            {
                emptyCharacterSprite = emptyCharacterImage.sprite;
                emptyCharacterColor = emptyCharacterImage.color;
                emptyCharacterSize = standInRect.sizeDelta;
                emptyCharacterPosition = standInRect.anchoredPosition;
            }

            if (portrait != null)
            {
                emptyCharacterImage.sprite = portrait;

                standInRect.sizeDelta = new Vector2(GameMasterPortraitHeight, GameMasterPortraitHeight);
                // Keeps the icon's horizontal place but lifts the portrait to y = 40, sized 300 by
                // 300.
                standInRect.anchoredPosition = new Vector2(emptyCharacterPosition.x, 40f);
            }
            else
            {
                // If the first call came while the GM portrait was already showing, nothing was
                // captured, so these fields still hold their defaults.
                emptyCharacterImage.sprite = emptyCharacterSprite;
                emptyCharacterImage.color = emptyCharacterColor;

                standInRect.sizeDelta = emptyCharacterSize;
                standInRect.anchoredPosition = emptyCharacterPosition;
            }
        }

        //Dims or restores the game master's portrait; seats that are not the game master's are
        //left alone.
        public void SetPortraitDimmed(bool dimmed)
        {
            if (!IsGameMaster || emptyCharacterImage == null)
            {
                return;
            }

            // Dimmed is mid-grey at 85% alpha, so the portrait is darker and slightly see-through.
            // Undimmed is plain white, which means the sprite is drawn untinted.
            emptyCharacterImage.color = dimmed ? PortraitDimmedColor : Color.white;
        }

        //Seat dim: marks a seat that is not ready for the current step.
        public bool IsSeatDimmed => seatDimmed;

        public void SetSeatDimmed(bool dimmed)
        {
            if (seatDimmed == dimmed)
            {
                return;
            }
            
            seatDimmed = dimmed;
            ApplySeatDim();
        }

        private void ApplySeatDim()
        {
            //A flat grey tint on every renderer of the seat (none while collapsed for pause),
            //replacing the colour rather than multiplying it so repeated dims do not stack.
            Color dim = seatDimmed && !IsCollapsedForPause ? NotReadyTint : Color.white;
            // The `true` argument includes inactive children, so parts that are shown later
            // already carry the current tint.
            foreach (CanvasRenderer part in GetComponentsInChildren<CanvasRenderer>(true))
            {
                //The slot's panels keep their look at all times so they stay readable.
                if (!IsOverlay(part.transform))
                {
                    part.SetColor(dim);
                }
            }

            if (!IsCompanion)
            {
                // A companion's outline is cleared in SetCompanion and is not retinted here, so it
                // stays cleared.
                characterRepresentationSlot?.Spine()?.Outline.Set(dim);
            }
        }

        //Whether a part drawn under the slot belongs to one of this slot's overlays — the stat
        //panel, the context panel or the typing indicator — rather than the seat itself.
        private bool IsOverlay(Transform part)
        {
            if (statPanel != null && part.IsChildOf(statPanel.transform))
            {
                return true;
            }
            if (contextPanel != null && part.IsChildOf(contextPanel.transform))
            {
                return true;
            }
            // Uses IsChildOf, which is also true for the overlay root itself, so the panel's own
            // renderer is skipped too.
            return typingIndicator != null && part.IsChildOf(typingIndicator.transform);
        }

        //Re-applies the player's cosmetics after their loadout changes; the skeleton is only
        //repainted when the equipment actually changed.
        public void RefreshCosmetics(Player player)
        {
            if (player == null || PlayerId != player.Id)
            {
                return;
            }

            ApplyCosmetics(player, forceReapply: false);
        }

        //Configures this seat's character skeleton from the player's equipment, used both when
        //a seat is (re)seated (SetPlayer) and when its owner's loadout changes.
        private void ApplyCosmetics(Player player, bool forceReapply)
        {
            if (player.Character == CharacterId.None)
            {
                return;
            }
            SpineUICharacterRepresentation spine = characterRepresentationSlot?.Spine();
            if (spine == null)
            {
                return;
            }

            // An unchanged loadout is skipped so that repeated refreshes do not repaint the
            // skeleton every time.
            if (!forceReapply && PlayerEquipment.SameAs(player.Equipment, lastAppliedEquipment))
            {
                return;
            }

            spine.ApplyCosmetics(player.Character, player.Equipment);
            lastAppliedEquipment = player.Equipment;
        }

        public void SetCompanion(CombatantModel companion)
        {
            if (companion == null) return;

            //A seat is reused: a character panel that was open for the previous player in this
            //slot must not carry over to the companion it reseats.
            CloseContextPanel(0f);

            IsCompanion = true;
            IsWaiting = false;
            IsGameMaster = false;
            SetSeatDimmed(false);

            // The slot is reused: no GM portrait left from an earlier game master seat.
            ShowStandIn(null);

            PlayerId = companion.Id;
            playerNameText.text = CastDecorator.NameFor(companion.Name);

            SetScoreLine("");

            // Reset these states since seat is being reseated
            previousHasAnswered = false;

            bool hasCharacter = (companion.Character != CharacterId.None);
            if (characterRepresentationSlot != null)
            {
                characterRepresentationSlot.gameObject.SetActive(hasCharacter);
            }

            // Called for None too, so a companion without a character unloads any skeleton left
            // from the previous seat.
            EnsureSkeletonForCharacter(companion.Character);
            characterRepresentationSlot?.Spine()?.SetFacingDirection(false);
            characterRepresentationSlot?.Spine()?.Outline.Clear();

            emptyCharacterImage.gameObject.SetActive(false);

            typingIndicator?.SetActive(false);

            if (characterRepresentationSlot != null)
            {
                characterRepresentationSlot.loadedCharacterRepresentation?.SetVisualsContainerActive(hasCharacter);
            }
        }

        //Visually flips the slot based on whether the player has already
        //submitted their answer
        public void SetAnswerStatus(bool hasAnswered)
        {
            //A CPU player's seat always reads as answered.
            if (CpuPlayers.IsCpu(PlayerId))
            {
                hasAnswered = true;
                // Setting previous to true as well means a CPU seat never plays the flick sound.
                previousHasAnswered = true;
            }

            // The sound plays only on the false-to-true edge. Repeating true calls stay silent,
            // and going back to false re-arms it.
            if (hasAnswered && !previousHasAnswered)
            {
                if (SoundEffectManager.Instance != null)
                {
                    SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey());
                }
            }
            
            // Store the current state for next time
            previousHasAnswered = hasAnswered;
            
            // Show/hide the typing indicator
            typingIndicator?.SetActive(!hasAnswered);
            if (characterRepresentationSlot != null) {
                characterRepresentationSlot.loadedCharacterRepresentation?.SetVisualsContainerActive(hasAnswered);
            }
            emptyCharacterImage.gameObject.SetActive(!hasAnswered);
        }

        public void SetWaitingState()
        {
            //Seats are reused: close out any open character panel so it cannot stay open or
            //later jump to a newly seated player.
            if (!IsWaiting)
            {
                // Guarded so that a seat already waiting does not have its panel closed. A waiting
                // seat may show the panel (see CanShowContextPanel).
                CloseContextPanel(0f);
            }

            IsCompanion = false;
            IsGameMaster = false;
            SetSeatDimmed(false);

            //Same reuse reasoning; see SetCompanion above.
            ShowStandIn(null);

            IsWaiting = true;
            playerNameText.text = Localization.T("lobby.waiting");
            SetScoreLine("");
            // An empty id, together with IsWaiting, is what still lets a waiting seat open its
            // context panel.
            PlayerId = "";
            previousHasAnswered = false;
            if (characterRepresentationSlot != null) {
                characterRepresentationSlot.loadedCharacterRepresentation?.SetVisualsContainerActive(false);
            }
            typingIndicator?.SetActive(false);
            emptyCharacterImage.gameObject.SetActive(true);
        }

        //Clears the slot to its empty state
        public void Clear()
        {
            CloseContextPanel(duration: 0f);
            // Clear collapses the seat only after the panel is closed. While the panel is open the
            // height is held, and CollapseVertically would only record the request.
            CollapseVertically(0f);
            IsCompanion = false;
            IsWaiting = false;
            IsGameMaster = false;
            SetSeatDimmed(false);

            //See the note in SetWaitingState above.
            ShowStandIn(null);

            playerNameText.text = "";
            SetScoreLine("");
            PlayerId = "";
            previousHasAnswered = false;
            if (characterRepresentationSlot != null) {
                characterRepresentationSlot.gameObject.SetActive(false);
            }
            typingIndicator?.SetActive(false);
        }

        public void UpdateScoreText(int score)
        {
            SetScoreLine(Localization.T("lobby.score", ("score", score.ToString())));
        }

        //In the lobby a seat hides its score line (but keeps any non-score line) and lets its
        //card run past the bottom edge.
        private bool lobbySeat = false;
        private string scoreLine = string.Empty;
        private bool scoreLineIsScore = true;

        public void SetLobbySeat(bool lobby)
        {
            if (lobbySeat == lobby)
            {
                return;
            }
            lobbySeat = lobby;
            ApplyScoreLine();
            ApplyCardBleed();
        }

        //The line under the name: a score, or for the game master a non-score label.
        private void SetScoreLine(string t, bool isScore = true)
        {
            // Null becomes empty, so the background toggle below sees "no line" either way.
            scoreLine = t ?? string.Empty; scoreLineIsScore = isScore;
            ApplyScoreLine();
        }

        private void ApplyScoreLine()
        {
            // In the lobby only a score is hidden. A non-score line, such as the game master's
            // name, still shows.
            string shown = lobbySeat && scoreLineIsScore ? string.Empty : scoreLine;
            scoreText.text = shown;
            if (scoreBackground != null)
            {
                scoreBackground.gameObject.SetActive(!string.IsNullOrEmpty(shown));
            }
        }

        //In the lobby and while paused the card's painted parts run CardBleed past the slot's
        //bottom edge; otherwise they end at it.
        private void ApplyCardBleed()
        {
            float bleed = (IsCollapsedForPause || lobbySeat) ? CardBleed : 0f;
            foreach (RectTransform painted in card)
            {
                if (painted != null)
                {
                    // Only the bottom offset moves. With CardBleed 72, offsetMin.y becomes -72, so
                    // the painted card reaches 72 units below the seat.
                    painted.offsetMin = new Vector2(painted.offsetMin.x, -bleed);
                }
            }
        }

        //Handles the animation for when the player is talking
        public void SetTalkingState(bool isTalking)
        {
            CharacterRepresentation mike = characterRepresentationSlot?.loadedCharacterRepresentation;

            if (mike == null) return;

            if (isTalking)  {
                mike.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_TALKING);
            } else {
                mike.ActivateAppropriateIdleResponse();
            }
        }

        //REACT ON CLICK
        public void OnPointerClick(PointerEventData eventData)
        {
            OnSlotClicked?.Invoke(this);
        }

        public DiceSkinId GetDefaultDiceSkin()
        {
            return defaultDiceSkin;
        }

        //Shows the stats panel on this slot and expands it to the given height
        //so the slot can accommodate the list of stats
        public void ShowStatPanel(float expandedHeight = StatsExpandedHeight, params (CharacterStat stat, int value)[] statValues)
        {
            // Parameter order matters: a caller passing stats must also pass an explicit height,
            // because of the params array.
            if (statValues.Length > 0)
            {
                statPanel.ShowWithStats(statValues);
            }
            else
            {
                statPanel.Show();
            }
            // Zero duration snaps the height. If the height is held, the request is only stored
            // and applies when the hold ends.
            ExpandVertically(expandedHeight, 0f);
        }

        //Hides the stats panel on this slot and collapses it back to a single line
        public void HideStatPanel(float collapseDuration = 0f)
        {
            statPanel.Hide();
            CollapseVertically(collapseDuration);
        }

        // Returns whether the context panel was opened. An already-open panel is only
        // resized; a closed one opens only if the seat can show it.
        public bool OpenContextPanel(int slotIndex, float duration, float? openHeight = null)
        {
            if (!IsContextPanelOpen)
            {
                if (!CanShowContextPanel)
                {
                    return false;
                }

                contextPanelHidePending = false;
                IsContextPanelOpen = true;
                RefreshStatPanelSuppression();
                contextPanel.Show(slotIndex, PlayerId);
            }
            // For example, a context panel of height 300 gives 115 + 300 - 38 = 377 normally, or
            // 115 + 300 + 10 = 425 while paused.
            float full = ContextPanelOpenHeight;
            //A caller that needs less room can open the panel shorter than its full height.
            float height = Mathf.Min(openHeight ?? full, full);
            // Unscaled time keeps the panel animating even if the pause sets timeScale to zero.
            AnimateToHeight(height, duration, useUnscaledTime: true);
            return true;
        }

        //Animates the seat back to its resting height and hides the context panel once there.
        public void CloseContextPanel(float duration)
        {
            if (IsContextPanelOpen)
            {
                IsContextPanelOpen = false;
                //Input off at once: the panel stays on screen for its whole ease-out, and a
                //click into the rows still rendered there must not land.
                contextPanelHidePending = true;
                contextPanel.SetInputEnabled(false);
            }
            else if (!contextPanelHidePending || duration > 0f)
            {
                return;
            }

            // The close returns to RestingHeight, not DefaultHeight, so a seat with its stats
            // expanded reopens to 625.
            AnimateToHeight(RestingHeight, duration, useUnscaledTime: true, hideContextPanelWhenDone: true);
        }

        private void FinishPendingContextPanelHide()
        {
            if (!contextPanelHidePending)
            {
                return;
            }

            contextPanelHidePending = false;
            contextPanel.Hide();
            // The stat panel stays suppressed until the hide really finishes, so the two panels
            // never show together during the ease-out.
            RefreshStatPanelSuppression();
        }

        //Collapses the seat into its pause state — stat panel suppressed, card bleed and
        //height — and restores it when the pause ends.
        public void SetCollapsedForPause(bool collapsed)
        {
            if (collapsed == IsCollapsedForPause)
            {
                return;
            }
            IsCollapsedForPause = collapsed;
            RefreshStatPanelSuppression();
            ApplyCardBleed();

            //The dim is not shown while collapsed, so reapply it whenever the pause state changes.
            if (seatDimmed)
            {
                ApplySeatDim();
            }

            //While a context panel is up, the panel owns the height.
            if (!IsContextPanelOpen)
            {
                // Snaps to the pause or resting height with no animation.
                AnimateToHeight(RestingHeight, 0f, useUnscaledTime: true);
            }
        }

        private void RefreshStatPanelSuppression()
        {
            // The stat panel is also suppressed while a hide is pending, so it does not reappear
            // under a panel that is still fading.
            bool suppressed = IsCollapsedForPause || IsContextPanelOpen || contextPanelHidePending;
            statPanel?.SetSuppressed(suppressed);
        }

        // Records the requested height and, unless the height is held by the context panel
        // or the pause state, animates the seat to it.
        public void ExpandVertically(float targetHeight, float duration)
        {
            // The request is always stored, even when the height is held, so it applies once the
            // hold is released.
            requestedHeight = targetHeight;

            if (IsHeightHeld)
            {
                return;
            }

            AnimateToHeight(targetHeight, duration, useUnscaledTime: false);
        }

        //Records the default height as requested and, unless the height is held, animates
        //the seat back to it.
        public void CollapseVertically(float duration)
        {
            requestedHeight = DefaultHeight;

            if (IsHeightHeld)
            {
                return;
            }

            AnimateToHeight(DefaultHeight, duration, useUnscaledTime: false);
        }

        //One height animation runs at a time; starting a new one stops the previous one.
        private Coroutine verticalExpansionCoroutine;
        private bool contextPanelHidePending;
        private float requestedHeight = DefaultHeight;

        private void AnimateToHeight(float targetHeight, float duration, bool useUnscaledTime, bool hideContextPanelWhenDone = false)
        {
            if (verticalExpansionCoroutine != null)
            {
                // Stopping a close animation would drop its final hide. The pending hide is
                // resolved right below for every animation except another close.
                StopCoroutine(verticalExpansionCoroutine);
                verticalExpansionCoroutine = null;
            }

            if (!hideContextPanelWhenDone)
            {
                // Any new height animation ends a pending panel hide at once, except a close,
                // which defers the hide to its own end.
                FinishPendingContextPanelHide();
            }

            //StartCoroutine on an inactive GameObject throws, so an inactive seat
            //takes the target height at once
            if (!gameObject.activeInHierarchy || duration <= 0f)
            {
                SetHeight(targetHeight);
                if (hideContextPanelWhenDone)
                {
                    FinishPendingContextPanelHide();
                }
            }
            else
            {
                verticalExpansionCoroutine = StartCoroutine(
                    AnimateHeight(targetHeight, duration, useUnscaledTime, hideContextPanelWhenDone)
                );
            }
        }

        private void OnDisable()
        {
            //A pending hide must still resolve: if the GameObject is disabled before the
            //coroutine's final tick could land, the panel would otherwise stay visible.
            //Snap the size first so the seat lands on its resting height.
            verticalExpansionCoroutine = null;
            if (contextPanelHidePending)
            {
                SetHeight(RestingHeight);
                FinishPendingContextPanelHide();
            }
        }

        //Sizes the seat and keeps its top edge anchored, so growing or shrinking the
        //panel only moves the bottom edge. The LayoutElement gets the same height so the
        //parent layout group measures it, and the parent's layout is rebuilt at once.
        private void SetHeight(float height)
        {
            RectTransform seat = (RectTransform)transform;
            // Moves by the size change times pivot.y so the top edge stays put. For example, with
            // pivot 0.5, growing from 115 to 625 shifts the seat up by 255.
            seat.anchoredPosition += Vector2.up * ((height - seat.sizeDelta.y) * seat.pivot.y);
            seat.sizeDelta = new Vector2(seat.sizeDelta.x, height);

            LayoutElement layoutElement = GetComponent<LayoutElement>();
            if (layoutElement == null)
            {
                // Added on first use so the parent layout group respects the animated height
                // instead of resizing the seat itself.
                layoutElement = gameObject.AddComponent<LayoutElement>();
            }
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;

            if (seat.parent != null)
            {
                // Rebuilt every frame of an animation so that neighbouring seats move along with
                // this one rather than a frame later.
                LayoutRebuilder.ForceRebuildLayoutImmediate(seat.parent as RectTransform);
            }
        }

        //SmoothStep eases in AND out.
        private IEnumerator AnimateHeight(float targetHeight, float duration, bool useUnscaledTime, bool hideContextPanelWhenDone = false)
        {
            RectTransform seat = (RectTransform)transform;
            float startHeight = seat.sizeDelta.y;

            if (duration <= 0f)
            {
                SetHeight(targetHeight);
                verticalExpansionCoroutine = null;
                if (hideContextPanelWhenDone)
                {
                    FinishPendingContextPanelHide();
                }
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // SmoothStep turns linear progress into eased progress. For example, halfway
                // through (0.5) gives 0.5, while a quarter of the way (0.25) gives about 0.156.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                float height = Mathf.Lerp(startHeight, targetHeight, t);

                SetHeight(height);

                elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                yield return null;
            }

            // The loop can stop short of t = 1, so the exact target is set at the end.
            SetHeight(targetHeight);
            verticalExpansionCoroutine = null;
            if (hideContextPanelWhenDone)
            {
                FinishPendingContextPanelHide();
            }
        }
    }
}
