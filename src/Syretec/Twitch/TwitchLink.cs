/*
 * Connects the Twitch link feature to its backend and to the Settings row. TwitchLink lazily
 * builds one TwitchLinkService from the device-code client, Firebase callable functions, the
 * Realtime Database and Application.OpenURL, and hooks its Cancel to application quit.
 * TwitchLinkService runs the states: ConnectAsync goes through Starting, AwaitingUser and Linking,
 * hands the Twitch token to a backend function, then rereads the stored login; DisconnectAsync
 * calls the unlink function and rereads. Every state change raises Changed, which
 * TwitchSettingsRow turns into localized status text through TwitchLinkLabel. UnityFormRequester
 * is the HTTP transport the device-code client posts through.
 */
using System;
using MelsaVik.FirebaseRest;
using Syretec.Twitch;
using UnityEngine;

namespace Syretec.Twitch
{
    /// Wires the live TwitchLinkService to Firebase Auth + Realtime Database + Functions for
    /// the current session, so the device-code flow and its cancellation state live in one place.
    public static class TwitchLink
    {
        /// <summary>
        /// Created lazily by Default, or replaced through SetDefault.
        /// </summary>
        private static TwitchLinkService instance;
        /// <summary>
        /// The service whose Cancel is subscribed to Application.quitting, remembered so the
        /// handler can be removed before rehooking or on reset.
        /// </summary>
        private static TwitchLinkService quitHooked;

        /// <summary>
        /// The first read creates and hooks the live service; later reads reuse it until SetDefault
        /// or a reset changes it.
        /// </summary>
        public static TwitchLinkService Default => instance ?? (instance = CreateDefault());

        public static void SetDefault(TwitchLinkService service)
        {
            // Only swaps the instance; the quit subscription still targets whichever service
            // CreateDefault last hooked.
            instance = service;
        }

        private static TwitchLinkService CreateDefault()
        {
            // User id and room code are passed as delegates, so each call reads the current
            // sign-in and scene rather than values captured here.
            var service = new TwitchLinkService(
                new TwitchDeviceAuth(TwitchLinkService.ClientId, new UnityFormRequester()),
                FirebaseFunctionsCommunicator.CreateDefault(),
                new FirebaseRestSession().RestClient,
                () => FirebaseRestAuth.Default.UserId,
                CurrentRoomCode,
                Application.OpenURL);
            // Drops any earlier hook first, so only one service's Cancel runs on quit.
            UnhookQuit();
            Application.quitting += service.Cancel;
            quitHooked = service;
            return service;
        }

        private static string CurrentRoomCode()
        {
            // Searches the loaded scenes on every call; with no GameManager this returns null and
            // no roomCode is sent.
            GameManager manager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            return manager != null ? manager.GameCode : null;
        }

        private static void UnhookQuit()
        {
            if (quitHooked != null)
            {
                Application.quitting -= quitHooked.Cancel;
                quitHooked = null;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, early in each play start, so a service left from an
            // earlier session is cancelled and unhooked before a new one can be built.
            instance?.Cancel();
            UnhookQuit();
            instance = null;
        }
    }

    /// Maps the service state onto the settings row's Twitch status text.
    public static class TwitchLinkLabel
    {
        public const string RowKey = "settings.twitch";
        public const string StatusParam = "status";

        public static string StatusKey(TwitchLinkState state)
        {
            // Starting and Linking share the connecting text; Disconnected and any unlisted value
            // fall through to the connect prompt.
            switch (state)
            {
                case TwitchLinkState.Starting:
                case TwitchLinkState.Linking:
                    return "settings.twitchStatus.connecting";
                case TwitchLinkState.AwaitingUser:
                    return "settings.twitchStatus.enterCode";
                case TwitchLinkState.Connected:
                    return "settings.twitchStatus.connected";
                case TwitchLinkState.Disconnecting:
                    return "settings.twitchStatus.disconnecting";
                case TwitchLinkState.ConnectFailed:
                    return "settings.twitchStatus.connectFailed";
                case TwitchLinkState.CodeExpired:
                    return "settings.twitchStatus.codeExpired";
                case TwitchLinkState.DisconnectFailed:
                    return "settings.twitchStatus.disconnectFailed";
                default:
                    return "settings.twitchStatus.connect";
            }
        }

