/*
 * Drives the account tab of the settings panel, switching between a signed-in and a signed-out
 * panel according to the session state reported by FirebaseRestAuth. OnEnable subscribes to locale
 * changes, localizes every label, adds button listeners and refreshes the panels; OnDisable
 * removes the subscription and the listeners again so repeated enables don't stack handlers. The
 * email, sign-up and reset buttons only post an explanatory error into the shared info label,
 * while sign-out ends the session and clears pack entitlements. The card note properties turn the
 * session's uid into a network name and persona through NoteFor.
 */
using System;
using MelsaVik.FirebaseRest;
using MelsaVik.Identity;
using Syretec;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// The account tab of the settings panel (account + Discord help).
///
/// Sign-in comes from the platform. The logged-out panel (email / password / Login /
/// SignUp / Reset Password) is kept but its buttons only explain that email sign-in
/// is unavailable.
/// </summary>
public class AccountSettingsMenuTab : SettingsMenuTab
{
    [SerializeField]
    HostUiKit kit;

    [Header("Auth Inputs")]
    [SerializeField] private TMP_InputField emailInput;
    [SerializeField] private TMP_InputField passwordInput;

    [Header("Auth Buttons")]
    [SerializeField] private Button loginButton;
    [SerializeField] private Button signupButton;
    [SerializeField] private Button resetPasswordButton;
    [SerializeField] private Button signOutButton;

    [Header("Info / Labels")]
    [SerializeField] private TMP_Text infoLabel;
    [Tooltip("Signed in: the session's status (a Steam / App Store session carries no email to show).")]
    [SerializeField] private TMP_Text statusLabel;

    [Header("Panels")]
    [SerializeField] private GameObject loggedOutPanel;
    [SerializeField] private GameObject loggedInPanel;

    [Header("Discord Help")]
    [SerializeField] private string discordUrl = "https://discord.gg/example-invite";
    [SerializeField] private Button discordButton;
    [SerializeField] private TMP_Text discordLabel;

    public Button DiscordButton => discordButton;
    /// <summary>
    /// True while the info label holds a non-empty message; ShowInfo uses it to keep the label
    /// visible even when signed in.
    /// </summary>
    private bool _hasMessage;

    protected override void Awake()
    {
        base.Awake();
        // Navigation follows this array's order: email, password, login, sign-up, reset, Discord,
        // then sign-out.
        foreach (Selectable selectable in new Selectable[]
                 {
                     emailInput,
                     passwordInput,
                     loginButton,
                     signupButton,
                     resetPasswordButton,
                     discordButton,
                     signOutButton
                 })
            AddToNavigationOrder(selectable);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Localization.OnLocaleChanged += RefreshLocalizedText;
        // RefreshLocalizedText already ends in RefreshUIFromAuthState, so the panels are refreshed
        // once here and again after the Discord button's visibility is set.
        RefreshLocalizedText();
        WireEvents();
        if (discordButton != null)
            discordButton.gameObject.SetActive(PlatformCapabilities.Current.SupportsExternalBrowser);
        RefreshUIFromAuthState();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Must mirror the subscription in OnEnable, or a disabled tab would keep receiving locale
        // changes.
        Localization.OnLocaleChanged -= RefreshLocalizedText;
        UnwireEvents();
    }

    private void WireEvents()
    {
        Debug.Log("Wire events");
        // Listeners are added on every enable and removed in UnwireEvents on disable; without that
        // pairing a second enable would make each click fire twice.
        if (loginButton != null) loginButton.onClick.AddListener(OnLoginClicked);
        if (signupButton != null) signupButton.onClick.AddListener(OnSignupClicked);
        if (resetPasswordButton != null) resetPasswordButton.onClick.AddListener(OnResetPasswordClicked);
        if (signOutButton != null) signOutButton.onClick.AddListener(OnSignOutClicked);
        if (discordButton != null) discordButton.onClick.AddListener(OpenDiscordLink);
    }

    private void UnwireEvents()
    {
        Debug.Log("Unwire events");
        if (loginButton != null) loginButton.onClick.RemoveListener(OnLoginClicked);
        if (signupButton != null) signupButton.onClick.RemoveListener(OnSignupClicked);
        if (resetPasswordButton != null) resetPasswordButton.onClick.RemoveListener(OnResetPasswordClicked);
        if (signOutButton != null) signOutButton.onClick.RemoveListener(OnSignOutClicked);
        if (discordButton != null) discordButton.onClick.RemoveListener(OpenDiscordLink);
    }

