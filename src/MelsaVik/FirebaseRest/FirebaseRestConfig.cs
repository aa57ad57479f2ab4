using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// The Firebase project the REST layer talks to, read from the project's google-services
    /// config (the same JSON the Firebase console hands out), and the endpoint URLs built from it:
    /// Realtime Database, Identity Toolkit / Secure Token, callable Functions and App Check.
    ///
    /// Keys read:
    /// <list type="bullet">
    /// <item><c>project_info.project_id</c>, <c>project_info.project_number</c>,
    /// <c>project_info.firebase_url</c> (database URL), <c>project_info.storage_bucket</c></item>
    /// <item><c>client[0].api_key[0].current_key</c> (web API key)</item>
    /// <item>optional <c>functions_region</c> (default us-central1)</item>
    /// <item>optional <c>emulators.auth</c>, <c>emulators.functions</c>, <c>emulators.storage</c>:
    /// "host:port" of a local emulator; when set, that service's URLs point there over http</item>
    /// <item>optional <c>app_check.apple_app_id</c>, <c>app_check.debug_token</c></item>
    /// </list>
    /// </summary>
    public sealed class FirebaseRestConfig
    {
        /// <summary>File name of the desktop config, looked up in StreamingAssets.</summary>
        public const string DefaultFileName = "google-services-desktop.json";

        public const string DefaultFunctionsRegion = "us-central1";

        private const string IdentityToolkitHost = "identitytoolkit.googleapis.com";
        private const string SecureTokenHost = "securetoken.googleapis.com";
        private const string AppCheckHost = "firebaseappcheck.googleapis.com";
        private const string StorageHost = "firebasestorage.googleapis.com";

        private static readonly object CacheGate = new object();
        private static FirebaseRestConfig cachedDefault;
        private static string cachedDefaultPath;

        public string ProjectId { get; private set; }
        public string ProjectNumber { get; private set; }
        public string DatabaseUrl { get; private set; }
        public string StorageBucket { get; private set; }
        public string ApiKey { get; private set; }
        public string FunctionsRegion { get; private set; } = DefaultFunctionsRegion;

        /// <summary>"host:port" of the Functions emulator, or null for production.</summary>
        public string FunctionsEmulatorHost { get; private set; }
        /// <summary>"host:port" of the Auth emulator, or null for production.</summary>
        public string AuthEmulatorHost { get; private set; }
        /// <summary>"host:port" of the Storage emulator, or null for production.</summary>
        public string StorageEmulatorHost { get; private set; }

        /// <summary>Firebase app id of the Apple build; App Check is only configured with one.</summary>
        public string AppleAppId { get; private set; }
        /// <summary>App Check debug token registered for this install, if any.</summary>
        public string AppCheckDebugToken { get; private set; }

        /// <summary>
        /// Base URL of the HTTP/callable functions; a function is <c>FunctionsBaseUrl + "/" + name</c>.
        /// </summary>
        public string FunctionsBaseUrl =>
            !string.IsNullOrEmpty(FunctionsEmulatorHost)
                ? $"http://{FunctionsEmulatorHost}/{ProjectId}/{FunctionsRegion}"
                : $"https://{FunctionsRegion}-{ProjectId}.cloudfunctions.net";

        /// <summary>Identity Toolkit v1 base (accounts:*), production or Auth emulator.</summary>
        public string IdentityToolkitBaseUrl => ServiceBase(AuthEmulatorHost, IdentityToolkitHost) + "/v1";

        /// <summary>Secure Token v1 base (token refresh), production or Auth emulator.</summary>
        public string SecureTokenBaseUrl => ServiceBase(AuthEmulatorHost, SecureTokenHost) + "/v1";

        private FirebaseRestConfig()
        {
        }

        /// <summary>
        /// The config shipped with the build: <see cref="DefaultFileName"/> in
        /// Application.streamingAssetsPath. Read once per path and cached. Throws when the file is
        /// missing or lacks a project id or database URL.
        /// </summary>
        public static FirebaseRestConfig CreateDefault()
        {
            string path = Path.Combine(Application.streamingAssetsPath, DefaultFileName);
            lock (CacheGate)
            {
                if (cachedDefault != null && cachedDefaultPath == path)
                    return cachedDefault;
            }

            if (!File.Exists(path))
                throw new InvalidOperationException($"Firebase config not found: {path}");

            FirebaseRestConfig config = Parse(File.ReadAllText(path));
            lock (CacheGate)
            {
                cachedDefault = config;
                cachedDefaultPath = path;
            }
            return config;
        }

        /// <summary>Parses google-services JSON text; throws on malformed JSON or a missing project.</summary>
        public static FirebaseRestConfig Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("Firebase config is empty.", nameof(json));

            JObject root = JObject.Parse(json);
            JObject projectInfo = root["project_info"] as JObject;

            var config = new FirebaseRestConfig
            {
                ProjectId = Str(projectInfo?["project_id"]),
                ProjectNumber = Str(projectInfo?["project_number"]),
                DatabaseUrl = Str(projectInfo?["firebase_url"])?.TrimEnd('/'),
                StorageBucket = Str(projectInfo?["storage_bucket"]),
            };

            if (string.IsNullOrEmpty(config.ProjectId))
                throw new FormatException("Firebase config has no project_info.project_id.");
            if (string.IsNullOrEmpty(config.DatabaseUrl))
                throw new FormatException("Firebase config has no project_info.firebase_url.");

            // The first client's first API key; every client of a project shares the web key.
            if (root["client"] is JArray clients && clients.Count > 0
                && clients[0]["api_key"] is JArray keys && keys.Count > 0)
                config.ApiKey = Str(keys[0]["current_key"]);

            string region = Str(root["functions_region"]);
            if (!string.IsNullOrEmpty(region)) config.FunctionsRegion = region;

            if (root["emulators"] is JObject emulators)
            {
                config.AuthEmulatorHost = HostOrNull(emulators["auth"]);
                config.FunctionsEmulatorHost = HostOrNull(emulators["functions"]);
                config.StorageEmulatorHost = HostOrNull(emulators["storage"]);
            }

            if (root["app_check"] is JObject appCheck)
            {
                config.AppleAppId = Str(appCheck["apple_app_id"]);
                config.AppCheckDebugToken = Str(appCheck["debug_token"]);
            }

            return config;
        }

        /// <summary>
        /// REST URL of a database path: <c>{DatabaseUrl}/{path}.json</c>, with the ID token as
        /// <c>auth</c> when there is one.
        /// </summary>
        public string BuildDatabaseUrl(string path, string idToken)
        {
            string trimmed = string.IsNullOrEmpty(path) ? string.Empty : path.Trim('/');
            string url = DatabaseUrl + "/" + trimmed + ".json";
            if (!string.IsNullOrEmpty(idToken))
                url += "?auth=" + Uri.EscapeDataString(idToken);
            return url;
        }

        public string BuildSignInWithCustomTokenUrl() =>
            IdentityToolkitBaseUrl + "/accounts:signInWithCustomToken?key=" + Uri.EscapeDataString(ApiKey ?? string.Empty);

        public string BuildSecureTokenUrl() =>
            SecureTokenBaseUrl + "/token?key=" + Uri.EscapeDataString(ApiKey ?? string.Empty);

        /// <summary>App Check exchange endpoint for the Apple app, e.g. method "exchangeDebugToken".</summary>
        public string BuildAppCheckUrl(string method) =>
            $"https://{AppCheckHost}/v1/projects/{ProjectId}/apps/{AppleAppId}:{method}";

        /// <summary>
        /// A Storage download URL rewritten to the Storage emulator when one is configured;
        /// anything else comes back unchanged.
        /// </summary>
        public string RouteToEmulators(string url)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(StorageEmulatorHost))
                return url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return url;
            if (!string.Equals(uri.Host, StorageHost, StringComparison.OrdinalIgnoreCase))
                return url;
            return "http://" + StorageEmulatorHost + uri.PathAndQuery;
        }

        private static string ServiceBase(string emulatorHost, string productionHost) =>
            string.IsNullOrEmpty(emulatorHost)
                ? "https://" + productionHost
                // The Auth emulator serves each Google API under its production host name.
                : "http://" + emulatorHost + "/" + productionHost;

        private static string HostOrNull(JToken token)
        {
            string host = Str(token);
            if (string.IsNullOrWhiteSpace(host)) return null;
            host = host.Trim();
            // Accept a full URL as well as bare "host:port".
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(7);
            else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(8);
            return host.TrimEnd('/');
        }

        private static string Str(JToken token) =>
            token == null || token.Type == JTokenType.Null ? null : token.ToString();
    }
}
