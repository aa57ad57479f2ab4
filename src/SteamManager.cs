using System;
using System.Security.Cryptography;
using System.Text;
using MelsaVik.Steam;
using DG.Tweening;
using UnityEngine;
using Steamworks;
using Syretec;

using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    protected static bool s_EverInitialized = false;

    protected static SteamManager s_instance;

    public static SteamManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = FindFirstObjectByType<SteamManager>();
            }

            return s_instance;
        }
    }

    protected bool m_bInitialized = false;

    public static bool Initialized
    {
        get
        {
            if (s_instance != null)
            {
                return s_instance.m_bInitialized;
            }
            else
            {
                var newInstance = FindFirstObjectByType<SteamManager>();
                if (newInstance != null)
                {
                    s_instance = newInstance;
                    return s_instance.m_bInitialized;
                }
            }

            return false;
        }
    }

    private static System.Action _onSteamInitialized;
    public static event System.Action OnSteamInitialized
    {
        add => _onSteamInitialized += value;
        remove => _onSteamInitialized -= value;
    }


    protected Steamworks.SteamAPIWarningMessageHook_t m_SteamAPIWarningMessageHook;

    [AOT.MonoPInvokeCallback(typeof(Steamworks.SteamAPIWarningMessageHook_t))]
    protected static void SteamAPIDebugTextHook(int nSeverity, StringBuilder pchDebugText)
    {
        Debug.LogWarning(pchDebugText);
    }

#if UNITY_2019_3_OR_NEWER
    // In case of disabled domain reload, reset static members before entering Play Mode.
    // @see https://docs.unity3d.com/Manual/DomainReloading.html
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void InitOnPlayMode() {
        s_EverInitialized = false;
        s_instance = null;
    }
#endif

    public void InitializeSteam()
    {
        Debug.Log("SteamManager.Start()");
        
        // Add singleton enforcement at the beginning
        if (s_instance != null && s_instance != this)
        {
            Debug.Log($"SteamManager.Start() - Destroying duplicate instance");
            Destroy(gameObject);
            return;
        }
        
        s_instance = this;
        Debug.Log("SteamManager.Start - Setting s_instance to this");

        if (s_EverInitialized)
        {
            // This is almost always an error.
            // The most common case of this happening is when SteamManager gets destroyed,
            // because of Game Object Hierarchy changes.
            // For this reason you should always be calling SteamAPI.Init() in one place,
            // && have it accessible from all your other scripts.
            Debug.LogError("Tried to Initialize the SteamAPI twice in one session!");
            throw new System.Exception("Tried to Initialize the SteamAPI twice in one session!");
        }
        else
        {
            // Initialize Steamworks
            Debug.Log("SteamManager.Start - Testing Packsize");
            if (!Packsize.Test())
            {
                Debug.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.", this);
            }

            Debug.Log("SteamManager.Start - Testing DllCheck");
            if (!DllCheck.Test())
            {
                Debug.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.", this);
            }
            
            // SteamAPI.Init() will return false if Steam is not running.

            m_bInitialized = SteamAPI.Init();
            Debug.Log("SteamAPI.Init() result: " + m_bInitialized);
            
            if (!m_bInitialized)
            {
                Debug.LogError("[Steamworks.NET] SteamAPI_Init() failed. Refer to Valve's documentation or the comment above this line for more information.", this);
                return;
            }

            s_EverInitialized = true;
            _onSteamInitialized?.Invoke();
        }
    }

    public void CheckRestartIfNecessary()
    {
        try
        {
            uint currentAppId = SteamUtils.GetAppID().m_AppId;
            uint target = SteamAppIds.ResolveRestartTarget(currentAppId, BuildFlavors.IsDemo);
            Debug.Log($"[SteamManager] Runtime app id {currentAppId}; RestartAppIfNecessary target {target} ({BuildFlavors.Current}).");
            if (SteamAPI.RestartAppIfNecessary(new AppId_t(target)))
            {
                Debug.LogWarning($"[SteamManager] Relaunching through Steam: RestartAppIfNecessary returned true for app {target}");
                Application.Quit();
                return;
            }
        }
        catch (DllNotFoundException e) { // We catch this exception here, as it will be the first occurrence of it.
            Debug.LogError("[Steamworks.NET] Could not load [lib]steam_api.dll/so/dylib. It's likely not in the correct location. Refer to the README for more details.\n" + e, this);

            Application.Quit();
            return;
        }
    }

    // OnEnable is called when the script is loaded AND when code is changed in the editor.
    protected virtual void OnEnable() {
        if (s_instance == null) {
            s_instance = this;
        }

        if (!m_bInitialized) {
            return;
        }

        if (m_SteamAPIWarningMessageHook == null) {
            m_SteamAPIWarningMessageHook = new Steamworks.SteamAPIWarningMessageHook_t(SteamAPIDebugTextHook);
            SteamClient.SetWarningMessageHook(m_SteamAPIWarningMessageHook);
        }
    }

    protected virtual void OnDestroy() {
        if (s_instance != this) {
            // Duplicate-instance teardown: must not shut down the single Steam API session.
            return;
        }
        s_instance = null;
        if (!m_bInitialized) {
            return;
        }
        SteamAPI.Shutdown();
    }

    protected virtual void Update() {
        if (!m_bInitialized) {
            return;
        }

        // Run Steam client callbacks
        SteamAPI.RunCallbacks();
    }

    public static ulong GetUsersSteamID_As_Ulong()
    {
        var steamID = SteamUser.GetSteamID();
        return steamID.m_SteamID;
    }

    public static string GetPlatformPlayerName()
    {
        return SteamFriends.GetPersonaName();
    }
}
