using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Summary of the server's moderation screening for a request: number of attempts,
/// whether the reply was deflected, and the category names involved.
/// </summary>
[Serializable]
public class AIScreeningSummary
{
    public int attempts;
    public bool deflected;
    public System.Collections.Generic.List<string> categories;
}

/// <summary>
/// The server blocked the request outright. Thrown from
/// FirebaseFunctionsCommunicator.SendRequest; it is a NonRetryableRequestException
/// because a resend would reproduce the same block.
/// The marker travels as the message of the Firebase error envelope:
/// { "error": { "message": "content_blocked", "details": { "categories": [...], "tier": ... } } }.
/// </summary>
public class ContentBlockedException : NonRetryableRequestException
{
    public const string ErrorMessage = "content_blocked";

    /// <summary>Moderation category names that tripped the block.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Categories { get; }

    /// <summary>Which moderation tier tripped; empty when not reported.</summary>
    public string Tier { get; }

    public ContentBlockedException(System.Collections.Generic.IEnumerable<string> categories, string tier, string message = null)
        : base(message ?? ErrorMessage)
    {
        // Null becomes an empty list, and null or empty names are dropped, so Categories is never
        // null.
        Categories = (categories ?? System.Linq.Enumerable.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).ToList();
        // Normalized to empty so callers need no null check.
        Tier = tier ?? string.Empty;
    }

    /// <summary>
    /// Walks the exception chain — ContentBlockedException can surface as an inner
    /// exception of an aggregate or wrapping exception.
    /// </summary>
    public static bool TryUnwrap(Exception exception, out ContentBlockedException blocked)
    {
        blocked = null;
        if (exception == null) return false;
        switch (exception)
        {
            case ContentBlockedException cbe:
                blocked = cbe;
                return true;
            case AggregateException aggregate:
                // Flatten pulls in nested aggregates; the first blocked inner exception found
                // wins.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                    if (TryUnwrap(inner, out blocked)) return true;
                return false;
            default:
                // Recursion stops once InnerException is null.
                return TryUnwrap(exception.InnerException, out blocked);
        }
    }
}

/// <summary>
/// Interface for calling Firebase callable Cloud Functions.
/// </summary>
public interface IFunctionsCommunicator
{
    /// <summary>
    /// Call a Firebase callable function and deserialize the response.
    /// </summary>
    /// <typeparam name="T">Expected response type</typeparam>
    /// <param name="functionName">Function name (e.g., "environmentAICompletion")</param>
    /// <param name="callData">Parameters to send to the function</param>
    /// <returns>Deserialized response</returns>
    System.Threading.Tasks.Task<T> CallFunction<T>(string functionName, System.Collections.Generic.Dictionary<string, object> callData);
}