        public static string Status(TwitchLinkService service)
        {
            // Both code and login are supplied for every key, with null replaced by an empty
            // string so any placeholder formats.
            return Localization.T(StatusKey(service.State),
                ("code", (object)(service.UserCode ?? string.Empty)),
                ("login", (object)(service.Login ?? string.Empty)));
        }
    }

    /// The Twitch link's user-facing state machine.
    public sealed class TwitchLinkService
    {
        /// Twitch application's public Client ID.
        public const string ClientId = "YOUR_TWITCH_CLIENT_ID";

        /// Backend callable names.
        public const string LinkFunction = "linkTwitch";
        public const string UnlinkFunction = "unlinkTwitch";
        /// <summary>
        /// Database node holding each user's link, read at twitchLinks/&lt;uid&gt;.
        /// </summary>
        private const string LinksPath = "twitchLinks";

        private readonly TwitchDeviceAuth deviceAuth;
        private readonly IFunctionsCommunicator functions;
        private readonly IFirebaseDatabaseRestClient database;
        private readonly Func<string> currentUid;
        private readonly Func<string> currentRoomCode;
        private readonly Action<string> openUrl;

        /// <summary>
        /// Non-null while an operation runs or after a failed or expired outcome; null makes State
        /// depend on Login alone.
        /// </summary>
        private TwitchLinkState? activity;
        private string userCode;
        /// <summary>
        /// Cancellation source of the running connect. Cancel acts on it and Finish clears it;
        /// disconnects never set it.
        /// </summary>
        private System.Threading.CancellationTokenSource flow;

        public TwitchLinkService(TwitchDeviceAuth deviceAuth, IFunctionsCommunicator functions,
            IFirebaseDatabaseRestClient database, Func<string> currentUid,
            Func<string> currentRoomCode, Action<string> openUrl)
        {
            this.deviceAuth = deviceAuth ?? throw new ArgumentNullException(nameof(deviceAuth));
            this.functions = functions ?? throw new ArgumentNullException(nameof(functions));
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.currentUid = currentUid ?? throw new ArgumentNullException(nameof(currentUid));
            this.currentRoomCode = currentRoomCode ?? (() => null);
            this.openUrl = openUrl ?? throw new ArgumentNullException(nameof(openUrl));
        }

        public event Action Changed;

        /// <summary>
        /// With no activity, a non-null Login gives Connected and a null one gives Disconnected.
        /// </summary>
        public TwitchLinkState State => activity ?? (Login != null ? TwitchLinkState.Connected : TwitchLinkState.Disconnected);

        /// The code to show while awaiting the user; null in every other state.
        public string UserCode => activity == TwitchLinkState.AwaitingUser ? userCode : null;

        /// The linked Twitch login, when connected.
        public string Login { get; private set; }

        /// <summary>
        /// The failure outcomes (ConnectFailed, CodeExpired, DisconnectFailed) are not busy, so a
        /// new connect or disconnect may start from them.
        /// </summary>
        public bool IsBusy => activity == TwitchLinkState.Starting
            || activity == TwitchLinkState.AwaitingUser
            || activity == TwitchLinkState.Linking
            || activity == TwitchLinkState.Disconnecting;