    /// <summary>
    /// Shows the logged-in or logged-out panel for the current session.
    /// </summary>
    private void RefreshUIFromAuthState()
    {
        try
        {
            // Reading the session can throw; the catch below reports it in the info label as an
            // error instead of leaving the panels half-updated.
            bool signedIn = FirebaseRestAuth.Default.IsSignedIn;

            if (loggedOutPanel != null) loggedOutPanel.SetActive(!signedIn);
            if (loggedInPanel  != null) loggedInPanel.SetActive(signedIn);
            // A signed-in row centres its content vertically (MiddleLeft), while the signed-out
            // form stacks from the top (UpperLeft).
            if (rowContainer != null && rowContainer.TryGetComponent(out VerticalLayoutGroup row))
                row.childAlignment = signedIn ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
            RewireAfterPanelSwap();

            if (statusLabel != null)
                statusLabel.text = signedIn
                    ? Localization.T("settings.loggedInMessage")
                    : string.Empty;

            // Called after the panel swap because the info line's visibility depends on the
            // signed-in state just read.
            ShowInfo();
        }
        catch (Exception e)
        {
            SetInfoMessage(Localization.T("settings.authStateError", ("error", e.Message)), isError: true);
        }
    }

    /// <summary>
    /// After a panel swap the column is re-linked, and a selection left on a control
    /// the swap just hid moves back to the default.
    /// </summary>
    private void RewireAfterPanelSwap()
    {
        WireVerticalNavigation();
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Only a selection inside this tab that the swap made inactive is moved; a selection
        // elsewhere, or one still visible, is left alone.
        if (selected != null && selected.transform.IsChildOf(transform) && !selected.activeInHierarchy)
            GameUIManager.SetEventSystemSelectedGameObject(GetDefaultEventSystemSelectedGameObject());
    }

    private void RefreshLocalizedText()
    {
        // A null message clears _hasMessage and restores the default sign-up info text, so a
        // locale change drops any earlier message.
        SetInfoMessage(null, false);
        if (discordLabel != null) discordLabel.text = Localization.T("settings.discordHelp");
        SetButtonLabel(loginButton, "settings.login");
        SetButtonLabel(signupButton, "settings.signUp");
        SetButtonLabel(resetPasswordButton, "settings.resetPassword");
        SetButtonLabel(signOutButton, "settings.signOut");
        SetPlaceholder(emailInput, "settings.emailPlaceholder");
        SetPlaceholder(passwordInput, "settings.passwordPlaceholder");
        RefreshUIFromAuthState();
    }

