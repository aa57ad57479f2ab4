// Stand-in for Steamworks.NET's SteamUser, SteamFriends, SteamUtils and SteamUserStats: the signed-in user of the
// stand-in client (see SteamAPI.cs for the settings and the ticket format). The overlay draws nothing: opening it
// is logged. Achievements and stats are kept in memory for the session.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>Size of the ticket buffer in the callback; the ticket fills its first m_cubTicket bytes.</summary>
        private const int TicketBufferSize = 2560;

        private static int s_lastTicket;

        public static bool BLoggedOn()
        {
            SteamStandIn.RequireRunning();
            return true;
        }

        public static CSteamID GetSteamID()
        {
            SteamStandIn.RequireRunning();
            return new CSteamID(SteamStandIn.UserId);
        }

        /// <summary>
        /// Requests a Web API ticket; it arrives as GetTicketForWebApiResponse_t on the next RunCallbacks.
        /// </summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            SteamStandIn.RequireRunning();
            HAuthTicket handle = new HAuthTicket((uint)System.Threading.Interlocked.Increment(ref s_lastTicket));

            byte[] ticket = SteamStandIn.WebApiTicket();
            byte[] buffer = new byte[Math.Max(TicketBufferSize, ticket.Length)];
            Buffer.BlockCopy(ticket, 0, buffer, 0, ticket.Length);
            SteamCallbackQueue.Post(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = EResult.k_EResultOK,
                m_cubTicket = ticket.Length,
                m_rgubTicket = buffer
            });
            return handle;
        }

        /// <summary>The ticket is made from the user id alone, so there is nothing to revoke.</summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            SteamStandIn.RequireRunning();
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            SteamStandIn.RequireRunning();
            return SteamStandIn.PersonaName;
        }

        public static void ActivateGameOverlayToWebPage(string pchURL,
            EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default)
        {
            SteamStandIn.RequireRunning();
            SteamStandIn.Log($"[Steam stand-in] Overlay web page: {pchURL}");
        }

        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            SteamStandIn.RequireRunning();
            SteamStandIn.Log($"[Steam stand-in] Overlay store page for app {nAppID.m_AppId} ({eFlag}).");
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            SteamStandIn.RequireRunning();
            return new AppId_t(SteamStandIn.AppId);
        }

        /// <summary>The overlay is on, as for a game Steam launched; it draws nothing here.</summary>
        public static bool IsOverlayEnabled()
        {
            SteamStandIn.RequireRunning();
            return true;
        }
    }

    public static class SteamUserStats
    {
        private static readonly Dictionary<string, bool> s_achievements = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> s_stats = new Dictionary<string, int>(StringComparer.Ordinal);

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            SteamStandIn.RequireRunning();
            pbAchieved = false;
            if (string.IsNullOrEmpty(pchName))
            {
                return false;
            }

            lock (s_achievements)
            {
                s_achievements.TryGetValue(pchName, out pbAchieved);
            }

            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            SteamStandIn.RequireRunning();
            if (string.IsNullOrEmpty(pchName))
            {
                return false;
            }

            lock (s_achievements)
            {
                s_achievements[pchName] = true;
            }

            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            SteamStandIn.RequireRunning();
            pData = 0;
            if (string.IsNullOrEmpty(pchName))
            {
                return false;
            }

            lock (s_stats)
            {
                s_stats.TryGetValue(pchName, out pData);
            }

            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            SteamStandIn.RequireRunning();
            if (string.IsNullOrEmpty(pchName))
            {
                return false;
            }

            lock (s_stats)
            {
                s_stats[pchName] = nData;
            }

            return true;
        }

        /// <summary>Nothing leaves the machine; the values stay in memory for the session.</summary>
        public static bool StoreStats()
        {
            SteamStandIn.RequireRunning();
            return true;
        }
    }
}
