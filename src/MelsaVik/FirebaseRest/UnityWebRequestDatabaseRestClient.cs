/*
 * Performs Realtime Database REST calls through UnityWebRequest. Each public method builds a URL
 * from the config and an ID token fetched for that call. SendAsync then waits on the shared
 * StreamConnectGate, sends the request with an optional JSON body, and polls until it is done. It
 * either returns the response text or logs the failure and throws FirebaseDatabaseRestException.
 * PATCH and DELETE are sent as POST with an X-HTTP-Method-Override header. Push generates the
 * child key on the client and writes the value with PUT.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace MelsaVik.FirebaseRest
{
    public sealed class UnityWebRequestDatabaseRestClient : IFirebaseDatabaseRestClient
    {
        /// <summary>
        /// Applied as UnityWebRequest.timeout, in seconds, for each whole request.
        /// </summary>
        private const int TimeoutSeconds = 30;

        private readonly FirebaseRestConfig config;
        /// <summary>
        /// Called once per request, before the URL is built, so each call uses whatever token the
        /// provider returns at that moment.
        /// </summary>
        private readonly Func<Task<string>> idTokenProvider;

        public UnityWebRequestDatabaseRestClient(FirebaseRestConfig config, Func<Task<string>> idTokenProvider)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.idTokenProvider = idTokenProvider ?? throw new ArgumentNullException(nameof(idTokenProvider));
        }

        public async Task<object> GetAsync(string path, CancellationToken cancellationToken = default)
        {
            string url = await BuildUrl(path);
            string json = await SendAsync("GET", url, null, cancellationToken);
            // The response text is parsed by FirebaseRestJson before it is returned.
            return FirebaseRestJson.Parse(json);
        }

        public async Task PutAsync(string path, object value, WriteDelivery delivery = WriteDelivery.BestEffort, CancellationToken cancellationToken = default)
        {
            string url = await BuildUrl(path);
            await SendAsync("PUT", url, FirebaseRestJson.Serialize(value), cancellationToken);
        }

        public async Task PatchAsync(string path, IDictionary<string, object> updates, WriteDelivery delivery = WriteDelivery.BestEffort, CancellationToken cancellationToken = default)
        {
            string url = await BuildUrl(path);
            // PATCH rides as POST + X-HTTP-Method-Override=PATCH.
            await SendAsync("POST", url, FirebaseRestJson.Serialize(updates), cancellationToken, "PATCH");
        }

        public async Task DeleteAsync(string path, WriteDelivery delivery = WriteDelivery.BestEffort, CancellationToken cancellationToken = default)
        {
            string url = await BuildUrl(path);
            // DELETE rides as POST + X-HTTP-Method-Override=DELETE.
            await SendAsync("POST", url, null, cancellationToken, "DELETE");
        }

        public async Task<string> PushAsync(string path, object value, CancellationToken cancellationToken = default)
        {
            // The key is made locally, so the caller gets the id without reading the response. For
            // example, path "rooms/" becomes "rooms/<id>", and an empty path writes to "<id>" at
            // the root.
            string pushId = FirebasePushId.Generate();
            string childPath = string.IsNullOrEmpty(path) ? pushId : path.TrimEnd('/') + "/" + pushId;
            await PutAsync(childPath, value, WriteDelivery.BestEffort, cancellationToken);
            return pushId;
        }

        private async Task<string> BuildUrl(string path)
        {
            string token = await idTokenProvider();
            return config.BuildDatabaseUrl(path, token);
        }

        private async Task<string> SendAsync(string method, string url, string jsonBody, CancellationToken cancellationToken, string overrideMethod = null)
        {
            // Waits while a stream-connect window is open. It also records when this request was
            // sent, so a stream connecting soon after waits out the rest of the head start.
            await StreamConnectGate.Shared.BeforeRequestAsync(cancellationToken);
            using (UnityWebRequest request = new UnityWebRequest(url, method))
            {
                // GET and DELETE pass a null body, so no upload handler or Content-Type header is
                // set for them.
                if (jsonBody != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                    request.SetRequestHeader("Content-Type", "application/json");
                }

                if (overrideMethod != null)
                {
                    request.SetRequestHeader("X-HTTP-Method-Override", overrideMethod);
                }

                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = TimeoutSeconds;

                UnityWebRequestAsyncOperation op = request.SendWebRequest();
                while (!op.isDone)
                {
                    // The request is aborted first, and then OperationCanceledException is thrown.
                    // The using block disposes the request either way.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    await Task.Yield();
                }

                // Any result other than Success throws, including HTTP error statuses. The
                // exception carries responseCode.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    string wireMethod = overrideMethod ?? method;
                    // The query string is dropped so that the log line shows only the path.
                    string safeUrl = url.Split('?')[0];
                    string respBody = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
                    Debug.LogError($"[RestDb] {wireMethod} {safeUrl} FAILED -> HTTP {request.responseCode} {request.result} body={Truncate(jsonBody)} resp={Truncate(respBody)}");
                    throw new FirebaseDatabaseRestException(
                        $"RTDB {wireMethod} failed: {request.result} (HTTP {request.responseCode}) {request.error} — {respBody}",
                        request.responseCode);
                }

                return request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
            }
        }

        private static string Truncate(string s)
        {
            if (string.IsNullOrEmpty(s)) return "<none>";
            return s.Length > 600 ? s.Substring(0, 600) + "…" : s;
        }
    }
}
