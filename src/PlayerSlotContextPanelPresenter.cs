using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Syretec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Drives the per-slot CPU-or-kick context panels. Sits between the slots and the rest of the
/// world: PlayerGridUIManager owns the lobby grid, CpuParty owns the party, PauseMenu owns the
/// back-out, and this class is the thin policy layer wiring them together (a raw grid click may
/// only open a panel while canOpen allows it).
///
/// Panels are opened one at a time - opening one closes any other - except while peeking.
/// Cancel closing the open panel hands input back to the pause menu.
/// </summary>
public class PlayerSlotContextPanelPresenter
{
    /// <summary>Duration of one panel open/close.</summary>
    public const float ExpandDuration = 0.325f;
    /// <summary>How long the peek holds before everything snaps back closed.</summary>
    public const float PeekHoldSeconds = 1.15f;

    /// <summary>Fires true/false as a peek starts and stops, for whoever shows the hint.</summary>
    public event Action<bool> PeekChanged;

    private readonly PlayerGridUIManager playerGridUI;
    private readonly PlayerRosterManager playerRosterManager;
    private readonly Func<CpuParty> getCpus;
    private readonly Func<bool> canOpen;
    private readonly Func<GameObject> getPauseMenuBottomButton;
    private readonly List<int> peekingSlotIndices = new List<int>();
    private Tween peekHoldTween;
    private bool peekAnnounced;

    public PlayerSlotContextPanelPresenter(
        PlayerGridUIManager playerGridUI,
        PlayerRosterManager playerRosterManager,
        Func<bool> canOpen,
        Func<GameObject> getPauseMenuBottomButton,
        Func<CpuParty> getCpus)
    {
        this.playerGridUI = playerGridUI;
        this.playerRosterManager = playerRosterManager;
        this.canOpen = canOpen;
        this.getPauseMenuBottomButton = getPauseMenuBottomButton;
        this.getCpus = getCpus;

        // Subscriptions are made once, against the slot list as it stands now; a slot added to the
        // grid later gets no click or panel handlers.
        var slots = Slots;
        for (int i = 0; i < slots.Count; i++)
        {
            // Copies the loop index so each lambda captures its own slot number rather than the
            // shared loop variable.
            int slotIndex = i;
            var slot = slots[i];
            if (slot == null) continue;

            slot.OnSlotClicked += _ => OnSlotClicked(slotIndex);

            var panel = slot.ContextPanel;
            if (panel == null) continue;
            panel.KickRequested += OnKickRequested;
            panel.BanRequested += OnBanRequested;
            panel.AddCpuRequested += () => OnAddCpuRequested(slotIndex);
            // A panel's own close never moves selection back to the pause menu; only cancel and
            // navigating up do that.
            panel.CloseRequested += () => Close(slotIndex, returnSelectionToPauseMenu: false);
            panel.NavigatedOut += direction => OnNavigatedOut(slotIndex, direction);
        }
    }

    private IReadOnlyList<PlayerSlot> Slots =>
        playerGridUI != null ? playerGridUI.Slots : Array.Empty<PlayerSlot>();