    private static void SetButtonLabel(Button button, string localizationKey)
    {
        if (button == null)
        {
            return;
        }

        // Searches inactive children too, and the first TMP_Text found becomes the label.
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = Localization.T(localizationKey);
        }
    }

    private static void SetPlaceholder(TMP_InputField input, string localizationKey)
    {
        // Placeholders that are not TMP_Text are left untouched.
        if (input != null && input.placeholder is TMP_Text placeholder)
        {
            placeholder.text = Localization.T(localizationKey);
        }
    }

    // ---------------- Active session contract ---------------

    /// <summary>The signed-in persona: the platform's player name when it has one,
    /// otherwise the uid's name part.</summary>
    public override string CardNote
    {
        get
        {
            if (!SignedIn()) return Localization.T("settings.notLoggedIn");
            string userId = FirebaseRestAuth.Default.UserId;
            // Passes the Steam player name when PlatformName finds one; otherwise NoteFor falls
            // back to the uid's name part.
            return NoteFor(userId, PlatformName(userId)).persona;
        }
    }

    /// <summary>The network the signed-in uid names, or null.</summary>
    public override string CardNoteCaption
    {
        get
        {
            if (!SignedIn()) return null;
            // A null persona is passed because only the network half of the pair is used here.
            return NoteFor(FirebaseRestAuth.Default.UserId, null).network;
        }
    }

    /// <summary>
    /// What an active session's uid names: <c>(network, persona)</c> — network is
    /// null when the uid's prefix names no known network, and an empty persona
    /// falls back to the uid's name component.
    /// </summary>
    public static (string network, string persona) NoteFor(string userId, string persona)
    {
        string uid = userId ?? string.Empty;
        // Only the first colon splits, so "psn:a:b" gives prefix "psn" and name "a:b".
        int separator = uid.IndexOf(':');
        // A colon at index 0 or no colon leaves the prefix empty: ":abc" yields network null and
        // name ":abc", and a null uid yields an empty name.
        string prefix = separator > 0 ? uid.Substring(0, separator).ToLowerInvariant() : string.Empty;
        string name = separator > 0 ? uid.Substring(separator + 1) : uid;

        // The prefix is lowercased first, so "Apple:xyz" maps to "Apple"; an unlisted prefix gives
        // null.
        string network = prefix switch
        {
            "steam" => "Steam",
            "apple" or "appstore" or "appattest" => "Apple",
            "psn" or "playstation" => "PlayStation",
            _ => null
        };
        // A blank persona falls back to the uid's name; otherwise it is trimmed, so "  Kai "
        // becomes "Kai".
        return (network, string.IsNullOrWhiteSpace(persona) ? name : persona.Trim());
    }

    private static string PlatformName(string userId)
    {
        // Any exception from the identity or Steam calls yields null, which makes CardNote use the
        // uid's name instead.
        try
        {
            // Steam only renames when SteamManager is initialized and the uid IS its own steam id.
            return HostIdentity.Current.Kind == HostIdentityKind.Steam && SteamManager.Initialized
                && string.Equals("steam:" + SteamManager.GetUsersSteamID_As_Ulong(), userId, StringComparison.OrdinalIgnoreCase)
                    ? SteamManager.GetPlatformPlayerName()
                    : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool SignedIn()
    {
        // A failing session read counts as signed out, so the card note and info line still
        // render.
        try { return FirebaseRestAuth.Default.IsSignedIn; }
        catch (Exception) { return false; }
    }

    private void ShowInfo()
    {
        if (infoLabel == null) return;

        // The info line shows while there is a message, or while signed out.
        infoLabel.gameObject.SetActive(_hasMessage || !SignedIn());
    }

    private void SetInfoMessage(string message, bool isError)
    {
        if (infoLabel == null) return;
        _hasMessage = !string.IsNullOrEmpty(message);
        ShowInfo();
        // An empty message shows the localized sign-up info text rather than a blank label.
        infoLabel.text = string.IsNullOrEmpty(message) ? Localization.T("settings.signUpInfo") : message;
        if (kit != null)
            infoLabel.color = kit.Ink(isError ? HostInk.Rust : HostInk.Muted);
        // The default text is not logged; real messages are logged as warnings when isError is
        // set.
        if (string.IsNullOrEmpty(message)) return;
        if (isError) Debug.LogWarning(message);
        else Debug.Log(message);
    }

    // --- Buttons ---
    // Email/password sign-in is unavailable, so these buttons just explain.

    private static string EmailAuthUnavailableKey =>
        HostIdentity.Current.Kind is HostIdentityKind.AppStore or HostIdentityKind.AppAttest
            ? "settings.emailAuthUnavailableAppStore"
            : "settings.emailAuthUnavailable";

    private void OnLoginClicked()
    {
        // Login, sign-up and reset all show the same message; AppStore and AppAttest identities
        // get their own key through EmailAuthUnavailableKey.
        SetInfoMessage(Localization.T(EmailAuthUnavailableKey), isError: true);
    }

    private void OnSignupClicked()
    {
        SetInfoMessage(Localization.T(EmailAuthUnavailableKey), isError: true);
    }

    private void OnResetPasswordClicked()
    {
        SetInfoMessage(Localization.T(EmailAuthUnavailableKey), isError: true);
    }

    private void OnSignOutClicked()
    {
        Debug.Log("[AccountSettingsMenuTab] Signed out");
        try
        {
            // Signing out also clears the pack entitlements of the previous identity.
            FirebaseRestAuth.Default.SignOut();
            PackEntitlements.Clear();
            // The message is set before the refresh; RefreshUIFromAuthState keeps the label
            // visible because _hasMessage is now true, and it does not overwrite the text.
            SetInfoMessage(Localization.T("settings.signedOut"), isError: false);
            RefreshUIFromAuthState();
        }
        catch (Exception ex)
        {
            SetInfoMessage(Localization.T("settings.signOutFailed", ("error", ex.Message)), isError: true);
        }
    }

    private void OpenDiscordLink()
    {
        if (string.IsNullOrWhiteSpace(discordUrl)) return;
        // Checked again here even though OnEnable already hides the button on platforms without an
        // external browser.
        if (!PlatformCapabilities.Current.SupportsExternalBrowser) return;
        Application.OpenURL(discordUrl);
    }
}
