// Stand-in for the Unity engine: UnityEngine.Networking.UnityWebRequest, handed on to HttpClient (a real request to the URL given).
// Setting: UNITY_WEB_REQUEST_HOSTS ("host=base URL;..."): a request to a named host goes to its base URL instead,
// path and query kept (host/ points Twitch's id.twitch.tv at the server stand-in's Twitch).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private readonly object gate = new object();
        private CancellationTokenSource abortSource;
        private UnityWebRequestAsyncOperation operation;
        private bool aborted;
        private bool timedOut;
        private bool disposed;
        private long responseCodeValue;
        private Result resultValue = Result.InProgress;
        private string errorValue;
        private volatile bool done;
        private long downloaded;
        private long uploaded;
        private long contentLength = -1;

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(Uri uri) : this() { this.url = uri?.AbsoluteUri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) : this(uri?.AbsoluteUri, method) { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => string.IsNullOrEmpty(url) ? null : new Uri(url); set => url = value?.AbsoluteUri; }
        public string method { get; set; }
        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        /// <summary>
        /// This stub stores the value but never uses it; BuildMessage always turns Expect:
        /// 100-continue off. In Unity, true (the default) sends that header.
        /// </summary>
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public long responseCode => Interlocked.Read(ref responseCodeValue);
        public Result result { get { lock (gate) return resultValue; } }
        public string error { get { lock (gate) return errorValue; } }
        public bool isDone => operation != null && operation.isDone;
        public bool isModifiable => operation == null;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref downloaded);
        /// <summary>
        /// This count is set to the full body length when the message is built, before any byte is
        /// sent. Unity counts bytes as they are actually sent.
        /// </summary>
        public ulong uploadedBytes => (ulong)Interlocked.Read(ref uploaded);
        public float downloadProgress
        {
            get
            {
                if (done) return 1f;
                long total = Interlocked.Read(ref contentLength);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref downloaded) / total) : (operation == null ? -1f : 0f);
            }
        }
        /// <summary>
        /// Unity reports partial upload progress while the body is being sent. This stub only ever
        /// gives -1 before sending, 0 while in flight and 1 when done.
        /// </summary>
        public float uploadProgress => done ? 1f : (operation == null ? -1f : 0f);

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri?.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Delete(Uri uri) => Delete(uri?.AbsoluteUri);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) =>
            Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData ?? string.Empty));

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(string.IsNullOrEmpty(postData) ? null : System.Text.Encoding.UTF8.GetBytes(postData));
            upload.contentType = contentType;
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a request header with a null value");
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name)
        {
            lock (gate)
                return responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (gate)
                return responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its data cannot be altered");
            operation = new UnityWebRequestAsyncOperation(this);
            abortSource = new CancellationTokenSource();
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri target))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host");
                return operation;
            }
            _ = Task.Run(() => RunAsync(HostSetting(target)));
            return operation;
        }

        private static Uri HostSetting(Uri target)
        {
            foreach (string pair in (Environment.GetEnvironmentVariable("UNITY_WEB_REQUEST_HOSTS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0].Trim(), target.Host, StringComparison.OrdinalIgnoreCase))
                    return new Uri(parts[1].Trim().TrimEnd('/') + target.PathAndQuery);
            }
            return target;
        }

        public void Abort()
        {
            lock (gate)
            {
                if (done || operation == null) return;
                aborted = true;
            }
            try { abortSource?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        private async Task RunAsync(Uri target)
        {
            CancellationToken token = abortSource.Token;
            if (timeout > 0)
            {
                var timer = new Timer(_ =>
                {
                    lock (gate) { if (done) return; timedOut = true; }
                    try { abortSource.Cancel(); } catch (ObjectDisposedException) { }
                }, null, TimeSpan.FromSeconds(timeout), Timeout.InfiniteTimeSpan);
                token.Register(() => timer.Dispose());
            }

            if (target.IsFile)
            {
                await RunFileAsync(target);
                return;
            }

            try
            {
                using (HttpRequestMessage message = BuildMessage(target))
                using (HttpResponseMessage response = await HttpClientPool.For(redirectLimit)
                           .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    lock (gate) responseHeaders = headers;
                    long? length = response.Content.Headers.ContentLength;
                    if (length.HasValue) Interlocked.Exchange(ref contentLength, length.Value);
                    Interlocked.Exchange(ref responseCodeValue, (long)response.StatusCode);
                    downloadHandler?.OnResponseStarted(this, length.HasValue ? (ulong)length.Value : 0UL, length.HasValue);

                    bool stoppedByHandler = false;
                    if (downloadHandler != null && message.Method != HttpMethod.Head)
                    {
                        using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                        {
                            byte[] buffer = downloadHandler.ReceiveBuffer ?? new byte[16 * 1024];
                            while (true)
                            {
                                int n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                                if (n <= 0) break;
                                Interlocked.Add(ref downloaded, n);
                                if (!downloadHandler.OnReceive(buffer, n))
                                {
                                    stoppedByHandler = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (stoppedByHandler)
                    {
                        Finish(Result.DataProcessingError, "Request aborted");
                        return;
                    }
                    downloadHandler?.OnComplete();
                    int code = (int)response.StatusCode;
                    if (code >= 400)
                        Finish(Result.ProtocolError, $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}");
                    else
                        Finish(Result.Success, null);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
            {
                bool wasTimeout;
                lock (gate) wasTimeout = timedOut && !aborted;
                Finish(Result.ConnectionError, wasTimeout ? "Request timeout" : "Request aborted");
            }
            catch (HttpRequestException ex)
            {
                string message = ex.InnerException is System.Net.Sockets.SocketException se &&
                                 se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                if (ex.Message.Contains("redirect", StringComparison.OrdinalIgnoreCase)) message = "Redirect limit exceeded";
                Finish(Result.ConnectionError, message);
            }
            catch (Exception ex)
            {
                Finish(Result.ConnectionError, ex.Message);
            }
        }

        private async Task RunFileAsync(Uri target)
        {
            try
            {
                byte[] bytes = await System.IO.File.ReadAllBytesAsync(target.LocalPath).ConfigureAwait(false);
                Interlocked.Exchange(ref contentLength, bytes.Length);
                Interlocked.Exchange(ref responseCodeValue, 200);
                Interlocked.Exchange(ref downloaded, bytes.Length);
                if (downloadHandler != null)
                {
                    downloadHandler.OnResponseStarted(this, (ulong)bytes.Length, true);
                    if (bytes.Length > 0 && !downloadHandler.OnReceive(bytes, bytes.Length))
                    {
                        Finish(Result.DataProcessingError, "Request aborted");
                        return;
                    }
                    downloadHandler.OnComplete();
                }
                Finish(Result.Success, null);
            }
            catch (Exception)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host");
            }
        }

        private HttpRequestMessage BuildMessage(Uri target)
        {
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), target);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                Interlocked.Exchange(ref uploaded, body.Length);
                string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var h in requestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            message.Headers.ExpectContinue = false;
            return message;
        }

        private void Finish(Result outcome, string errorText)
        {
            lock (gate)
            {
                if (done) return;
                resultValue = outcome;
                errorValue = errorText;
                done = true;
            }
            try { abortSource?.Cancel(); } catch (ObjectDisposedException) { }
            operation?.Finish();
        }

        private static class HttpClientPool
        {
            private static readonly Dictionary<int, HttpClient> clients = new Dictionary<int, HttpClient>();

            public static HttpClient For(int redirectLimit)
            {
                lock (clients)
                {
                    if (!clients.TryGetValue(redirectLimit, out HttpClient client))
                    {
                        var handler = new SocketsHttpHandler
                        {
                            AllowAutoRedirect = redirectLimit > 0,
                            MaxAutomaticRedirections = Math.Max(1, redirectLimit),
                            UseCookies = false,
                            AutomaticDecompression = System.Net.DecompressionMethods.All
                        };
                        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                        clients[redirectLimit] = client;
                    }
                    return client;
                }
            }
        }
    }
}
