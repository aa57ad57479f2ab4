// Stand-in for Twitch's sign-in (OAuth device code grant), served by the server stand-in under /twitch: the game
// asks for a device code (/twitch/oauth2/device), the user enters its user code with their Twitch login
// (/twitch/activate, form fields user_code and login), and the game's poll of /twitch/oauth2/token then gets an
// access token. linkTwitch reads the login back from that token, as the game's backend asks Twitch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    public sealed class Twitch
    {
        private const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";
        private const int CodeSeconds = 1800;
        private const int PollSeconds = 5;

        private sealed class Device
        {
            public string UserCode;
            public DateTimeOffset ExpiresAt;
            public string Login;
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();

        public Answer DeviceCode(Dictionary<string, string> form)
        {
            if (!form.TryGetValue("client_id", out string clientId) || clientId.Length == 0) return Error(400, "missing client id");
            string userCode = new string(Enumerable.Range(0, 8).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26))).ToArray());
            string deviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            lock (gate) devices[deviceCode] = new Device { UserCode = userCode, ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(CodeSeconds) };
            return Answer.Json(new JObject
            {
                ["device_code"] = deviceCode,
                ["expires_in"] = CodeSeconds,
                ["interval"] = PollSeconds,
                ["user_code"] = userCode,
                ["verification_uri"] = "https://www.twitch.tv/activate?device-code=" + userCode,
            });
        }

        /// <summary>The user enters the code shown by the game, signed in to Twitch as login.</summary>
        public Answer Activate(Dictionary<string, string> form)
        {
            form.TryGetValue("user_code", out string userCode);
            if (!form.TryGetValue("login", out string login) || login.Length == 0) return Error(400, "missing login");
            lock (gate)
            {
                Device device = devices.Values.FirstOrDefault(d => d.UserCode == userCode?.Trim().ToUpperInvariant() && d.ExpiresAt > DateTimeOffset.UtcNow);
                if (device == null) return Error(404, "invalid code");
                device.Login = login;
            }
            return Answer.Json(new JObject { ["login"] = login });
        }

        public Answer Token(Dictionary<string, string> form)
        {
            if (!form.TryGetValue("grant_type", out string grant) || grant != DeviceCodeGrant) return Error(400, "invalid grant type");
            form.TryGetValue("device_code", out string deviceCode);
            lock (gate)
            {
                if (deviceCode == null || !devices.TryGetValue(deviceCode, out Device device)) return Error(400, "invalid device code");
                if (device.ExpiresAt <= DateTimeOffset.UtcNow) return Error(400, "expired");
                if (device.Login == null) return Error(400, "authorization_pending");
                devices.Remove(deviceCode);
                string accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(15)).ToLowerInvariant();
                accessTokens[accessToken] = device.Login;
                return Answer.Json(new JObject
                {
                    ["access_token"] = accessToken,
                    ["expires_in"] = 14400,
                    ["refresh_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(25)).ToLowerInvariant(),
                    ["scope"] = new JArray(),
                    ["token_type"] = "bearer",
                });
            }
        }

        /// <summary>The Twitch login an access token was given to, or null.</summary>
        public string LoginOf(string accessToken)
        {
            lock (gate) return accessTokens.TryGetValue(accessToken, out string login) ? login : null;
        }

        private static Answer Error(int status, string message) =>
            Answer.Json(new JObject { ["status"] = status, ["message"] = message }, status);
    }
}
