using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using Syretec;
using Syretec.ReadingPrompt;
using UnityEngine;

public class SkillCheckPhaseUIManager
{
    private readonly GameUIManager gameUIManager;
    private SkillCheckPhaseView view;

    /// <summary>
    /// Number of roller slots currently being used. Changes when late joiners join
    /// or players disconnect.
    /// </summary>
    private int activeSlotCount;

    // State
    private SkillCheck currentSkillCheck;
    /// <summary>
    /// totalRollers counts players for the pass requirement; activeSlotCount counts seats shown,
    /// and can be smaller.
    /// </summary>
    private int totalRollers;
    private int requiredPasses;
    private int currentPassCount;

    // player id -> slot index.
    private readonly Dictionary<string, int> playerIdToSlotIndex = new Dictionary<string, int>();

    /// <summary>
    /// Tracks each slot's contribution to currentPassCount. Used to correctly update
    /// the count when changing states.
    /// </summary>
    private readonly Dictionary<int, int> slotContributions = new Dictionary<int, int>();

    public SkillCheckPhaseUIManager(GameUIManager gameUIManager)
    {
        this.gameUIManager = gameUIManager;
    }

    public void SetView(SkillCheckPhaseView view)
    {
        this.view = view;
    }

    public void SetSkillCheckPanelScreenPosition(SkillCheckPhaseView.SkillCheckPanelScreenPosition screenPosition, float duration, Ease ease = Ease.OutSine)
    {
        if (view == null) return;
        view.SetSkillCheckPanelScreenPosition(screenPosition, duration, ease);
    }

    public async Task EnsureViewAsync()
    {
        if (view != null)
        {
            return;
        }

        var parent = gameUIManager != null ? gameUIManager.canvas.transform : null;
        AddressablePrefabService addressable = AddressablePrefabService.Instance;
        const string prefabUri = "Assets/MelsaVik/Addressable Groups/UIPrefabs/SkillCheckPhaseView.prefab";

        GameObject instance = await addressable.GetOrInstantiateAsync(prefabUri, parent);
        if (instance == null)
        {
            Debug.LogError("[SkillCheckPhaseUIManager] Failed to instantiate SkillCheckPhaseView.");
            return;
        }
        view = instance.GetComponent<SkillCheckPhaseView>();
        if (view == null)
        {
            Debug.LogError(
                "[SkillCheckPhaseUIManager] SkillCheckPhaseView component not found on instantiated prefab.");
            return;
        }
        view.SetPanelActive(false);
    }


    public void Initialize(SkillCheck skillCheck, int rollerCount, SkillGameType skillGameType)
    {
        Initialize(skillCheck, rollerCount, null, null, skillGameType, false, null);
    }

    public void Initialize(SkillCheck skillCheck, int rollerCount, List<string> rollerPlayerIds, SkillGameType skillGameType)
    {
        Initialize(skillCheck, rollerCount, rollerPlayerIds, null, skillGameType, false, null);
    }

