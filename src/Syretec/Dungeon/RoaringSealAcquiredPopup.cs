/*
 * Plays the seal-acquired popup as one timed sequence: PresentAsync waits, loads the single popup
 * instance from its addressable prefab if there is none, then ShowProgressAsync sets the titles,
 * spawns the slot strip once and fades the panel in with the newest seal's slot still empty.
 * RunPresentationSequence then waits, lights that slot, waits again and hides. A static generation
 * counter, bumped by every PresentAsync and Hide, is captured by each sequence and rechecked after
 * every await, so a newer call stops an older one mid-way. The ShowMenu and HideMenu overrides
 * fire the show and hide reactions only when the panel actually changes state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Roaring Seal acquisition presenter: a subclass of <see cref="MenuPanelController"/> with
    /// an oversized title and a strip of seal slots spawned at runtime from the slot prefab.
    /// Call <see cref="Present"/> to play the full animation sequence and auto-hide afterwards.
    /// </summary>
    public class RoaringSealAcquiredPopup : MenuPanelController
    {
        /// <summary>
        /// Addressable key that PresentAsync loads through GetOrInstantiateAsync when no live
        /// instance exists.
        /// </summary>
        public const string PrefabAddress =
            "Assets/MelsaVik/Addressable Groups/GridPrefabs/RoaringSealAcquiredPopup.prefab";
        /// <summary>
        /// Instantiated once per slot under slotContainer by EnsureSlotsAsync.
        /// </summary>
        public const string SlotPrefabAddress =
            "Assets/MelsaVik/Addressable Groups/GridPrefabs/RoaringSealAcquiredSlot.prefab";
        /// <summary>
        /// Both keys go through Localization.T in ShowProgressAsync, and each result is written to
        /// the main label and its stroke copy.
        /// </summary>
        public const string TitleTextKey = "roaringSeal.acquiredTitle";
        public const string SubtitleTextKey = "roaringSeal.acquiredSubtitle";
        /// <summary>
        /// Reaction names sent to responseHandler when the panel becomes visible or stops being
        /// visible.
        /// </summary>
        public const string ResponseReactionShowPanel = "reaction.showpanel";
        public const string ResponseReactionHidePanel = "reaction.hidepanel";

        public const float DefaultFadeInSeconds = 0.25f;
        public const float DefaultFadeOutSeconds = 0.4f;
        /// <summary>
        /// With these defaults a sequence that nothing supersedes waits 1 s, loads and shows, waits
        /// 2 s, awards, waits 2.5 s and then starts a 0.4 s fade-out.
        /// </summary>
        public const float HoldBeforeShow = 1f;        // delay before the panel fades in on a fresh seal
        public const float HoldBeforeAwardMoment = 2f; // beat between the fade-in finishing and the seal being awarded
        public const float HoldAfterAwardMoment = 2.5f; // beat after the slot reveal → auto-hide

        /// <summary>
        /// Set when the prefab loads or by the test sequence, and cleared in OnDestroy only if it
        /// still points at the destroyed object.
        /// </summary>
        private static RoaringSealAcquiredPopup instance;

        // Bumped by every PresentAsync / Hide call; a show sequence checks the captured
        // value after each delay so a fresh Present (or an explicit Hide) cancels the
        // running sequence.
        private static int showGeneration;

        [Header("Refs (assigned in prefab)")]
        [SerializeField] private TMP_Text titleText;
        /// <summary>
        /// Stroke labels get the same text as their main labels, and ApplyStyle pairs each stroke
        /// label with its main label.
        /// </summary>
        [SerializeField] private TMP_Text titleStrokeText;
        [SerializeField] private TMP_Text subtitleText;
        [SerializeField] private TMP_Text subtitleStrokeText;
        /// <summary>
        /// May be null, and ActivateResponse then only records the reaction name.
        /// </summary>
        [SerializeField] private ResponseEventsHandler responseHandler;
        /// <summary>
        /// If unassigned, EnsureSlotsAsync spawns nothing and every slot operation loops over an
        /// empty list.
        /// </summary>
        [SerializeField] private RectTransform slotContainer;

        [Header("Title Style")]
        [SerializeField, Range(0f, 1f)] private float titleStrokeWidth = 0.6f;
        [SerializeField, Range(0f, 1f)] private float subtitleStrokeWidth = 1f;
        [SerializeField] private Color strokeColor = CutsceneTitleMenu.DefaultStrokeColor;

        /// <summary>
        /// Holds only slots that instantiated and had the component, so one failure out of 5 leaves
        /// 4 entries and later indices shift down.
        /// </summary>
        private readonly List<RoaringSealAcquiredSlot> slots = new List<RoaringSealAcquiredSlot>();
        /// <summary>
        /// Set before the first await, so the strip is built at most once per instance and its size
        /// is fixed by the first requiredSeals, even if that attempt failed.
        /// </summary>
        private bool slotsGenerated;
        /// <summary>
        /// Keeps the forced hide during first setup from firing the hide reaction before the panel
        /// has ever been shown.
        /// </summary>
        private bool hasShownPanel;

        /// <summary>Currently-live popup instance (singleton, lazily instantiated on first Present).</summary>
        public static RoaringSealAcquiredPopup Instance => instance;

        public static bool IsShowing => instance != null && instance.showingMenu;

        internal TMP_Text TitleText => titleText;
        internal TMP_Text TitleStrokeText => titleStrokeText;
        internal TMP_Text SubtitleText => subtitleText;
        internal TMP_Text SubtitleStrokeText => subtitleStrokeText;
        internal ResponseEventsHandler ResponseHandler => responseHandler;
        internal IReadOnlyList<RoaringSealAcquiredSlot> Slots => slots;
        internal string LastActivatedResponse { get; private set; }

        /// <summary>
        /// Play the Roaring Seal acquisition animation: title fade-in, instantiate the
        /// seal slot strip, light up the just-collected slot after a beat, hold, fade out.
        /// Fire-and-forget — callers do not wait for the sequence.
        /// </summary>
        public static void Present(int sealsOwned, int requiredSeals)
        {
            // Intentional fire-and-forget; the caller does not need to await.
            _ = PresentAsync(sealsOwned, requiredSeals);
        }

        /// <summary>
        /// Awaitable variant — resolves once the full animation has played and the panel is hidden.
        /// </summary>
        public static async Task PresentAsync(int sealsOwned, int requiredSeals)
        {
            if (!Application.isPlaying) return;

            // Capturing the incremented value makes any older sequence fail its next generation
            // check.
            int generation = ++showGeneration;

            await WaitSeconds(HoldBeforeShow);
            // Example: Present(1,5) and then Present(2,5) half a second later makes the first call
            // return here, so only the second shows.
            if (generation != showGeneration) return;

            if (instance == null)
            {
                // The load is awaited, so the generation is checked again afterwards.
                GameObject existingObject = await AddressablePrefabService.Instance.GetOrInstantiateAsync(PrefabAddress);
                if (existingObject == null)
                {
                    Debug.LogWarning($"[{nameof(RoaringSealAcquiredPopup)}] Failed to load prefab.");
                    return;
                }

                RoaringSealAcquiredPopup existingInstance = existingObject.GetComponent<RoaringSealAcquiredPopup>();
                if (existingInstance == null)
                {
                    Debug.LogError($"[{nameof(RoaringSealAcquiredPopup)}] {nameof(RoaringSealAcquiredPopup)} component missing on prefab instance.");
                    return;
                }
                instance = existingInstance;
            }

            if (generation != showGeneration) return;

            // A panel that is not showing is forced to a hidden state at once, and HideMenu fires
            // no reaction because showingMenu is false.
            if (!instance.showingMenu)
            {
                instance.HideMenu(fadeOutTime: 0f, forceHidingEvenIfShowingMenuFalse: true);
            }

            // ShowProgressAsync checks the generation again once its slots are built; if they were
            // already built, it finishes at once and the panel shows straight away.
            await instance.ShowProgressAsync(sealsOwned, requiredSeals);
            // Gets the generation captured above, so if ShowProgressAsync stopped early this also
            // stops at its first check.
            await instance.RunPresentationSequence(sealsOwned, requiredSeals, generation);
        }

        /// <summary>Cancel any in-flight presentation and (if shown) fade out.</summary>
        public static void Hide()
        {
            if (!Application.isPlaying) return;
            // Any pending sequence stops at its next check, and the fade-out starts right away.
            showGeneration++;
            if (instance != null)
            {
                instance.HideMenu(fadeOutTime: DefaultFadeOutSeconds);
            }
        }

        /// <summary>
        /// The newest seal is the last owned slot, clamped to the strip: (3,5) gives 2, (7,5) gives
        /// 4, and (0,5) or an empty strip gives -1.
        /// </summary>
        internal static int ResolveJustGainedIndex(int sealsOwned, int slotCount)
        {
            if (sealsOwned <= 0 || slotCount <= 0) return -1;
            return Mathf.Min(sealsOwned, slotCount) - 1;
        }

        /// <summary>
        /// Zero or negative falls back to 5 slots, and 8 gives 8.
        /// </summary>
        internal static int ResolveSlotCount(int requiredSeals)
        {
            return requiredSeals > 0
                ? requiredSeals
                : 5;
        }

        /// <summary>
        /// The just-gained index is tested first so it can stay Empty before the award; with 3
        /// owned (index 2) slots 0 and 1 are Gained, slot 2 is Empty or JustGained, and slots 3 and
        /// 4 are Empty.
        /// </summary>
        internal static RoaringSealSlotVisual ResolveSlotVisual(int slotIndex, int sealsOwned, int justGainedIndex, bool awardJustGained = true)
        {
            if (slotIndex == justGainedIndex) return awardJustGained ? RoaringSealSlotVisual.JustGained : RoaringSealSlotVisual.Empty;
            if (slotIndex < sealsOwned) return RoaringSealSlotVisual.Gained;
            return RoaringSealSlotVisual.Empty;
        }

        public override void Awake()
        {
            // base.Awake runs only when a canvas is assigned.
            if (canvas == null) return;
            base.Awake();
        }

        public override void ShowMenu(float delayToFadeIn, float fadeInTime)
        {
            // Captured before the base call, so the show reaction fires only on a change from
            // hidden to shown and not on a repeat ShowMenu.
            bool wasShown = showingMenu
                && canvas != null
                && canvas.gameObject.activeSelf
                && canvas.enabled;

            base.ShowMenu(delayToFadeIn, fadeInTime);
            // If the base call did not set showingMenu, neither the flag nor the reaction is set.
            if (!showingMenu) return;

            hasShownPanel = true;
            if (!wasShown)
            {
                ActivateResponse(ResponseReactionShowPanel);
            }
        }

        public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0f, bool forceHidingEvenIfShowingMenuFalse = false)
        {
            // Read before the base call because the call may clear showingMenu.
            bool wasVisible = showingMenu && hasShownPanel;

            base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);

            if (wasVisible)
            {
                ActivateResponse(ResponseReactionHidePanel);
            }
        }

        /// <summary>
        /// Runs the same show and award steps on this object directly, skipping the prefab load and
        /// the initial hold.
        /// </summary>
        private async void TestPlayAcquisitionSequence(int sealsOwned = 1, int requiredSeals = 5)
        {
            if (sealsOwned < 1)
            {
                // At least one seal, so there is always a just-gained slot to light.
                sealsOwned = 1;
            }

            if (requiredSeals < 0)
            {
                // A value clamped to 0 still yields 5 slots through ResolveSlotCount.
                requiredSeals = 0;
            }

            instance = this;
            int generation = ++showGeneration;
            await ShowProgressAsync(sealsOwned, requiredSeals);
            await RunPresentationSequence(sealsOwned, requiredSeals, generation);
        }

        internal async System.Threading.Tasks.Task ShowProgressAsync(int sealsOwned, int requiredSeals)
        {
            SetTitleText(
                Localization.T(TitleTextKey),
                Localization.T(SubtitleTextKey));
            ApplyStyle();
            // Reads the current generation, so a Present or Hide during slot spawning stops the
            // panel from showing.
            int generation = showGeneration;
            await EnsureSlotsAsync(requiredSeals);
            if (generation != showGeneration) return;
            ShowMenu(0f, DefaultFadeInSeconds);
            // Earlier seals show as Gained and the newest stays Empty until the award.
            ApplySlotVisuals(sealsOwned, requiredSeals, awardJustGained: false);
        }

        internal void AwardJustGained(int sealsOwned, int requiredSeals)
        {
            AwardJustGained(slots, sealsOwned, requiredSeals);
        }

        internal void SetTitleText(string title, string subtitle)
        {
            SetLabel(titleText, title);
            SetLabel(titleStrokeText, title);
            SetLabel(subtitleText, subtitle);
            SetLabel(subtitleStrokeText, subtitle);
        }

        internal void ApplyStyle()
        {
            TmpUnderlayStroke.ApplyStrokeStyle(titleStrokeText, titleText, titleStrokeWidth, strokeColor);
            TmpUnderlayStroke.ApplyStrokeStyle(subtitleStrokeText, subtitleText, subtitleStrokeWidth, strokeColor);
        }

        private static void SetLabel(TMP_Text label, string value)
        {
            if (label == null) return;
            // Null becomes empty text, and an empty value also hides the label's GameObject.
            label.text = value ?? string.Empty;
            label.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }

        internal void ApplySlotVisuals(int sealsOwned, int requiredSeals, bool awardJustGained = true)
        {
            ApplySlotVisuals(slots, sealsOwned, requiredSeals, awardJustGained);
        }

        internal static void ApplySlotVisuals(
            IReadOnlyList<RoaringSealAcquiredSlot> slots,
            int sealsOwned,
            int requiredSeals,
            bool awardJustGained = true)
        {
            if (slots == null) return;
            int justGainedIndex = ResolveJustGainedIndex(sealsOwned, slots.Count);
            for (int i = 0; i < slots.Count; i++)
            {
                RoaringSealAcquiredSlot slot = slots[i];
                if (slot == null) continue;
                slot.Apply(ResolveSlotVisual(i, sealsOwned, justGainedIndex, awardJustGained));
            }
        }

        internal static void AwardJustGained(
            IReadOnlyList<RoaringSealAcquiredSlot> slots,
            int sealsOwned,
            int requiredSeals)
        {
            if (slots == null) return;
            int justGainedIndex = ResolveJustGainedIndex(sealsOwned, slots.Count);
            // Also returns when no seals are owned or the strip is empty.
            if (justGainedIndex < 0 || justGainedIndex >= slots.Count) return;

            RoaringSealAcquiredSlot slot = slots[justGainedIndex];
            // A null or inactive slot is not lit.
            if (slot == null || !slot.gameObject.activeSelf) return;

            slot.Apply(RoaringSealSlotVisual.JustGained);
        }

        internal async System.Threading.Tasks.Task EnsureSlotsAsync(int requiredSeals)
        {
            if (slotsGenerated) return;
            slotsGenerated = true;

            int count = ResolveSlotCount(requiredSeals);
            if (slotContainer == null)
            {
                Debug.LogWarning($"[{nameof(RoaringSealAcquiredPopup)}] slotContainer is not assigned; cannot spawn slots.");
                return;
            }

            // Outside play mode the slot prefabs must not be spawned — they'd leak into the
            // active scene.
            if (!Application.isPlaying || count <= 0) return;

            for (int i = 0; i < count; i++)
            {
                // Slots are awaited one at a time, so the list order matches their order under
                // slotContainer.
                GameObject go = await AddressablePrefabService.Instance.InstantiateAsync(SlotPrefabAddress, slotContainer);
                if (go == null)
                {
                    Debug.LogWarning($"[{nameof(RoaringSealAcquiredPopup)}] Failed to instantiate slot prefab.");
                    continue;
                }
                var slot = go.GetComponent<RoaringSealAcquiredSlot>();
                if (slot == null)
                {
                    Debug.LogError($"[{nameof(RoaringSealAcquiredPopup)}] {nameof(RoaringSealAcquiredSlot)} component missing on slot prefab instance.");
                    continue;
                }
                slots.Add(slot);
            }
        }

        private async Task RunPresentationSequence(int sealsOwned, int requiredSeals, int generation)
        {
            // Beat: panel is up, the new seal's slot still sits empty.
            await WaitSeconds(HoldBeforeAwardMoment);
            if (generation != showGeneration) return;

            // Award moment: light up the just-collected slot.
            AwardJustGained(sealsOwned, requiredSeals);

            // Hold so the player notices the new seal before fading out.
            await WaitSeconds(HoldAfterAwardMoment);
            if (generation != showGeneration) return;

            // The panel is showing at this point, so the hide reaction fires.
            HideMenu(fadeOutTime: DefaultFadeOutSeconds);
        }

        private static async System.Threading.Tasks.Task WaitSeconds(float seconds)
        {
            if (seconds <= 0f) return;
            // Task.Delay counts real time and ignores Unity's time scale; zero or negative waits
            // return without a delay.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds));
        }

        private bool ActivateResponse(string responseName)
        {
            if (string.IsNullOrEmpty(responseName)) return false;
            // Recorded before the handler check, so it reflects the last request even when the
            // result is false.
            LastActivatedResponse = responseName;
            if (responseHandler == null) return false;
            return responseHandler.ActivateResponse(responseName);
        }

        private void OnDestroy()
        {
            // A different copy being destroyed leaves the live reference intact.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
