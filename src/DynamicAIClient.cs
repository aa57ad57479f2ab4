using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// Generic client for NPC-driven GPT calls. Each instance is scoped to a single AI role:
/// the system prompt and JSON response schema are supplied once (via Prepare); SendUserMessage
/// then fires a structured completion (with the responseSchema constraint) and stores the
/// parsed reply in Response once the model answers.
/// </summary>
public class DynamicAIClient<TResponse> where TResponse : class
{
    public const string FunctionName = "dynamicStructuredAICompletion";

    private readonly IFunctionsCommunicator functionsCommunicator;

    private string systemPrompt;
    private Dictionary<string, object> responseSchema;
    private bool messageSent;

    /// <summary>Parsed response from the most recent call. null if the call failed.</summary>
    public TResponse Response { get; private set; }

    /// <summary>True once the in-flight call has resolved (success or failure).</summary>
    public bool IsResolved { get; private set; }

    public DynamicAIClient(IFunctionsCommunicator functionsCommunicator)
    {
        this.functionsCommunicator = functionsCommunicator;
    }

    /// <summary>
    /// Set the role-specific system prompt and JSON response schema. Call once per instance,
    /// before SendUserMessage. The schema is attached to every structured completion request.
    /// </summary>
    public void Prepare(string backgroundPrompt, Dictionary<string, object> schema)
    {
        // Null is stored as empty so the system message always carries a string content.
        systemPrompt = backgroundPrompt ?? string.Empty;
        responseSchema = schema;
        // Re-preparing clears the previous result and re-arms SendUserMessage, so one instance can
        // be reused for a fresh turn.
        Response = default;
        IsResolved = false;
        messageSent = false;
    }

    /// <summary>
    /// Send the user turn (optionally with an image data URI) to the prepared role via the
    /// dynamicStructuredAICompletion cloud function and populate Response. Fire-and-forget:
    /// callers poll IsResolved and read Response.
    /// </summary>
    public async void SendUserMessage(string userMessage, string imageDataUri = null)
    {
        // Only one send per Prepare; a second call would race the first over Response and
        // IsResolved.
        if (messageSent)
        {
            Debug.LogWarning($"[DynamicAI:{typeof(TResponse).Name}] SendUserMessage called twice; ignoring");
            return;
        }
        messageSent = true;

        if (functionsCommunicator == null)
        {
            // Resolves immediately so pollers waiting on IsResolved do not hang forever.
            Debug.LogWarning($"[DynamicAI:{typeof(TResponse).Name}] No functions communicator; resolving with no response");
            IsResolved = true;
            return;
        }

        try
        {
            object userContent;
            if (!string.IsNullOrEmpty(imageDataUri))
            {
                // With an image the user content becomes a two-part array (text then image_url);
                // without one it stays a plain string.
                userContent = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "type", "text" }, { "text", userMessage ?? string.Empty } },
                    new Dictionary<string, object>
                    {
                        { "type", "image_url" },
                        { "image_url", new Dictionary<string, object> { { "url", imageDataUri } } }
                    }
                };
            }
            else
            {
                userContent = userMessage ?? string.Empty;
            }

            var callData = new Dictionary<string, object>
            {
                { "model", "gpt-4.1" },
                { "temperature", 0.8 },
                { "messages", new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object> { { "role", "system" }, { "content", systemPrompt } },
                        new Dictionary<string, object> { { "role", "user" }, { "content", userContent } }
                    }
                },
                { "responseSchema", responseSchema }
            };

            Debug.Log($"[DynamicAI:{typeof(TResponse).Name}] Calling dynamicStructuredAICompletion: \"{userMessage}\"");
            // async void: any exception not caught below would escape to the synchronization
            // context, so every failure path must stay inside this try.
            var result = await functionsCommunicator.CallFunction<DynamicAIFunctionResult>(FunctionName, callData);
            // A missing envelope or missing "response" field leaves Response null, the same as a
            // failed call.
            Response = result?.response;
            Debug.Log($"[DynamicAI:{typeof(TResponse).Name}] Resolved (response {(Response != null ? "ok" : "null")})");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[DynamicAI:{typeof(TResponse).Name}] Call failed: {ex.Message}");
            Response = null;
        }
        finally
        {
            // Set in finally so IsResolved flips on success, failure and exception alike.
            IsResolved = true;
        }
    }

    [Serializable]
    private class DynamicAIFunctionResult
    {
        public TResponse response;
    }
}