    /// <summary>
    /// Initialize the skill check UI one seat per player, including portraits.
    /// </summary>
    public void Initialize(SkillCheck skillCheck, int rollerCount,
        List<string> rollerPlayerIds, List<Player> rollerPlayers, SkillGameType skillGameType,
        bool skipPromptLayoutChoreography = false,
        SkillCheckPhaseView.SkillCheckPanelScreenPosition? overridePanelPosition = null)
    {
        // Clears without restoring the Story layout, since the prompt layout is set again further
        // down.
        Clear(restorePromptLayout: false);

        currentSkillCheck = skillCheck;
        totalRollers = rollerCount;
        currentPassCount = 0;
        playerIdToSlotIndex.Clear();
        slotContributions.Clear();

        // State is reset even with no view, so counts start clean when the view arrives later.
        if (view == null) return;

        if (skillGameType == SkillGameType.Dart)
        {
            if (!skipPromptLayoutChoreography)
            {
                gameUIManager?.HidePrompt();
            }

            // Snapping off-screen above first makes the Dart panel slide in from the top.
            SetSkillCheckPanelScreenPosition(SkillCheckPhaseView.SkillCheckPanelScreenPosition.OffScreenAbove, 0f);
            SetSkillCheckPanelScreenPosition(overridePanelPosition ?? SkillCheckPhaseView.SkillCheckPanelScreenPosition.MiddleScreen, 0.55f);
        }
        else
        {
            if (!skipPromptLayoutChoreography)
            {
                // Tucked beside the prompt rather than replacing it.
                gameUIManager?.ShowPrompt();
                gameUIManager?.SetPromptLayout(PromptHeightPolicy.Compact);
            }

            // Placed at once, with no slide, for every game type but Dart.
            SetSkillCheckPanelScreenPosition(overridePanelPosition ?? SkillCheckPhaseView.SkillCheckPanelScreenPosition.TopScreen, 0f);
        }
        RecalculateRequiredPassesAndRefreshUI();

        // Set skill name, falling back to a generic label.
        view.SetSkillName(SkillCheckUtils.DisplayName(skillCheck?.skill)
                          ?? Localization.T("skillCheck.skillCheck"));

        // Show the skill's icon beside the name, or hide it when there's no skill.
        if (skillCheck?.GetSkillEnum() is Skill skill)
        {
            Sprite icon = SkillIconAddressableService.Instance.GetIcon(skill);
            view.SetSkillIcon(icon);
        }
        else
        {
            view.HideSkillIcon();
        }

        // With no skill check the shown difficulty falls back to 10.
        view.SetDifficultyClassText(Localization.T("skillCheck.difficultyClass",
            ("dc", (skillCheck?.difficultyClass ?? 10).ToString())));

        // Spawn exactly one seat per player.
        activeSlotCount = Mathf.Min(totalRollers, view.TotalSlotCount);
        view.ActivateSlots(activeSlotCount);
        for (int i = 0; i < activeSlotCount; i++)
        {
            // Missing or short id and player lists leave those seats without an id or a portrait.
            string playerId = rollerPlayerIds != null && i < rollerPlayerIds.Count
                ? rollerPlayerIds[i]
                : null;
            Player player = rollerPlayers != null && i < rollerPlayers.Count
                ? rollerPlayers[i]
                : null;
            ConfigureSlot(i, playerId, player);
        }

        view.SetPanelActive(true);

        if (SoundEffectManager.Instance != null)
        {
            SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Slide_Grindy_Hum.ToSoundEffectKey());
        }
    }

    /// <summary>
    /// Late joiner: activate the next unused seat for the player and recalc required passes.
    /// Returns false if no seat is available or the view isn't yet initialized.
    /// </summary>
    public bool AddPlayer(string playerId, Player player)
    {
        if (view == null) return false;
        // A player who already has a seat counts as added, so a repeat call changes nothing.
        if (playerIdToSlotIndex.ContainsKey(playerId)) return true;

        // New seats always go after the last one used; seats freed by RemovePlayer aren't reused.
        int slotIndex = activeSlotCount;
        if (slotIndex >= view.TotalSlotCount)
        {
            Debug.LogWarning($"[SkillCheckPhaseUIManager] No available slots for late joiner {playerId}");
            return false;
        }

        ConfigureSlot(slotIndex, playerId, player);
        activeSlotCount += 1;
        totalRollers += 1;
        RecalculateRequiredPassesAndRefreshUI();
        return true;
    }

    /// <summary>
    /// Disconnected roller: deactivate that player's seat and recalc required passes.
    /// </summary>
    public void RemovePlayer(string playerId)
    {
        // The slot's contribution stays in slotContributions, so passes already counted from it
        // remain in the total.
        if (!playerIdToSlotIndex.TryGetValue(playerId, out int slotIndex)) return;

        var slot = view?.GetResultSlot(slotIndex);
        if (slot != null) slot.gameObject.SetActive(false);

        playerIdToSlotIndex.Remove(playerId);
        // Never below zero, even if removals outnumber rollers.
        totalRollers = Mathf.Max(0, totalRollers - 1);
        RecalculateRequiredPassesAndRefreshUI();
    }

    /// <summary>
    /// Files a player's roller slot under a new player id as well.
    /// </summary>
    public void RekeyPlayer(string oldPlayerId, string newPlayerId)
    {
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId)) return;
        if (!playerIdToSlotIndex.TryGetValue(oldPlayerId, out int slotIndex)) return;

        // The old id keeps pointing at the slot as well; both ids now reach the same seat.
        playerIdToSlotIndex[newPlayerId] = slotIndex;
    }

    private void ConfigureSlot(int slotIndex, string playerId, Player player)
    {
        var resultSlot = view.GetResultSlot(slotIndex);
        if (resultSlot == null) return;

        resultSlot.gameObject.SetActive(true);
        // Cleared on each configure, so a reused seat shows nothing from an earlier check.
        resultSlot.Clear();

        if (!string.IsNullOrEmpty(playerId))
        {
            playerIdToSlotIndex[playerId] = slotIndex;
        }

        if (player != null)
        {
            var portrait = PortraitSpriteLibrary.Get(player.Character);
            resultSlot.SetPortrait(portrait);
        }
    }

    /// <summary>
    /// Recalculate how many passes are needed to call the check a success, based on
    /// current roller count.
    /// </summary>
    private void RecalculateRequiredPassesAndRefreshUI()
    {
        requiredPasses = SkillCheckOutcomePipeline.GetRequiredPassesForSuccess(totalRollers);

        string passText = Localization.TPlural("skillCheck.passes", requiredPasses);
        view?.SetRequiredPassesText(Localization.T("skillCheck.needPasses",
            ("passText", passText),
            ("rollerCount", totalRollers.ToString())));
    }

    /// <summary>
    /// Set a player's result by player ID. Used by the skill check engine.
    /// </summary>
    public void SetPlayerResult(string playerId, SkillCheckResultSlot.SlotState slotState, int successContribution = 0,
        string bonusLabel = null, string bonusPassText = null,
        bool animate = true)
    {
        if (playerIdToSlotIndex.TryGetValue(playerId, out int slotIndex))
        {
            SetSlotResult(slotIndex, slotState, successContribution, bonusLabel, bonusPassText, animate);
        }
        else
        {
            Debug.LogWarning($"[SkillCheckPhaseUIManager] No slot found for player ID: {playerId}");
        }
    }

    /// <summary>
    /// Called by the skill check engine when a player submits an answer or result.
    /// </summary>
    /// <param name="slotIndex">Slot index (0-indexed).</param>
    /// <param name="slotState">The state to set for the slot.</param>
    /// <param name="successContribution">
    /// How many success passes this player counts toward.
    /// </param>
    public void SetSlotResult(int slotIndex, SkillCheckResultSlot.SlotState slotState, int successContribution = 0,
        string bonusLabel = null, string bonusPassText = null,
        bool animate = true)
    {
        // Only seats in use can take a result; a stale or late index is logged and dropped.
        if (slotIndex < 0 || slotIndex >= activeSlotCount)
        {
            Debug.LogWarning($"[SkillCheckPhaseUIManager] Invalid slot index: {slotIndex}");
            return;
        }

        // Kept to tell whether this result is the one that crosses the requirement.
        int passCountBefore = currentPassCount;

        var resultSlot = view?.GetResultSlot(slotIndex);
        if (resultSlot == null) return;

        // Get the old contribution for this slot (default 0)
        slotContributions.TryGetValue(slotIndex, out int oldContribution);

        resultSlot.SetState(slotState, animate, bonusLabel, bonusPassText);

        // Update the slot contribution
        slotContributions[slotIndex] = successContribution;

        // Calculate the delta and update pass count
        int delta = successContribution - oldContribution;
        // Only the change from this slot's last contribution is added, so setting a slot twice
        // doesn't count it twice; e.g. 1 then 0 takes 1 off.
        currentPassCount += delta;
        currentPassCount = Mathf.Max(0, currentPassCount);

        bool passedRequirement = currentPassCount >= requiredPasses;
        // Flashes only on the crossing, not on later results while it's already met.
        if (passCountBefore < requiredPasses && passedRequirement && view != null)
        {
            view.FlashPanelColor(true);
        }
    }

    public int PassCount => currentPassCount;
    public int RequiredPasses => requiredPasses;
    public bool IsPassed => currentPassCount >= requiredPasses;

    public IEnumerator PlayResultCelebration(bool success)
    {
        // Play the result sound
        if (SoundEffectManager.Instance != null)
        {
            SoundEffectManager.Instance.PlaySound(
                success ? SoundEffectCommon.Object_Launcher_Dice_Team_Skill_Check_Succeeded.ToSoundEffectKey() :
                SoundEffectCommon.Object_Launcher_Dice_Team_Skill_Check_Failed.ToSoundEffectKey());
        }

        float delayBetweenBumps = 0.1f;
        float bumpDuration = 0.25f;

        // Quick bump on each slot
        for (int i = 0; i < activeSlotCount; i++)
        {
            var slot = view?.GetResultSlot(i);
            if (slot != null)
            {
                slot.PlayBumpAnimation(bumpHeight: 15f, duration: bumpDuration);
            }

            // Bumps are staggered 0.1s apart; the extra wait after lets the last 0.25s bump finish
            // before the final result.
            yield return new WaitForSeconds(delayBetweenBumps);
        }

        yield return new WaitForSeconds(bumpDuration);

        // Show final result panel overlay (panel stays visible)
        view?.ShowFinalResult(success);

        yield return new WaitForSeconds(0.5f);


    }

    /// <summary>
    /// Clears the skill check UI and resets outcome state. When
    /// <paramref name="restorePromptLayout"/> is false (handoff path), the caller is responsible
    /// for putting the prompt back into a fresh layout state.
    /// </summary>
    public void Clear(bool restorePromptLayout = true)
    {
        activeSlotCount = 0;
        // The seat map isn't cleared here; Initialize clears it after its own call to this.
        view?.DeactivateAllSlots();

        currentSkillCheck = null;
        currentPassCount = 0;
        requiredPasses = 0;
        totalRollers = 0;
        slotContributions.Clear();

        view?.SetPanelActive(false);

        if (restorePromptLayout)
        {
            // The handoff path skips this and leaves the layout to the caller.
            gameUIManager?.SetPromptLayout(PromptHeightPolicy.Story);
        }
    }

    /// <summary>
    /// Hide the skill check UI with a fade out animation. The caller decides whether the
    /// prompt layout gets restored to Story here (default) or stays untouched.
    /// </summary>
    public void Hide(float fadeOutDuration = 0.3f, bool restorePromptLayout = true)
    {
        if (restorePromptLayout)
        {
            gameUIManager?.SetPromptLayout(PromptHeightPolicy.Story);
        }

        if (view == null) return;
        view.FadeOutPanel(fadeOutDuration);
    }

    public void Destroy()
    {
        activeSlotCount = 0;
        // The view is released through the addressable service and dropped, so EnsureViewAsync
        // builds a new one next time.
        playerIdToSlotIndex.Clear();

        AddressablePrefabService addressable = AddressablePrefabService.Instance;
        const string prefabUri = "Assets/MelsaVik/Addressable Groups/UIPrefabs/SkillCheckPhaseView.prefab";
        addressable.DestroySingleton(prefabUri);
        view = null;
    }
}
