// Stand-in for Steamworks.NET's SteamAPI, SteamClient, Packsize and DllCheck: a Steam client that is running,
// with one signed-in user, and that launched this app.
//
// Settings (environment variables, read when SteamAPI.Init runs):
//   STEAM_STANDIN_USER_ID       the signed-in user's 64-bit Steam id   (default 76561190000000001)
//   STEAM_STANDIN_PERSONA_NAME  the user's persona name                (default "Steam User")
//   STEAM_STANDIN_APP_ID        the app id Steam launched              (default 1000001); RestartAppIfNecessary
//                               answers true for any other app id
//   STEAM_STANDIN_WORKSHOP_DIR  the user's subscribed, installed Workshop items: a folder of item folders, each
//                               named by its published file id         (default none)
//
// Web API auth ticket format (SteamUser.GetAuthTicketForWebApi; the backend stand-in checks it):
//   ticket bytes = UTF-8 of "steam-standin:<steam id in decimal>", e.g. "steam-standin:76561190000000001".
//   The game posts them as lowercase hex, so the server receives hex("steam-standin:<id>") and reads the id
//   back from it. The identity string the game passes is not part of the ticket.
//
// The user owns no DLC and holds no Workshop items but those of STEAM_STANDIN_WORKSHOP_DIR or a test's
// SteamUGC.AddSubscribedItem.
// Asynchronous answers (ticket, Workshop calls) arrive through SteamAPI.RunCallbacks, as with the real client.
using System;
using System.IO;
using System.Text;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>True when Steam did not launch this app under the app id asked for, so it must relaunch.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            return unOwnAppID.m_AppId != (uint)SteamStandIn.ReadULong("STEAM_STANDIN_APP_ID", SteamStandIn.DefaultAppId);
        }

        /// <summary>Connects to the (always running) stand-in client.</summary>
        public static bool Init()
        {
            SteamStandIn.Start();
            return true;
        }

        public static void Shutdown()
        {
            SteamStandIn.Stop();
        }

        /// <summary>Hands out every callback and call result the client has posted since the last call.</summary>
        public static void RunCallbacks()
        {
            if (!SteamStandIn.Running)
            {
                return;
            }

            SteamCallbackQueue.RunAll();
        }
    }

    public static class SteamClient
    {
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction)
        {
            SteamStandIn.RequireRunning();
            SteamStandIn.WarningHook = pFunction;
        }
    }

    public static class Packsize
    {
        public static bool Test()
        {
            return true;
        }
    }

    public static class DllCheck
    {
        public static bool Test()
        {
            return true;
        }
    }

    /// <summary>The stand-in client's session: who is signed in and which app runs.</summary>
    internal static class SteamStandIn
    {
        internal const ulong DefaultUserId = 76561190000000001UL;
        internal const uint DefaultAppId = 1000001u;
        internal const string DefaultPersonaName = "Steam User";

        internal static bool Running { get; private set; }
        internal static ulong UserId { get; private set; }
        internal static uint AppId { get; private set; }
        internal static string PersonaName { get; private set; }
        internal static SteamAPIWarningMessageHook_t WarningHook;

        internal static void Start()
        {
            if (Running)
            {
                return;
            }

            UserId = ReadULong("STEAM_STANDIN_USER_ID", DefaultUserId);
            AppId = (uint)ReadULong("STEAM_STANDIN_APP_ID", DefaultAppId);
            string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_PERSONA_NAME");
            PersonaName = string.IsNullOrWhiteSpace(name) ? DefaultPersonaName : name.Trim();
            Running = true;
            Log($"[Steam stand-in] Client running: user {UserId} ({PersonaName}), app {AppId}.");
            string workshop = Environment.GetEnvironmentVariable("STEAM_STANDIN_WORKSHOP_DIR");
            if (!string.IsNullOrWhiteSpace(workshop) && Directory.Exists(workshop))
            {
                foreach (string item in Directory.GetDirectories(workshop))
                {
                    if (ulong.TryParse(Path.GetFileName(item), out ulong id) && id != 0UL)
                    {
                        SteamUGC.AddSubscribedItem(id, item);
                    }
                }
            }
        }

        internal static void Stop()
        {
            if (!Running)
            {
                return;
            }

            Running = false;
            WarningHook = null;
            SteamCallbackQueue.Clear();
            Log("[Steam stand-in] Shut down.");
        }

        /// <summary>Calls made before SteamAPI.Init fail the way Steamworks.NET fails them.</summary>
        internal static void RequireRunning()
        {
            if (!Running)
            {
                throw new InvalidOperationException("Steamworks is not initialized.");
            }
        }

        /// <summary>The Web API ticket for the signed-in user (format in this file's top comment).</summary>
        internal static byte[] WebApiTicket()
        {
            return Encoding.UTF8.GetBytes("steam-standin:" + UserId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        internal static ulong ReadULong(string name, ulong fallback)
        {
            string raw = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(raw) && ulong.TryParse(raw.Trim(), out ulong value) && value != 0UL)
            {
                return value;
            }

            return fallback;
        }

        internal static void Log(string message)
        {
            UnityEngine.Debug.Log(message);
        }

        internal static void LogException(Exception e)
        {
            UnityEngine.Debug.LogException(e);
        }
    }
}
