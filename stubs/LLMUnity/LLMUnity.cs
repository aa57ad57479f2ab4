// Stand-in for LLMUnity (local language model plug-in, 2.x API): no model weights can be had or run here. No model
// file is ever downloaded (DownloadFile fails); an LLM starts when its model file exists and fails when it is missing;
// an LLMCharacter's Chat answers with text made from its chat's own words (the server stand-in's ReplyComposer),
// streamed through its callback, or null, the way the plug-in answers, when its LLM is not running.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FirebaseServer;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LLMUnity
{
    public delegate void Callback<T>(T message);

    public delegate void EmptyCallback();

    public struct ChatMessage
    {
        public string role;
        public string content;
    }

    /// <summary>A model the manager knows of.</summary>
    public class ModelEntry
    {
        public string filename;
        public string path;
        public bool lora;
        public string label;
        public string url;

        public ModelEntry(string path, bool lora = false, string label = null, string url = null)
        {
            this.path = path;
            this.lora = lora;
            this.label = label ?? Path.GetFileName(path);
            this.url = url;
            filename = Path.GetFileName(path);
        }
    }

    public class LLMManager
    {
        public static List<ModelEntry> modelEntries = new List<ModelEntry>();
        public static float downloadProgress = 1f;
    }

    public static class LLMUnitySetup
    {
        /// <summary>Where a downloaded model is kept: a folder under the persistent data path.</summary>
        public static string GetDownloadAssetPath(string relPath = "")
        {
            string folder = Path.Combine(Application.persistentDataPath, "LLMUnity");
            return string.IsNullOrEmpty(relPath) ? folder : Path.Combine(folder, relPath);
        }

        /// <summary>Model files come only from outside hosts, which are not reachable here: the download fails.</summary>
        public static Task DownloadFile(string fileUrl, string savePath, bool overwrite = false,
            Callback<string> callback = null, Callback<float> progressCallback = null)
        {
            Debug.LogError($"LLMUnity: cannot download {fileUrl}: model downloads are not available.");
            return Task.FromException(new IOException($"Model download is not available: {fileUrl}"));
        }
    }

    /// <summary>The local model server: it starts when its model file exists, and fails otherwise.</summary>
    public class LLM : MonoBehaviour
    {
        public bool started;
        public bool failed;
        public string model = "";
        public int contextSize = 8192;
        public int batchSize = 512;

        public static string GetLLMManagerAsset(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path)) return path;
            return Path.Combine(Application.streamingAssetsPath, path);
        }

        /// <summary>No model setup is pending (nothing to download), so setup has not failed.</summary>
        public static Task<bool> WaitUntilModelSetup(Callback<float> downloadProgressCallback = null)
        {
            downloadProgressCallback?.Invoke(1f);
            return Task.FromResult(true);
        }

        public void SetModel(string path)
        {
            model = path ?? "";
        }

        public void Awake()
        {
            if (!enabled) return;
            started = !string.IsNullOrEmpty(model) && File.Exists(GetLLMManagerAsset(model));
            failed = !started;
            if (started) Debug.Log($"LLMUnity: local model '{model}' started.");
            else Debug.LogError(string.IsNullOrEmpty(model)
                ? "LLMUnity: no model provided."
                : $"LLMUnity: the local model '{model}' cannot be started: the model file is missing.");
        }

        public void Destroy()
        {
            started = false;
            failed = false;
        }
    }

    /// <summary>A character that chats through an LLM (the scene's LLM when none is set).</summary>
    public class LLMCharacter : MonoBehaviour
    {
        public LLM llm;
        public bool cachePrompt;
        public string prompt = "";
        public string playerName = "user";
        public string AIName = "assistant";
        public List<ChatMessage> chat = new List<ChatMessage>();

        public void SetPrompt(string newPrompt, bool clearChat = true)
        {
            prompt = newPrompt ?? "";
            if (clearChat)
            {
                chat.Clear();
            }

            ChatMessage system = new ChatMessage { role = "system", content = prompt };
            if (chat.Count > 0 && chat[0].role == "system") chat[0] = system;
            else chat.Insert(0, system);
        }

        public void AddPlayerMessage(string content)
        {
            chat.Add(new ChatMessage { role = playerName, content = content });
        }

        public void AddAIMessage(string content)
        {
            chat.Add(new ChatMessage { role = AIName, content = content });
        }

        /// <summary>Nothing to warm up: no model weights run here.</summary>
        public Task Warmup(EmptyCallback completionCallback = null)
        {
            completionCallback?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>A reply made from the chat's and the query's words, streamed word by word; null (nothing added
        /// to the chat) when the LLM is not running.</summary>
        public Task<string> Chat(string query, Callback<string> callback = null, EmptyCallback completionCallback = null, bool addToHistory = true)
        {
            LLM server = llm != null ? llm : FindObjectOfType<LLM>();
            if (server == null || !server.started)
            {
                Debug.LogWarning("LLMUnity: the LLM is not running; no reply.");
                completionCallback?.Invoke();
                return Task.FromResult<string>(null);
            }

            var messages = new JArray();
            foreach (ChatMessage message in chat) messages.Add(new JObject { ["role"] = message.role, ["content"] = message.content });
            messages.Add(new JObject { ["role"] = playerName, ["content"] = query });
            string reply = new ReplyComposer(new JObject { ["messages"] = messages }, new System.Random()).Sentences(2);
            string[] words = reply.Split(' ');
            for (int i = 1; callback != null && i <= words.Length; i++) callback(string.Join(" ", words, 0, i));
            if (addToHistory)
            {
                AddPlayerMessage(query);
                AddAIMessage(reply);
            }
            completionCallback?.Invoke();
            return Task.FromResult(reply);
        }
    }
}
