using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using FirebaseServer;
using MelsaVik.FirebaseRest;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests.Server
{
    /// <summary>The game's own REST, stream, sign-in and functions clients against the server stand-in on loopback.</summary>
    public class ServerTests
    {
        private const ulong SteamId = 76561190000000001UL;

        /// <summary>The shipped config (Data/StreamingAssets), pointed at the test's port.</summary>
        private static string ShippedConfig(int port, [CallerFilePath] string thisFile = "")
        {
            // The repository root, from this source file's place (tests/Server/ServerTests.cs).
            string dir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)));
            Assert.NotNull(dir);
            string json = File.ReadAllText(Path.Combine(dir, "Data", "StreamingAssets", FirebaseRestConfig.DefaultFileName));
            return json.Replace("127.0.0.1:9400", "127.0.0.1:" + port);
        }

        private static async Task Until(Func<bool> condition, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                EngineLoop.Tick(0.02f);
                await Task.Delay(10);
            }
        }

        private static async Task<string> SteamLogin(HttpClient http, FirebaseRestConfig config, string ticketText)
        {
            // The Steam client's ticket, posted as the game posts it: lowercase hex.
            string hex = Convert.ToHexString(Encoding.UTF8.GetBytes(ticketText)).ToLowerInvariant();
            var body = new StringContent(new JObject { ["ticket"] = hex, ["appid"] = "1000001" }.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await http.PostAsync(config.FunctionsBaseUrl + "/steamLogin", body);
            if (!response.IsSuccessStatusCode) return null;
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["customToken"];
        }

        [Fact]
        public async Task RoomIsMadeHeardAndDeletedThroughTheServer()
        {
            EngineLoop.Reset();
            string oldAssets = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
            string assets = Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N"));
            FirebaseStreamClient stream = null;
            using (FirebaseServer.Server server = StandInServer.Start(0, TimeSpan.FromSeconds(1)))
            using (var http = new HttpClient())
            {
                try
                {
                    // The game reads its config from StreamingAssets, as shipped but on this test's port.
                    Directory.CreateDirectory(assets);
                    File.WriteAllText(Path.Combine(assets, FirebaseRestConfig.DefaultFileName), ShippedConfig(server.Port));
                    Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
                    FirebaseRestConfig config = FirebaseRestConfig.CreateDefault();

                    // Sign-in as the Steam handler does: steamLogin's custom token, exchanged for a session.
                    Assert.Null(await SteamLogin(http, config, "not-a-steam-ticket"));
                    string customToken = await SteamLogin(http, config, "steam-standin:" + SteamId);
                    var auth = new RestFirebaseAuthProvider(new IdentityToolkitAuthRestClient(config), new SystemClock());
                    await auth.SignInWithCustomTokenAsync(customToken);
                    Assert.Equal("steam:" + SteamId, auth.UserId);

                    // The host asks for a room code: a free code, reserved for this host.
                    var functions = new FirebaseFunctionsCommunicator(
                        new UnityWebRequester(), () => auth.GetIdTokenAsync(false), config.FunctionsBaseUrl, new[] { 100 });
                    var generated = await functions.CallFunction<Dictionary<string, object>>("GenerateRoomCode",
                        new Dictionary<string, object> { { "modelId", null }, { "turnCount", 6 }, { "appVersion", 1.0f } });
                    string code = (string)generated["roomCode"];
                    Assert.Matches("^[A-Z]{4}$", code);
                    Assert.Equal(auth.UserId, (string)server.Get("games/" + code + "/auth_owner"));

                    // The host opens the room and listens to it through the event stream.
                    var session = new FirebaseRestSession(null, null, () => auth.GetIdTokenAsync(false), config);
                    Dictionary<string, object> seen = null;
                    stream = session.OpenStream("games/" + code, snapshot => seen = snapshot);
                    await session.RestClient.PutAsync("games/" + code,
                        RoomSessionReset.Build(code, 6, "pack", auth.UserId, null), WriteDelivery.Durable);
                    await Until(() => seen != null && seen.ContainsKey("shared"), "the room to reach the host's stream");
                    Assert.IsType<long>(((JValue)server.Get("games/" + code + "/lastUpdated")).Value);

                    // A phone joins by writing its player entry into the database.
                    server.Put("games/" + code + "/players/p1",
                        JObject.FromObject(RoomSessionReset.BuildPlayerEntry("p1", "Ada", 1000L)));
                    await Until(() => seen != null && seen.TryGetValue("players", out object players)
                        && players is Dictionary<string, object> p && p.ContainsKey("p1"), "the phone's player to reach the host");
                    var ada = (Dictionary<string, object>)((Dictionary<string, object>)seen["players"])["p1"];
                    Assert.Equal("Ada", ada["playerName"]);

                    // The host deletes the room; it is gone from the database and from the host's view.
                    var deleted = await functions.CallFunction<Dictionary<string, object>>("DeleteRoom",
                        new Dictionary<string, object> { { "roomCode", code } });
                    Assert.Equal(true, deleted["success"]);
                    Assert.Null(server.Get("games/" + code));
                    await Until(() => seen == null || seen.Count == 0, "the deletion to reach the host");
                }
                finally
                {
                    stream?.Stop();
                    Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", oldAssets);
                    EngineLoop.Reset();
                    try { Directory.Delete(assets, true); } catch (IOException) { }
                }
            }
        }
    }
}
