/*
 * Shows one shared error panel that carries a localized retry message. ShowInstance re-shows the
 * cached panel if one exists; otherwise it loads the prefab through AddressablePrefabService,
 * stores it, initializes it and shows it. Pressing retry hides the panel and forwards to the
 * interactor passed by the most recent show. Text is applied in Awake and again on every locale
 * change until OnDestroy unsubscribes.
 */
using System.Threading.Tasks;
using Syretec;
using UnityEngine;
using UnityEngine.UI;

public class ErrorMenu : MenuPanelController
{
    private const string ErrorMenuPrefabPath = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/ErrorMenu.prefab";

    /// <summary>
    /// Set only after a successful prefab load. It stays null until then and again after
    /// ReleaseInstance.
    /// </summary>
    private static ErrorMenu instance;

    [SerializeField] private TMPro.TMP_Text messageText;
    [SerializeField] private Button retryButton;
    private IAIInteractor aiInteractor;

    public override void Awake()
    {
        base.Awake();
        retryButton.onClick.AddListener(OnRetryButtonPressed);

        Localization.OnLocaleChanged += ApplyLocalizedText;
        ApplyLocalizedText();
    }

    private void Initialize(IAIInteractor interactor)
    {
        aiInteractor = interactor;
    }

    private void OnDestroy()
    {
        Localization.OnLocaleChanged -= ApplyLocalizedText;
    }

    private void ApplyLocalizedText() 
    {
        if (messageText != null)
        {
            messageText.text = Localization.T("error.aiRetryMessage");
        }

        var retryText = retryButton.GetComponent<PauseMenuButton>();

        if (retryText != null)
        {
            retryText.Initialize("error.retry");
        }
    }

    private void OnRetryButtonPressed()
    {
        HideMenu(0.15f, 0f, false);
        // Null-conditional because the interactor passed to ShowInstance may be null.
        aiInteractor?.OnRetryPressed();
    }

    public static void ShowInstance(IAIInteractor interactor)
    {
        if (instance != null)
        {
            // An existing instance is re-shown with the interactor passed here.
            instance.Initialize(interactor);
            instance.ShowMenu(0f, 0.2f);
        }
        else
        {
            LoadAndShowAsync(interactor);
        }
    }

    /// <summary>
    /// False while the prefab is still loading, because instance is not assigned until the load
    /// returns.
    /// </summary>
    public static bool IsShowing => instance != null && instance.showingMenu;

    private static async Task LoadAndShowAsync(IAIInteractor interactor)
    {
        GameObject instanceObj = await AddressablePrefabService.Instance.GetOrInstantiateAsync(ErrorMenuPrefabPath);

        if (instanceObj == null)
        {
            // The static is left unset, so the next ShowInstance attempts the load again.
            Debug.LogWarning("[ErrorMenu] Failed to load prefab.");
            return;
        }

        instance = instanceObj.GetComponent<ErrorMenu>();

        instance.Initialize(interactor);
        instance.ShowMenu(0f, 0.2f);
    }

    public static void ReleaseInstance()
    {
        // Cleared before the service destroys the object, so IsShowing turns false and the next
        // ShowInstance loads a fresh copy.
        instance = null;

        AddressablePrefabService.Instance.DestroySingleton(ErrorMenuPrefabPath);
    }
}
