using System;
using System.Reflection;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.Identity;
using UnityEngine;
using Xunit;

namespace Tests.Steam
{
    public class SteamStartTests
    {
        [Fact]
        public async Task HostBringsUpSteamAndTellsWhoseStoredSessionIsReusable()
        {
            const ulong steamId = 76561190000004242UL;
            // Sets the id that GetUsersSteamID_As_Ulong is expected to report below.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER_ID", steamId.ToString());
            try
            {
                // Starts from a clean engine loop, so QuitRequested reflects only this run.
                EngineLoop.Reset();
                // A new play session, as the engine begins one: SteamManager resets its own statics.
                typeof(SteamManager).GetMethod("InitOnPlayMode", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                new GameObject("SteamManager").AddComponent<SteamManager>();

                var identity = new SteamHostIdentity();
                // Stored user ids take the form "steam:" followed by the decimal Steam id. UidFor
                // maps 76561190000004242 to "steam:76561190000004242".
                var mine = new StoredSession { UserId = "steam:76561190000004242", RefreshToken = "refresh-1" };
                var other = new StoredSession { UserId = "steam:76561190000000002", RefreshToken = "refresh-2" };

                // Before Steam is up, nobody can say whose the stored session is.
                Assert.Equal(StoredSessionOwnership.Unknown, identity.ClassifyStoredSession(mine.UserId));

                // Steam must be up before a stored session can be classified as reusable or
                // belonging to another account.
                Assert.True(await identity.EnsureAvailableAsync());
                Assert.True(SteamManager.Initialized);
                Assert.False(EngineLoop.QuitRequested); // launched through Steam: no relaunch
                Assert.Equal(steamId, SteamManager.GetUsersSteamID_As_Ulong());
                Assert.Equal(mine.UserId, SteamHostIdentity.UidFor(SteamManager.GetUsersSteamID_As_Ulong()));
                Assert.Equal(StoredSessionOwnership.Reusable, identity.ClassifyStoredSession(mine.UserId));
                Assert.Equal(StoredSessionOwnership.OtherAccount, identity.ClassifyStoredSession(other.UserId));
            }
            finally
            {
                // Resets the loop and clears the variable, so later tests do not inherit this user
                // or a quit request.
                EngineLoop.Reset();
                Environment.SetEnvironmentVariable("STEAM_STANDIN_USER_ID", null);
            }
        }
    }
}
