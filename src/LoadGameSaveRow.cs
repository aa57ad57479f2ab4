using System;
using Syretec;
using Syretec.Dungeon.Save;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row in LoadGameMenu's save table: the slot's save date and player names, plus a
/// load button. Instantiated once per save slot on every Load Game open — see
/// LoadGameMenu.PopulateRows for the clear/rebuild lifecycle.
/// </summary>
public class LoadGameSaveRow : MonoBehaviour
{
    [SerializeField] private TMP_Text dateText;
    [SerializeField] private TMP_Text playersText;
    [SerializeField] private Button button;

    private Action<string> onClickedCallback;
    private string slotId;

    public void Bind(DlcSaveMetadata metadata, Action<string> onClicked)
    {
        // If the metadata is null the row stays unbound, and a click then passes a null slot id,
        // which the menu ignores.
        if (metadata == null) return;

        slotId = metadata.slotId;
        onClickedCallback = onClicked;

        if (dateText != null)
            dateText.text = FormatDate(metadata.savedAtUtc);

        if (playersText != null)
            playersText.text = FormatPlayerNames(metadata);

        if (button != null)
        {
            // Old listeners are removed so that rebinding a row doesn't fire more than one
            // callback.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(HandleClick);

            // The button's label is the generic localized "Load" string.
            var label = button.GetComponentInChildren<TMP_Text>(includeInactive: true);
            if (label != null)
                label.text = Localization.T("common.load");
        }
    }

    private void HandleClick()
    {
        onClickedCallback?.Invoke(slotId);
    }

    private static string FormatDate(DateTime savedAtUtc)
    {
        // Unspecified and Local times are shown as they are; only UTC values get converted to
        // local time.
        var local = savedAtUtc.Kind == DateTimeKind.Utc ? savedAtUtc.ToLocalTime() : savedAtUtc;
        return local.ToString("g", Localization.CurrentCulture);
    }

    private static string FormatPlayerNames(DlcSaveMetadata metadata)
    {
        if (metadata.characterNames == null || metadata.characterNames.Count == 0)
            return Localization.T("loadGame.noPlayers");

        return Localization.JoinList(metadata.characterNames);
    }
}