        /// Re-reads the account's Twitch link. Call when the Settings screen shows so the row
        /// never displays a stale login.
        public async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                // If the read throws, Login keeps its old value and Changed is not raised.
                await ReadLinkAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TwitchLinkService] Twitch link read failed: {e.Message}");
                return;
            }
            Changed?.Invoke();
        }

        /// Whatever the row shows as available right now: starts a connect, cancels one in
        /// flight, or disconnects. Linking and disconnecting do nothing.
        public System.Threading.Tasks.Task ActivateAsync()
        {
            // Example: from CodeExpired or ConnectFailed the default branch starts a new connect,
            // while DisconnectFailed retries the disconnect.
            switch (State)
            {
                case TwitchLinkState.Starting:
                case TwitchLinkState.AwaitingUser:
                    Cancel();
                    return System.Threading.Tasks.Task.CompletedTask;
                case TwitchLinkState.Linking:
                case TwitchLinkState.Disconnecting:
                    return System.Threading.Tasks.Task.CompletedTask;
                case TwitchLinkState.Connected:
                case TwitchLinkState.DisconnectFailed:
                    return DisconnectAsync();
                default:
                    return ConnectAsync();
            }
        }

        /// Requests a device code, opens the activation page, and polls until Twitch hands over
        /// the token. The token is relayed once to linkTwitch and then discarded.
        public async System.Threading.Tasks.Task ConnectAsync()
        {
            // Returns without any state change if the platform lacks Twitch support or another
            // operation is running.
            if (!CanStart())
            {
                return;
            }
            // Held in a local, so the cancellation filter below tests this run's source even after
            // Finish has cleared flow.
            var cancellation = new System.Threading.CancellationTokenSource();
            flow = cancellation;
            try
            {
                activity = TwitchLinkState.Starting;
                Changed?.Invoke();
                TwitchDeviceCode code = await deviceAuth.RequestCodeAsync(cancellation.Token);
                // Stored before the state switch, because UserCode exposes it only in
                // AwaitingUser.
                userCode = code.UserCode;
                activity = TwitchLinkState.AwaitingUser;
                Changed?.Invoke();
                // Opened after Changed, so listeners can already show the code when the page
                // opens.
                openUrl(code.VerificationUri);
                string accessToken = await deviceAuth.PollForAccessTokenAsync(code, cancellation.Token);
                activity = TwitchLinkState.Linking;
                Changed?.Invoke();
                LinkTwitchResponse response = await functions.CallFunction<LinkTwitchResponse>(
                    LinkFunction, LinkData(accessToken));
                // A reply without a login counts as failure even though the call itself returned.
                if (string.IsNullOrEmpty(response?.login))
                {
                    throw new InvalidOperationException("linkTwitch returned no login");
                }
                Debug.Log($"[TwitchLinkService] Twitch connected as {response.login}.");
                // Rereads the database so Login comes from the stored link, not from the
                // function's reply.
                await ReadLinkAsync();
                Finish(null);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancel requested through this run's source ends quietly with the derived
                // state; any other OperationCanceledException reaches the general catch and
                // becomes ConnectFailed.
                Debug.Log("[TwitchLinkService] Twitch connect cancelled.");
                Finish(null);
            }
            catch (TwitchDeviceAuthException e) when (e.Failure == TwitchDeviceAuthFailure.Expired)
            {
                Debug.LogWarning($"[TwitchLinkService] {e.Message}");
                // Covers both expiry detected locally before a poll and Twitch's own expiry or
                // invalid-code answer.
                Finish(TwitchLinkState.CodeExpired);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TwitchLinkService] Twitch connect failed: {e.Message}");
                // Denied, Rejected and Network failures, as well as backend and database errors,
                // all land here as ConnectFailed.
                Finish(TwitchLinkState.ConnectFailed);
            }
        }

        /// Removes the stored link through unlinkTwitch.
        public async System.Threading.Tasks.Task DisconnectAsync()
        {
            if (!CanStart())
            {
                return;
            }
            try
            {
                activity = TwitchLinkState.Disconnecting;
                Changed?.Invoke();
                // Sends an empty argument dictionary to the unlink function.
                UnlinkTwitchResponse response = await functions.CallFunction<UnlinkTwitchResponse>(
                    UnlinkFunction, new System.Collections.Generic.Dictionary<string, object>());
                // Only an explicit ok of true counts; a null or default response is a failure.
                if (response == null || !response.ok)
                {
                    throw new InvalidOperationException("unlinkTwitch did not confirm");
                }
                Debug.Log("[TwitchLinkService] Twitch disconnected.");
                await ReadLinkAsync();
                Finish(null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TwitchLinkService] Twitch disconnect failed: {e.Message}");
                Finish(TwitchLinkState.DisconnectFailed);
            }
        }

        public void Cancel()
        {
            // Has an effect only while a connect is running; the resulting cancellation is handled
            // inside ConnectAsync.
            flow?.Cancel();
        }

        private bool CanStart()
        {
            // The platform check runs before the busy check, so an unsupported platform logs a
            // warning even when idle.
            if (!PlatformCapabilities.Current.SupportsTwitch)
            {
                Debug.LogWarning("[TwitchLinkService] Twitch is not available on this platform.");
                return false;
            }
            return !IsBusy;
        }

        private async System.Threading.Tasks.Task ReadLinkAsync()
        {
            string uid = currentUid();
            // With no signed-in uid, Login is cleared without a database read.
            object raw = string.IsNullOrEmpty(uid) ? null : await database.GetAsync(LinksPath + "/" + uid);
            // If the node is not a dictionary, login stays null and Login is cleared.
            string login = (raw as System.Collections.Generic.Dictionary<string, object>)
                ?.GetString("login");
            Login = string.IsNullOrEmpty(login) ? null : login;
        }

        private System.Collections.Generic.Dictionary<string, object> LinkData(string accessToken)
        {
            var data = new System.Collections.Generic.Dictionary<string, object>
            {
                ["accessToken"] = accessToken
            };
            string roomCode = currentRoomCode();
            // A blank or whitespace room code is left out rather than sent empty.
            if (!string.IsNullOrWhiteSpace(roomCode))
            {
                data["roomCode"] = roomCode;
            }
            return data;
        }

        private void SetActivity(TwitchLinkState? state)
        {
            activity = state;
            Changed?.Invoke();
        }

        private void Finish(TwitchLinkState? outcome)
        {
            // Clears flow and the stored code before raising Changed, so handlers see only the
            // finished state.
            flow = null;
            userCode = null;
            SetActivity(outcome);
        }
    }

    /// The Settings screen's Twitch row: text + button. The device code is requested only by
    /// the button.
    [RequireComponent(typeof(SettingsButtonRow))]
    public sealed class TwitchSettingsRow : MonoBehaviour
    {
        private SettingsButtonRow row;
        private TwitchLinkService link;

        public static void Bind(SettingsButtonRow row)
        {
            // Adding the component runs Awake and, while the object is active, OnEnable, which
            // does the wiring.
            row.gameObject.AddComponent<TwitchSettingsRow>();
        }

        private void Awake()
        {
            row = GetComponent<SettingsButtonRow>();
            // Added once in Awake; presses while disabled do nothing because OnDisable nulls link.
            row.Button.onClick.AddListener(OnPressed);
        }

        private void OnEnable()
        {
            // Rebinds on every enable to the current default service, so a SetDefault replacement
            // is picked up.
            link = TwitchLink.Default;
            link.Changed += Refresh;
            Localization.OnLocaleChanged += Refresh;
            // Shows cached state at once, then rereads the login in the background; Changed
            // repaints once the read succeeds.
            Refresh();
            _ = link.RefreshAsync();
        }

        private void OnDisable()
        {
            // Unsubscribes from the long-lived service and the static locale event, so a disabled
            // or destroyed row is not called back.
            link.Changed -= Refresh;
            Localization.OnLocaleChanged -= Refresh;
            link = null;
        }

        private void Refresh()
        {
            row.SetLocalizationParams((TwitchLinkLabel.StatusParam, TwitchLinkLabel.Status(link)));
        }

        private void OnPressed()
        {
            if (link == null)
            {
                return;
            }

            // The task is discarded; ConnectAsync and DisconnectAsync catch their own failures and
            // report them through state.
            _ = link.ActivateAsync();
        }
    }

    /// Posts the Twitch device-code forms through Unity's UnityWebRequest.
    public sealed class UnityFormRequester : IFormRequester
    {
        public System.Threading.Tasks.Task<WebRequestResult> PostFormAsync(string url,
            System.Collections.Generic.IReadOnlyDictionary<string, string> fields, int timeoutSeconds,
            System.Threading.CancellationToken cancellationToken)
        {
            // Encodes the fields as a URL-encoded form body and posts it with the caller's timeout
            // and cancellation token.
            return UnityWebRequester.SendPostAsync(url, "application/x-www-form-urlencoded",
                FormEncoding.Encode(fields), timeoutSeconds, cancellationToken, null);
        }
    }

    /// unlinkTwitch's success shape.
    [Serializable]
    public sealed class UnlinkTwitchResponse
    {
        /// <summary>
        /// Read by DisconnectAsync; false or missing counts as a failed unlink.
        /// </summary>
        public bool ok;
    }
}
