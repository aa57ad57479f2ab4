using System;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon.Save;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists this pack's save slots (via the shared DlcSaveSystem) as clickable rows; picking
/// one hands the slot id back through Configure's callback. Rows are instantiated from
/// a prefab into a container (the "table+row" pattern), cleared/rebuilt every time the
/// panel opens, since the slot list can change between opens (slots get created/deleted).
/// </summary>
public class LoadGameMenu : MenuPanelController
{
    [Header("Layout")]
    [SerializeField] private Transform rowContainer;
    [SerializeField] private LoadGameSaveRow rowPrefab;

    [Header("Empty / Header")]
    [SerializeField, Tooltip("Optional. Shown when no saves exist for the current pack.")]
    private GameObject emptyStateRoot;
    [SerializeField, Tooltip("Optional. Header text — defaults to the localized 'loadGame.title' string.")]
    private TMP_Text titleText;

    [Header("Close")]
    [SerializeField] private Button closeButton;

    // Rows spawned for the current open; cleared on every rebuild.
    private readonly List<LoadGameSaveRow> spawnedRows = new List<LoadGameSaveRow>();

    private string activeGamePackId;
    private Action<string> onSlotPickedCallback;

    public override void Awake()
    {
        base.Awake();
        if (closeButton != null)
            closeButton.onClick.AddListener(() => HideMenu(0.15f));
    }

    /// <summary>
    /// Sets the pack whose slots are listed and the callback for a picked slot; call before ShowMenu().
    /// </summary>
    public void Configure(string gamePackId, Action<string> onSlotPicked)
    {
        activeGamePackId = gamePackId;
        onSlotPickedCallback = onSlotPicked;
    }

    public override void ShowMenu(float delayToFadeIn, float fadeInTime)
    {
        base.ShowMenu(delayToFadeIn, fadeInTime);

        if (titleText != null)
            titleText.text = Localization.T("loadGame.title");

        // The rows are rebuilt on every open because slots may have been created or deleted since
        // the last one.
        PopulateRows();
    }

    public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0f, bool forceHidingEvenIfShowingMenuFalse = false)
    {
        base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);
        // The rows are cleared when the panel hides, so a closed panel keeps no rows around.
        ClearRows();
    }

    private void PopulateRows()
    {
        // Old rows are cleared first so that showing the panel twice doesn't list any slot twice.
        ClearRows();

        if (string.IsNullOrEmpty(activeGamePackId))
        {
            Debug.LogWarning("[LoadGameMenu] Configure(...) wasn't called before ShowMenu");
            return;
        }

        if (rowPrefab == null || rowContainer == null)
        {
            Debug.LogError("[LoadGameMenu] rowPrefab or rowContainer is not assigned");
            return;
        }

        IReadOnlyList<DlcSaveMetadata> slots;
        try
        {
            slots = DlcSaveSystem.Service.ListSlots(activeGamePackId);
        }
        catch (Exception e)
        {
            Debug.LogError($"[LoadGameMenu] Failed to list save slots: {e.Message}");
            // If listing fails, the panel shows the empty state instead of leaving it half built.
            slots = Array.Empty<DlcSaveMetadata>();
        }

        if (emptyStateRoot != null)
            emptyStateRoot.SetActive(slots.Count == 0);

        for (int i = 0; i < slots.Count; i++)
        {
            var metadata = slots[i];
            if (metadata == null) continue;

            var row = Instantiate(rowPrefab, rowContainer);
            // The row is activated in case the prefab is stored inactive.
            row.gameObject.SetActive(true);
            row.Bind(metadata, HandleRowClicked);
            spawnedRows.Add(row);
        }
    }

    private void HandleRowClicked(string slotId)
    {
        // Rows with an empty slot id do nothing when clicked.
        if (string.IsNullOrEmpty(slotId)) return;
        onSlotPickedCallback?.Invoke(slotId);
    }

    private void ClearRows()
    {
        for (int i = spawnedRows.Count - 1; i >= 0; i--)
        {
            var row = spawnedRows[i];
            if (row != null)
                UnityEngine.Object.Destroy(row.gameObject);
        }
        spawnedRows.Clear();
    }
}
