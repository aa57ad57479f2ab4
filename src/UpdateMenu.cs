/*
 * Shows an update prompt. Initialize fills in the message and buttons for a required or an
 * optional update, then activates the menu. Declining finds the scene's GameStart, reports the
 * decline to it and destroys the menu. A required update offers no decline button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UpdateMenu : MonoBehaviour
{
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private Button updateButton;
    [SerializeField] private Button noThanksButton;
    [SerializeField] private TMP_Text updateButtonText;
        
    public void Initialize(bool isRequired, string storeLink)
    {
        if (isRequired)
        {
            messageText.text = Syretec.Localization.T("update.requiredMessage");
            updateButtonText.text = Syretec.Localization.T("update.updateNow");
            noThanksButton.gameObject.SetActive(false);
        }
        else
        {
            messageText.text = Syretec.Localization.T("update.optionalMessage");
            updateButtonText.text = Syretec.Localization.T("update.updateNow");
            noThanksButton.gameObject.SetActive(true);
        }

        // Only offer the link when there is one and the platform will open it.
        bool showUpdateButton = !string.IsNullOrEmpty(storeLink)
            && Syretec.PlatformCapabilities.Current.SupportsExternalBrowser;
        updateButton.gameObject.SetActive(showUpdateButton);
        if (showUpdateButton)
        {
            // The lambda captures storeLink, so the button opens the link given to this call.
            updateButton.onClick.AddListener(() => Application.OpenURL(storeLink));
        }

        noThanksButton.gameObject.SetActive(!isRequired);
        if (!isRequired)
        {
            noThanksButton.onClick.AddListener(CloseMenu);
        }
        
        // The menu is activated last, after both buttons' visibility is settled.
        gameObject.SetActive(true);
    }
    
    private void CloseMenu()
    {
        GameStart gameStart = FindAnyObjectByType<GameStart>();

        // The decline is reported before this menu's object is destroyed.
        gameStart.GetComponent<GameStart>().DeclineUpdate();

        Destroy(gameObject);
    }
}
