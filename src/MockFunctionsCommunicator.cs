using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Mock implementation of IFunctionsCommunicator for testing.
/// Returns pre-enqueued responses.
/// </summary>
public class MockFunctionsCommunicator : IFunctionsCommunicator
{
    private readonly Queue<(string json, Type type)> responseQueue = new Queue<(string, Type)>();
    private Exception nextException;

    public struct FunctionCall
    {
        public string FunctionName;
        public Dictionary<string, object> CallData;
    }
    public List<FunctionCall> Calls { get; } = new List<FunctionCall>();

    public int CallCount => Calls.Count;

    /// <summary>
    /// Enqueue a response to be returned by the next CallFunction call.
    /// Serializes the response to JSON and deserializes to the target type.
    /// </summary>
    public void EnqueueResponse<T>(T response)
    {
        string json = JsonConvert.SerializeObject(response);
        responseQueue.Enqueue((json, typeof(T)));
    }

    /// <summary>
    /// Set an exception to be thrown on the next CallFunction call.
    /// </summary>
    public void SetNextException(Exception exception)
    {
        nextException = exception;
    }

    public Task<T> CallFunction<T>(string functionName, Dictionary<string, object> callData)
    {
        // Every call is recorded before anything is thrown, so failed calls still show up in
        // Calls.
        Calls.Add(new FunctionCall { FunctionName = functionName, CallData = callData });

        if (nextException != null)
        {
            var ex = nextException;
            // A queued exception is used only once, and it preempts a queued response without
            // consuming it.
            nextException = null;
            // Throws synchronously rather than returning a faulted task, so the caller sees the
            // exception at the call site.
            throw ex;
        }

        if (responseQueue.Count == 0)
        {
            throw new InvalidOperationException(
                $"MockFunctionsCommunicator: no response enqueued for '{functionName}'. " +
                $"Call EnqueueResponse<T>() before invoking CallFunction.");
        }

        // The stored type is ignored; the JSON is deserialized to whatever T this call requests.
        var (json, _) = responseQueue.Dequeue();
        return Task.FromResult(JsonConvert.DeserializeObject<T>(json));
    }
}
