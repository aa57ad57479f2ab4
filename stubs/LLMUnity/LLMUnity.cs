// Stand-in for LLMUnity (local language model plug-in, 2.x API): no local model can be had or run here. No model
// file is ever downloaded (DownloadFile fails), an LLM never starts (Awake marks it failed), and an LLMCharacter's
// Chat answers null, the way the plug-in answers when its model is not running. The game's own fallback takes over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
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

    /// <summary>The local model server. It never starts here: starting marks it failed.</summary>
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
            started = false;
            failed = true;
            Debug.LogError(string.IsNullOrEmpty(model)
                ? "LLMUnity: no model provided."
                : $"LLMUnity: the local model '{model}' cannot be started: no local inference engine is available.");
        }

        public void Destroy()
        {
            started = false;
            failed = false;
        }
    }

    /// <summary>A character that chats through an LLM. The LLM never runs here, so Chat answers null.</summary>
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

        /// <summary>Nothing to warm up: there is no running model.</summary>
        public Task Warmup(EmptyCallback completionCallback = null)
        {
            completionCallback?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>The model is not running: no answer (null), and nothing is added to the chat.</summary>
        public Task<string> Chat(string query, Callback<string> callback = null, EmptyCallback completionCallback = null, bool addToHistory = true)
        {
            Debug.LogWarning("LLMUnity: the LLM is not running; no reply.");
            completionCallback?.Invoke();
            return Task.FromResult<string>(null);
        }
    }
}
