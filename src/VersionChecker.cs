/*
 * Gates the running client against version data read from the "versions" node over a REST client,
 * and exposes a feature flag read from that same node. A lazily created singleton that survives
 * scene loads owns the REST client. CheckRequiresUpdate fetches the node, converts
 * Application.version to a float and hands both to the static EvaluateVersionData; any exception
 * thrown on the way is turned into a result by CheckFailed. EvaluateVersionData reads the flags
 * first, then uses the platform's entry or falls back to "default", and compares the client
 * against two thresholds. Callers then use the result's fields to decide whether to call
 * ShowUpdateMenu.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;
using Syretec;

/// <summary>
/// A script to check the game version against a Firebase database to determine if an update is required.
/// </summary>
public class VersionChecker : MonoBehaviour
{
    private static VersionChecker instance;
    /// <summary>
    /// Changes only when EvaluateVersionData reaches a non-empty node, so a failed fetch or empty
    /// data leaves the previous value in place.
    /// </summary>
    public static bool IsAITTSEnabled { get; private set; } = true; // Default to true

    [SerializeField] private GameObject updateMenuPrefab;

    IFirebaseDatabaseRestClient restClient;

    public static VersionChecker Instance
    {
        get
        {
            // AddComponent runs Awake immediately, and Awake registers this instance and marks it
            // to survive scene loads.
            if (instance == null)
            {
                GameObject go = new GameObject("VersionChecker");
                instance = go.AddComponent<VersionChecker>();
            }
            return instance;
        }
    }

    private void Awake()
    {
        // Any later copy destroys its own GameObject, so only the first instance and its REST
        // client remain.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        var cfg = FirebaseRestConfig.CreateDefault();
        // The token provider always yields a null string, so every request is sent without an id
        // token.
        restClient = new UnityWebRequestDatabaseRestClient(
            cfg,
            idTokenProvider: () => Task.FromResult<string>(null));
    }

    /// <summary>
    /// Outcome of the version gate. <see cref="ErrorMessage"/> is set when the
    /// check could not complete (server unreachable, no data, maintenance).
    /// </summary>
    public sealed class VersionCheckResult
    {
        /// <summary>
        /// True for every failure and every update case. False only when the client is newer than
        /// the suggested threshold.
        /// </summary>
        public bool RequiresUpdate;

        /// <summary>User-facing reason the check could not complete. Null otherwise.</summary>
        public string ErrorMessage;

        /// <summary>Diagnostic detail (exception text) behind <see cref="ErrorMessage"/>.</summary>
        public string ErrorDetail;

        public bool ShowUpdateMenu;
        public bool UpdateIsRequired;
        public string StoreLink;
    }

    /// <summary>
    /// Compares the running client version against REST-based version data.
    /// Returns a <see cref="VersionCheckResult"/> so the caller can handle both
    /// a version mismatch and an unreachable server.
    ///
    /// 버전 게이트: 네트워크/DB 읽기 자체가 실패하면(오프라인, 방화벽, 서버 다운)
    /// 실패 사유를 따로 돌려준다.
    /// </summary>
    public async Task<VersionCheckResult> CheckRequiresUpdate()
    {
        try
        {
            // The platform key is the lower-cased RuntimePlatform name, e.g. Android becomes
            // "android", and it is matched against the node's child keys.
            string platformName = Application.platform.ToString().ToLower();
            Debug.Log($"Version Check - Platform: {platformName}");
            object versionsRaw = await restClient.GetAsync("versions");
            float currentVersion = ParseVersionToFloat(Application.version);

            return EvaluateVersionData(versionsRaw, platformName, currentVersion);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error in version check: {e.Message}");
            return CheckFailed(e);
        }
    }

    // REST 읽기 실패 예외 → 결과. 연결 실패(ConnectionError)는 서버·네트워크
    // 도달 불가를 뜻하므로 T 안내 문구로 바꿔서 돌려준다.
    // 그 밖의 실패는 일반 경고로 감싼다.
    public static VersionCheckResult CheckFailed(Exception e)
    {
        FirebaseDatabaseRestException restEx = e as FirebaseDatabaseRestException;
        if (restEx != null && restEx.IsConnectionFailure)
        {
            // Only this connection-failure branch fills ErrorDetail. Other failures fold the
            // exception message into the localized text and leave ErrorDetail null. Neither branch
            // sets ShowUpdateMenu.
            return new VersionCheckResult
            {
                RequiresUpdate = true,
                ErrorMessage = Localization.T("versionCheck.serversUnreachable"),
                ErrorDetail = e.Message
            };
        }

        return new VersionCheckResult
        {
            RequiresUpdate = true,
            ErrorMessage = Localization.T("versionCheck.checkFailed", ("error", e.Message))
        };
    }

    // Evaluation of Firebase version data against the running client version.
    // Kept static so it can be unit-tested without the network.
    public static VersionCheckResult EvaluateVersionData(object versionsRaw, string platformName, float currentVersion)
    {
        var versionsDict = versionsRaw as Dictionary<string, object>;

        if (versionsDict == null || versionsDict.Count == 0)
        {
            Debug.LogWarning("No version data found in Firebase");
            return new VersionCheckResult { RequiresUpdate = true,
                ErrorMessage = Localization.T("versionCheck.noVersionData") };
        }

        // Read before the maintenance check, so the flag is refreshed even when the server is
        // marked down. A missing or unreadable key turns it off.
        IsAITTSEnabled = ReadBoolChild(versionsDict, "aiTTSEnabled", false);
        Debug.Log($"Version Check - AI TTS Enabled: {IsAITTSEnabled}");

        bool serverDown = ReadBoolChild(versionsDict, "serverDown", false);
        Debug.Log($"Version Check - Server Down: {serverDown}");
        if (serverDown)
        {
            Debug.LogWarning("Server is marked as down for maintenance.");
            return new VersionCheckResult { RequiresUpdate = true,
                ErrorMessage = Localization.T("versionCheck.serverDown") };
        }

        object platformDataObj;
        Dictionary<string, object> versionData;
        // The platform entry is used only if it exists and is itself a dictionary. A scalar under
        // the platform key also falls through to "default".
        if (!versionsDict.TryGetValue(platformName, out platformDataObj) ||
            (versionData = platformDataObj as Dictionary<string, object>) == null)
        {
            Debug.LogWarning($"No version data found for platform {platformName}. Falling back to 'default'.");
            object defaultDataObj;
            if (versionsDict.TryGetValue("default", out defaultDataObj) &&
                (versionData = defaultDataObj as Dictionary<string, object>) != null)
            {
                // versionData now holds default data
            }
            else
            {
                Debug.LogWarning("No default version data found in Firebase");
                return new VersionCheckResult { RequiresUpdate = true,
                    ErrorMessage = Localization.T("versionCheck.noVersionData") };
            }
        }

        object requireUpgradeRaw;
        object suggestUpgradeRaw;
        object linkRaw;
        // A missing or unparsable threshold becomes 0, which only a client whose version also
        // parses to 0 can meet.
        var versionInfo = new VersionInfo {
            requireUpgrade = ToFloat(versionData.TryGetValue("requireUpgrade", out requireUpgradeRaw) ? requireUpgradeRaw : null),
            suggestUpgrade = ToFloat(versionData.TryGetValue("suggestUpgrade", out suggestUpgradeRaw) ? suggestUpgradeRaw : null),
            link = versionData.TryGetValue("link", out linkRaw) ? linkRaw?.ToString() : null
        };

        Debug.Log($"Version Check - Platform: {platformName}, Current Version: {currentVersion}");
        Debug.Log($"Version Check - Required: {versionInfo.requireUpgrade}, Suggested: {versionInfo.suggestUpgrade}");

        // Both comparisons are inclusive and the required threshold is checked first. With
        // required 1.0 and suggested 1.5, a current version of 1.2 gets the optional menu, while
        // 1.0 gets the forced one.
        if (currentVersion <= versionInfo.requireUpgrade)
        {
            Debug.Log($"Version Check - Update Required: Current ({currentVersion}) <= Required ({versionInfo.requireUpgrade})");
            return new VersionCheckResult { RequiresUpdate = true, ShowUpdateMenu = true, UpdateIsRequired = true, StoreLink = versionInfo.link };
        }

        if (currentVersion <= versionInfo.suggestUpgrade)
        {
            Debug.Log($"Version Check - Update Suggested: Current ({currentVersion}) <= Suggested ({versionInfo.suggestUpgrade})");
            return new VersionCheckResult { RequiresUpdate = true, ShowUpdateMenu = true, UpdateIsRequired = false, StoreLink = versionInfo.link };
        }

        Debug.Log($"Version Check - No Update Needed: Current ({currentVersion}) > Suggested ({versionInfo.suggestUpgrade})");
        return new VersionCheckResult { RequiresUpdate = false };
    }

    // Reads a bool child from a versions node, tolerating missing keys and non-bool
    // representations (e.g. "true"/"false" strings) without throwing.
    private static bool ReadBoolChild(IReadOnlyDictionary<string, object> parent, string childKey, bool defaultValue)
    {
        object raw;
        if (parent == null || !parent.TryGetValue(childKey, out raw) || raw == null)
        {
            return defaultValue;
        }

        try
        {
            if (raw is bool b) return b;
            // bool.Parse accepts "true" or "false" in any letter case, with surrounding spaces.
            // Anything else, such as "1", throws and falls back to the default.
            return bool.Parse(raw.ToString());
        }
        catch
        {
            return defaultValue;
        }
    }

    private static float ToFloat(object value)
    {
        if (value == null) return 0f;
        try
        {
            // Handles numeric types and strings in invariant format. If Convert throws, TryParse
            // is retried on the string form, and 0 is returned when both fail.
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            float parsed;
            return float.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0f;
        }
    }

    public static float ParseVersionToFloat(string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString)) return 0f;

        float overall;
        // A plain "1.5" parses whole here. "1.2.3" fails, and the anchored regex below takes its
        // leading "1.2".
        if (float.TryParse(versionString, NumberStyles.Float, CultureInfo.InvariantCulture, out overall)) return overall;

        var match = Regex.Match(versionString, @"^\d+(?:\.\d+)?");
        float parsed;
        if (match.Success && float.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return parsed;

        // Reached only when the string doesn't begin with a digit. For example, "v1.2.3" gives 1 +
        // 2/100 + 3/10000 = 1.0203.
        var groups = Regex.Matches(versionString, @"\d+");
        if (groups.Count >= 1)
        {
            try
            {
                // int.Parse throws on a digit run too long for an int, and the catch then lets the
                // method return 0.
                int major = int.Parse(groups[0].Value, CultureInfo.InvariantCulture);
                int minor = groups.Count >= 2 ? int.Parse(groups[1].Value, CultureInfo.InvariantCulture) : 0;
                int patch = groups.Count >= 3 ? int.Parse(groups[2].Value, CultureInfo.InvariantCulture) : 0;
                return major + (minor / 100f) + (patch / 10000f);
            }
            catch
            {
                // Fall through to invalid result.
            }
        }

        return 0f;
    }

    public void ShowUpdateMenu(bool isRequired, string storeLink)
    {
        if (updateMenuPrefab == null)
        {
            Debug.LogError("Update menu prefab not assigned!");
            return;
        }

        // Each call instantiates a new menu. A prefab without an UpdateMenu component leaves the
        // instance in the scene uninitialized.
        GameObject updateMenuObj = Instantiate(updateMenuPrefab);
        UpdateMenu updateMenu = updateMenuObj.GetComponent<UpdateMenu>();
        if (updateMenu != null)
        {
            updateMenu.Initialize(isRequired, storeLink);
        }
    }
}
