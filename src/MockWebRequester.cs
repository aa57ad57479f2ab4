using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Mock implementation of IWebRequester for testing FirebaseFunctionsCommunicator
/// auth wiring and retry logic without performing real HTTP requests.
///
/// Enqueue one or more WebRequestResult values to be returned by successive
/// PostAsync calls. Inspect the Calls list to verify what URL, payload, and auth
/// token were passed at each call site (including retries).
///
/// Usage:
///   var mock = new MockWebRequester();
///   mock.EnqueueResult(new WebRequestResult { IsSuccess = true, StatusCode = 200, Body = "{}" });
///   var communicator = new FirebaseFunctionsCommunicator(mock, () => Task.FromResult("token"), "http://localhost");
///   await communicator.CallFunction<MyResponse>("myFunction", callData);
///   Assert.AreEqual(1, mock.CallCount);
///   Assert.AreEqual("token", mock.Calls[0].AuthToken);
/// </summary>
public class MockWebRequester : IWebRequester
{
    public struct RequestRecord
    {
        public string Url;
        public string JsonBody;
        public string AuthToken;
        public int TimeoutSeconds;
    }

    private readonly Queue<WebRequestResult> resultQueue = new Queue<WebRequestResult>();

    public List<RequestRecord> Calls { get; } = new List<RequestRecord>();
    public int CallCount => Calls.Count;

    /// <summary>
    /// Enqueue a result to be returned by the next PostAsync call.
    /// </summary>
    public void EnqueueResult(WebRequestResult result)
    {
        resultQueue.Enqueue(result);
    }

    public Task<WebRequestResult> PostAsync(string url, string jsonBody, string authToken, int timeoutSeconds)
    {
        // Recorded before the queue check, so a call with no enqueued result still appears in
        // Calls.
        Calls.Add(new RequestRecord
        {
            Url = url,
            JsonBody = jsonBody,
            AuthToken = authToken,
            TimeoutSeconds = timeoutSeconds,
        });

        if (resultQueue.Count == 0)
        {
            // Thrown synchronously. The communicator's generic catch treats this as a transient
            // failure and retries it.
            throw new InvalidOperationException(
                "MockWebRequester: no result enqueued. Call EnqueueResult() before invoking PostAsync.");
        }

        // Results are consumed in FIFO order, one per attempt, so retry tests enqueue one result
        // for each expected attempt.
        return Task.FromResult(resultQueue.Dequeue());
    }
}
