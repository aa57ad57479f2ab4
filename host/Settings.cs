// The start's settings: the game's data folders and the game server's stand-in, read from the Firebase config
// that ships with the game's data (Data/StreamingAssets/google-services-desktop.json points at 127.0.0.1).
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Host
{
    public static class Settings
    {
        /// <summary>Points the engine's data folders at the game data shipped beside the program, unless set already.</summary>
        public static void Apply()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            Default("UNITY_DATA_PATH", data);
            Default("UNITY_STREAMING_ASSETS_PATH", Path.Combine(data, "StreamingAssets"));
        }

        /// <summary>Starts the game server's stand-in on the loopback port that the shipped Firebase config names,
        /// and points Twitch's host at it.</summary>
        public static IDisposable StartServer()
        {
            string config = Path.Combine(Application.streamingAssetsPath, "google-services-desktop.json");
            var databaseUrl = new Uri((string)JObject.Parse(File.ReadAllText(config))["project_info"]["firebase_url"]);
            var server = FirebaseServer.StandInServer.Start(databaseUrl.Port);
            // The game's Twitch sign-in goes to the stand-in's Twitch beside the server.
            Default("UNITY_WEB_REQUEST_HOSTS", "id.twitch.tv=" + server.BaseUrl + "/twitch");
            return server;
        }

        static void Default(string name, string value)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
