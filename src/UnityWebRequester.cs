using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Production implementation of IWebRequester that uses UnityWebRequest
/// to make real HTTP POST requests to Firebase callable Cloud Functions.
/// </summary>
public class UnityWebRequester : IWebRequester
{
    public Task<WebRequestResult> PostAsync(string url, string jsonBody, string authToken, int timeoutSeconds)
    {
        return SendPostAsync(url, "application/json", jsonBody, timeoutSeconds, CancellationToken.None, authToken);
    }

    /// <summary>
    /// Awaits a UnityWebRequest without a main-thread spin-wait, so cancellation
    /// (caller-side timeout) can fire while the request is still in flight — the
    /// request is aborted and the token released.
    /// </summary>
    public static async Task<WebRequestResult> SendPostAsync(
        string url, string contentType, string body, int timeoutSeconds, CancellationToken cancellationToken,
        string authToken = null)
    {
        // Checked first so an already-cancelled token never starts a request.
        cancellationToken.ThrowIfCancellationRequested();
        using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", contentType);
            // With no token, the Authorization header is omitted entirely.
            if (authToken != null)
                request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = timeoutSeconds;

            var completed = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() =>
            {
                // Only the awaited task is released here; the request is aborted after the await,
                // back on the calling thread, whichever signal fires first.
                completed.TrySetResult(true);
            }))
            {
                request.SendWebRequest().completed += _ => completed.TrySetResult(true);
                // The awaited task is completed from the request's completed event, not by polling
                // each frame.
                await completed.Task;
            }

            // Checked again after the await, so a cancelled request throws rather than returning a
            // partial result.
            if (cancellationToken.IsCancellationRequested)
                request.Abort();
            cancellationToken.ThrowIfCancellationRequested();
            return new WebRequestResult
            {
                IsSuccess = request.result == UnityWebRequest.Result.Success,
                StatusCode = request.responseCode,
                Body = request.downloadHandler?.text,
                Error = request.error,
                IsConnectionError = request.result == UnityWebRequest.Result.ConnectionError
            };
        }
    }
}
