// Stand-in for the game's server: the sign-in token exchange (custom tokens minted by steamLogin,
// Identity Toolkit signInWithCustomToken, Secure Token refresh). Tokens are unsigned JWT-shaped strings.
// Refresh tokens are kept in a file (one "token uid" line each), so they stay valid across starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    public sealed class Tokens
    {
        public const int IdTokenSeconds = 3600;

        private readonly object gate = new object();
        private readonly Dictionary<string, string> customTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, (string Uid, long Exp)> idTokens = new Dictionary<string, (string, long)>();
        private readonly string projectId;
        private readonly string refreshTokenFile;

        public Tokens(string projectId, string refreshTokenFile)
        {
            this.projectId = projectId;
            this.refreshTokenFile = refreshTokenFile;
            if (File.Exists(refreshTokenFile))
            {
                foreach (string line in File.ReadAllLines(refreshTokenFile))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length == 2) refreshTokens[parts[0]] = parts[1];
                }
            }
        }

        /// <summary>A custom token for uid, as a backend function mints it; usable once.</summary>
        public string MintCustomToken(string uid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string token = Jwt(new JObject
            {
                ["iss"] = "standin-functions@" + projectId,
                ["sub"] = "standin-functions@" + projectId,
                ["aud"] = "https://identitytoolkit.googleapis.com/google.identity.identitytoolkit.v1.IdentityToolkit",
                ["uid"] = uid,
                ["iat"] = now,
                ["exp"] = now + IdTokenSeconds,
                ["jti"] = RandomText(12),
            });
            lock (gate) customTokens[token] = uid;
            return token;
        }

        /// <summary>The uid of a custom token this server minted (spent on use), or null.</summary>
        public string RedeemCustomToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate)
            {
                if (!customTokens.TryGetValue(token, out string uid)) return null;
                customTokens.Remove(token);
                return uid;
            }
        }

        public string NewRefreshToken(string uid)
        {
            string token = RandomText(48);
            lock (gate)
            {
                refreshTokens[token] = uid;
                File.AppendAllText(refreshTokenFile, token + " " + uid + "\n");
            }
            return token;
        }

        public string UidOfRefreshToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate) return refreshTokens.TryGetValue(token, out string uid) ? uid : null;
        }

        public string NewIdToken(string uid)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long exp = now + IdTokenSeconds;
            string token = Jwt(new JObject
            {
                ["iss"] = "https://securetoken.google.com/" + projectId,
                ["aud"] = projectId,
                ["auth_time"] = now,
                ["user_id"] = uid,
                ["sub"] = uid,
                ["iat"] = now,
                ["exp"] = exp,
                ["firebase"] = new JObject { ["identities"] = new JObject(), ["sign_in_provider"] = "custom" },
            }, RandomText(16));
            lock (gate) idTokens[token] = (uid, exp);
            return token;
        }

        /// <summary>The uid of an ID token this server issued and that has not expired, or null.</summary>
        public string UidOfIdToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate)
            {
                if (!idTokens.TryGetValue(token, out var entry)) return null;
                return entry.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? entry.Uid : null;
            }
        }

        private static string Jwt(JObject payload, string tag = "")
        {
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}"));
            string body = Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            // No signature: the last part only tells tokens made in the same second apart.
            return header + "." + body + "." + tag;
        }

        private static string RandomText(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