    public int OpenSlotIndex
    {
        get
        {
            var slots = Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].IsContextPanelOpen) return i;
            }
            return -1;
        }
    }

    public bool IsAnyOpen => OpenSlotIndex >= 0;

    public void SetMicrophoneController(MicrophoneTalkingController micController)
    {
        foreach (var slot in Slots)
        {
            slot?.ContextPanel?.SetMicrophoneController(micController);
        }
    }

    // --- Peek ---

    /// <summary>True while a peek's panels are up.</summary>
    public bool IsPeeking => peekingSlotIndices.Count > 0;

    /// <summary>
    /// Every eligible slot opens and holds for PeekHoldSeconds, then everything snaps back closed.
    /// A click on a peeking slot opens it for real, so a peeking kick panel stays one click from a kick.
    /// </summary>
    public void PeekAllSlots()
    {
        // A peek never starts over a panel that is already open, so peeking cannot stack on a real
        // open.
        if (IsAnyOpen) return;

        var slots = Slots;
        for (int i = 0; i < slots.Count; i++)
        {
            // closeOthers is false here, otherwise each peek open would close the one opened
            // before it and only the last slot would stay up.
            if (Open(i, openHeight: 225f, playSound: false, closeOthers: false))
                peekingSlotIndices.Add(i);
        }

        if (IsPeeking)
        {
            // SetUpdate(true) runs the hold on unscaled time, so the peek still ends if the game
            // is paused with timeScale at zero.
            peekHoldTween = DOVirtual.DelayedCall(PeekHoldSeconds, FinishPeek).SetUpdate(true);
            // Marks that PeekChanged(true) went out, so StopPeekTracking sends exactly one
            // matching false.
            peekAnnounced = true;
            PeekChanged?.Invoke(true);
        }
    }

    internal void HoldPeekForTests()
    {
        peekHoldTween?.Pause();
    }

    // --- Global entry points (wired by PauseMenu) ---

    public void OnPauseMenuHidden() => CloseAll(0f);
    public void OnSettingsMenuOpened() => CloseAll(0f);

    /// <summary>Opens the first eligible panel with its top row selected.</summary>
    public void OpenFromPauseMenu()
    {
        if (!canOpen()) return;
        int slotIndex = FindEligibleSlot(-1, 1);
        // Runs before the slotIndex check so any peek is torn down even when no slot can be
        // opened; a found slot is kept and opened for real.
        EndPeek(slotIndex);
        if (slotIndex < 0) return;
        Open(slotIndex, selectRow: 0);
    }

    /// <summary>
    /// Cancel: a peek ends first and lets the press through. Then the open panel; cancel closing
    /// it returns input to the pause menu. False with nothing open, otherwise the panel eats the press.
    /// </summary>
    public bool TryHandleCancel()
    {
        if (IsPeeking)
        {
            EndPeek(keepSlotIndex: -1);
            // Returning false lets the same cancel press fall through to the pause menu instead of
            // being spent on ending the peek.
            return false;
        }
        int openIndex = OpenSlotIndex;
        if (openIndex < 0) return false;
        Close(openIndex, returnSelectionToPauseMenu: true);
        return true;
    }

    public void CloseAll(float duration)
    {
        StopPeekTracking();
        for (int i = 0; i < Slots.Count; i++)
        {
            Close(i, returnSelectionToPauseMenu: false, playSound: false, duration: duration);
        }
    }

    // --- Tap routing (three outcomes) ---

    private void OnSlotClicked(int slotIndex)
    {
        if (!canOpen()) return;
        var slot = GetSlot(slotIndex);
        if (slot == null) return;

        if (peekingSlotIndices.Contains(slotIndex))
        {
            // Keeps this slot's panel up while the other peeking panels close, then Open turns it
            // into a real open and closes any others.
            EndPeek(slotIndex);
            Open(slotIndex);                  // the peeking panel is one click from a kick
        }
        else
        {
            EndPeek();                        // a real open replaces the peek
            if (slot.IsContextPanelOpen)
                Close(slotIndex, returnSelectionToPauseMenu: false);   // re-tap retracts
            else
                Open(slotIndex);              // tap / A
        }
    }

    /// <summary>
    /// Navigating out of a slot: left/right closes this panel and hops, carrying your row, to the
    /// slot that way; up closes it and returns input to the pause menu.
    /// </summary>
    private void OnNavigatedOut(int slotIndex, MoveDirection direction)
    {
        // Any peek ends as soon as the player navigates, keeping this slot's panel since it is the
        // one being left.
        EndPeek(slotIndex);
        switch (direction)
        {
            case MoveDirection.Right:
            case MoveDirection.Left:
                int step = direction == MoveDirection.Right ? 1 : -1;
                // With no eligible slot that way, the panel stays open and the selection stays
                // where it is.
                int target = FindEligibleSlot(slotIndex, step);
                if (target < 0) return;
                // The row is read before Close, because Close clears the selection when it sits
                // inside this panel.
                int row = GetSelectedRow(slotIndex);
                Close(slotIndex, returnSelectionToPauseMenu: false);
                Open(target, selectRow: row);
                break;
            case MoveDirection.Up:
                Close(slotIndex, returnSelectionToPauseMenu: true);
                break;
        }
    }

    private void OnKickRequested(string playerId)
    {
        CloseForPlayer(playerId);
        PlayKickOrBanSounds();
        // CPUs go to the party; every other id goes to the network roster.
        if (CpuPlayers.IsCpu(playerId))
        {
            // CPUs have no network roster - kicking one removes it outright.
            getCpus()?.Remove(playerId);
        }
        else
        {
            playerRosterManager?.KickPlayer(playerId);
        }
    }

    private void OnAddCpuRequested(int slotIndex)
    {
        // With controller navigation, selection returns to the pause menu since the panel closing
        // took it; with pointer input it is cleared instead.
        Close(slotIndex, returnSelectionToPauseMenu: IsNavigatingBySelection);
        if (getCpus()?.TryAdd() == true)
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Increase_1.ToSoundEffectKey(), 1f, 1f);
    }

    /// <summary>
    /// Eligible means panel-capable, and for an empty slot a spot in the party: a full party offers
    /// nothing to add, so backing onto the empty last slot stops there rather than parking on a panel
    /// with no actions under it.
    /// </summary>
    private bool HasPanel(PlayerSlot slot)
    {
        if (slot == null || !slot.CanShowContextPanel) return false;
        // A filled slot always qualifies; a waiting (empty) slot only while the CPU party can
        // still take one. A missing party counts as full.
        return !slot.IsWaiting || (getCpus()?.CanAdd ?? false);
    }

    private void OnBanRequested(string playerId)
    {
        CloseForPlayer(playerId);
        PlayKickOrBanSounds();
        playerRosterManager?.BanPlayer(playerId);
    }

    private void PlayKickOrBanSounds()
    {
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Decrease_1.ToSoundEffectKey(), 1f, 1f);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Combat_Impacts_Punchy_1.ToSoundEffectKey(), 0.5f, 1f);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Combat_Attacks_Magic_Negative_Effect_2_2.ToSoundEffectKey(), 1f, 1f);
    }

    // --- Plumbing ---

    /// <summary>Keyed on the playerId the member dialog carries, so a kicked slot that already refilled is left alone.</summary>
    private void CloseForPlayer(string playerId)
    {
        var slots = Slots;
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] != null
                && slots[i].IsContextPanelOpen
                && slots[i].PlayerId == playerId)
            {
                // Only panels still showing this player close, so a slot that has already refilled
                // with someone else keeps its panel.
                Close(i, returnSelectionToPauseMenu: IsNavigatingBySelection);
            }
        }
    }

    private bool Open(int slotIndex, int? selectRow = null, float? openHeight = null, bool playSound = true, bool closeOthers = true)
    {
        var slot = GetSlot(slotIndex);
        if (!HasPanel(slot)) return false;

        if (closeOthers)
        {
            var slots = Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                if (i != slotIndex && slots[i] != null && slots[i].IsContextPanelOpen)
                    Close(i, returnSelectionToPauseMenu: false, playSound: false);
            }
        }

        bool wasOpen = slot.IsContextPanelOpen;
        // The panel may refuse to open; nothing else changes then, and the caller sees false.
        if (!slot.OpenContextPanel(slotIndex, ExpandDuration, openHeight)) return false;
        // No sound when the panel was already open, so re-opening a peeking panel is silent.
        if (!wasOpen && playSound)
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Slide_Ratchety_In.ToSoundEffectKey(), 0.35f, 1.5f);

        if (selectRow is int row)
        {
            var buttons = slot.ContextPanel.NavigableButtonsTopToBottom;
            if (buttons.Count > 0)
                GameUIManager.SetEventSystemSelectedGameObject(buttons[Mathf.Clamp(row, 0, buttons.Count - 1)].gameObject);
        }
        return true;
    }

    private void Close(int slotIndex, bool returnSelectionToPauseMenu, bool playSound = true, float duration = ExpandDuration)
    {
        // Dropping this slot from the peek first means closing the last peeking panel also stops
        // the hold timer and sends PeekChanged(false).
        peekingSlotIndices.Remove(slotIndex);
        if (!IsPeeking) StopPeekTracking();
        var slot = GetSlot(slotIndex);
        if (slot == null) return;

        bool wasOpen = slot.IsContextPanelOpen;
        // Read before closing, since the panel's children may give up selection once it collapses.
        bool holdsSelection = PanelHoldsSelection(slot);

        slot.CloseContextPanel(duration);
        if (wasOpen && playSound)
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Slide_Ratchety_Out.ToSoundEffectKey(), 0.5f, 1.3f);

        if (returnSelectionToPauseMenu)
        {
            GameUIManager.SetEventSystemSelectedGameObject(getPauseMenuBottomButton?.Invoke());
        }
        else if (holdsSelection)
        {
            // Selection is cleared only when it sat inside this panel, so a focus elsewhere is
            // left alone.
            GameUIManager.SetEventSystemSelectedGameObject(null);
        }
    }

    // --- Peek internals ---

    private void FinishPeek()
    {
        peekHoldTween = null;
        EndPeek(keepSlotIndex: -1);
    }

    /// <summary>Closes every peeking panel except the kept one (its slot just opened for real).</summary>
    private void EndPeek(int keepSlotIndex = -1)
    {
        // Takes a copy first, because StopPeekTracking clears the list and each Close also removes
        // from it.
        var toEnd = new List<int>(peekingSlotIndices);
        StopPeekTracking();
        foreach (var slotIndex in toEnd)
        {
            if (slotIndex != keepSlotIndex)
                Close(slotIndex, returnSelectionToPauseMenu: false, playSound: false);
        }
    }

    private void StopPeekTracking()
    {
        peekHoldTween?.Kill();
        peekHoldTween = null;
        peekingSlotIndices.Clear();
        if (!peekAnnounced) return;
        peekAnnounced = false;
        PeekChanged?.Invoke(false);
    }

    // --- Navigation helpers ---

    /// <summary>Nearest panel-bearing slot by lobby card x, left or right; -1 when there is none that way.</summary>
    private int FindEligibleSlot(int fromIndex, int step)
    {
        var candidates = Slots
            .Select((slot, index) => (slot, index))
            .Where(entry => HasPanel(entry.slot))
            .OrderBy(entry => entry.slot.transform.position.x)
            .ThenBy(entry => entry.slot.transform.GetSiblingIndex())
            .ToList();

        // A start index of -1 makes a step of +1 land on the leftmost candidate. A slot that is no
        // longer eligible also gives -1 from FindIndex.
        int fromPosition = fromIndex < 0 ? -1 : candidates.FindIndex(entry => entry.index == fromIndex);
        int toPosition = fromPosition + step;
        if (toPosition < 0 || toPosition >= candidates.Count) return -1;
        return candidates[toPosition].index;
    }

    private int GetSelectedRow(int slotIndex)
    {
        var panel = GetSlot(slotIndex)?.ContextPanel;
        var selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // With no panel or nothing selected, row 0 is returned, so the next panel opens on its top
        // row.
        if (panel == null || selection == null) return 0;

        var buttons = panel.NavigableButtonsTopToBottom;
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i] != null && buttons[i].gameObject == selection) return i;
        }
        return 0;
    }

    private bool PanelHoldsSelection(PlayerSlot slot)
    {
        var selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return selection != null
            && slot.ContextPanel != null
            && selection.transform.IsChildOf(slot.ContextPanel.transform);
    }

    private bool IsNavigatingBySelection =>
        RewiredInputHandler.Instance != null && RewiredInputHandler.Instance.IsUINavigationActive;

    private PlayerSlot GetSlot(int slotIndex)
    {
        var slots = Slots;
        return slotIndex < 0 || slotIndex >= slots.Count ? null : slots[slotIndex];
    }
}
