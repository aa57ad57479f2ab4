// Stand-in for the Unity engine: SceneManager, Scene and LoadSceneMode (scenes are built by builders host/ registers by name).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }
    public enum LocalPhysicsMode { None, Physics2D, Physics3D }

    public partial struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    /// <summary>The engine's record of one loaded (or once loaded) scene.</summary>
    internal sealed class SceneData
    {
        internal int Handle;
        internal string Name;
        internal string Path;
        internal int BuildIndex;
        internal bool IsLoaded;
        internal bool IsDontDestroyOnLoad;
        internal Scene AsScene() => new Scene(Handle);
    }

    [Serializable]
    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        internal SceneData Data => SceneManager.Lookup(m_Handle);

        public int handle => m_Handle;
        public string name { get => Data?.Name; set { if (Data != null) Data.Name = value; } }
        public string path => Data?.Path ?? "";
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.IsLoaded ?? false;
        public bool isDirty => false;
        public bool isSubScene { get => false; set { } }
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            SceneData d = Data;
            if (d == null || !d.IsLoaded) return Array.Empty<GameObject>();
            return World.GameObjects.Where(go => !go.m_Destroyed && go.transform.parent == null && go.m_Scene == d).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public partial class SceneManager
    {
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<KeyValuePair<string, Action<Scene>>> s_Builders = new List<KeyValuePair<string, Action<Scene>>>();
        private static int s_NextHandle = 1;
        private static SceneData s_Active;
        private static SceneData s_Building;
        private static SceneData s_DontDestroy;
        private static readonly List<Action> s_Pending = new List<Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetAll(); }

        // ---- registration (host/ and tests) ----

        /// <summary>Registers the builder that creates the root objects of the scene with this name.
        /// Build indexes follow the order of registration unless given.</summary>
        public static void RegisterBuilder(string name, Action<Scene> build)
        {
            int i = s_Builders.FindIndex(kv => kv.Key == name);
            if (i >= 0) s_Builders[i] = new KeyValuePair<string, Action<Scene>>(name, build);
            else s_Builders.Add(new KeyValuePair<string, Action<Scene>>(name, build));
        }

        /// <summary>Removes every registered scene builder.</summary>
        public static void ClearBuilders() => s_Builders.Clear();

        internal static bool HasBuilder(string name) => s_Builders.Any(kv => kv.Key == name);

        // ---- engine-side ----

        internal static SceneData Lookup(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        internal static SceneData SceneForNewObjects => s_Building ?? s_Active;

        internal static SceneData DontDestroyOnLoadSceneData
        {
            get
            {
                if (s_DontDestroy == null || !s_Scenes.ContainsKey(s_DontDestroy.Handle))
                {
                    s_DontDestroy = NewScene("DontDestroyOnLoad", -1);
                    s_DontDestroy.IsDontDestroyOnLoad = true;
                }
                return s_DontDestroy;
            }
        }

        private static SceneData NewScene(string name, int buildIndex)
        {
            var d = new SceneData { Handle = s_NextHandle++, Name = name, Path = name == "" ? "" : "Assets/Scenes/" + name + ".unity", BuildIndex = buildIndex, IsLoaded = true };
            s_Scenes[d.Handle] = d;
            return d;
        }

        internal static void ResetAll()
        {
            s_Scenes.Clear();
            s_Pending.Clear();
            s_Processing = false;
            s_Building = null;
            s_DontDestroy = null;
            s_Active = NewScene("", -1);
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        private static bool s_Processing;

        internal static void ProcessPending()
        {
            if (s_Processing) return;
            s_Processing = true;
            try
            {
                int guard = 0;
                while (s_Pending.Count > 0 && guard++ < 16)
                {
                    Action[] list = s_Pending.ToArray();
                    s_Pending.Clear();
                    foreach (Action a in list)
                    {
                        try { a(); } catch (Exception e) { Debug.LogException(e); }
                    }
                }
            }
            finally { s_Processing = false; }
        }

        private static int BuildIndexOf(string name) => s_Builders.FindIndex(kv => kv.Key == name);

        private static string NameOf(int buildIndex)
            => buildIndex >= 0 && buildIndex < s_Builders.Count ? s_Builders[buildIndex].Key : null;

        private static IEnumerable<SceneData> LoadedScenes => s_Scenes.Values.Where(s => s.IsLoaded && !s.IsDontDestroyOnLoad).OrderBy(s => s.Handle);

        private static Scene DoLoad(string name, LoadSceneMode mode)
        {
            int idx = BuildIndexOf(name);
            if (idx < 0)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return default;
            }
            Action<Scene> build = s_Builders[idx].Value;
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in LoadedScenes.ToList()) UnloadNow(old);
            }
            SceneData data = NewScene(name, idx);
            Scene scene = data.AsScene();
            if (mode == LoadSceneMode.Single || s_Active == null || !s_Active.IsLoaded)
            {
                Scene previous = s_Active != null ? s_Active.AsScene() : default;
                s_Active = data;
                Time.s_LevelLoadTime = Time.s_Time;
                try { activeSceneChanged?.Invoke(previous, scene); } catch (Exception e) { Debug.LogException(e); }
            }
            SceneData prevBuilding = s_Building;
            s_Building = data;
            using var syncScope = EngineSynchronizationContext.Enter();
            try { build?.Invoke(scene); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_Building = prevBuilding; }
            try { sceneLoaded?.Invoke(scene, mode); } catch (Exception e) { Debug.LogException(e); }
            return scene;
        }

        private static void UnloadNow(SceneData data)
        {
            if (data == null || !data.IsLoaded) return;
            foreach (GameObject go in World.GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null && go.m_Scene == data)
                {
                    try { go.DestroyNow(); } catch (Exception e) { Debug.LogException(e); }
                }
            data.IsLoaded = false;
            s_Scenes.Remove(data.Handle);
            try { sceneUnloaded?.Invoke(data.AsScene()); } catch (Exception e) { Debug.LogException(e); }
            if (s_Active == data)
            {
                SceneData next = LoadedScenes.FirstOrDefault();
                s_Active = next;
            }
        }

        // ---- public API ----

        public static int sceneCount => LoadedScenes.Count();
        /// <summary>
        /// sceneCount and loadedSceneCount always match here, since only loaded scenes are kept;
        /// Unity's sceneCount also counts scenes that are still loading.
        /// </summary>
        public static int loadedSceneCount => LoadedScenes.Count();
        public static int sceneCountInBuildSettings => s_Builders.Count;

        public static Scene GetActiveScene() => s_Active != null ? s_Active.AsScene() : default;

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.IsLoaded || d.IsDontDestroyOnLoad) return false;
            if (d == s_Active) return true;
            Scene previous = GetActiveScene();
            s_Active = d;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            SceneData d = LoadedScenes.ElementAtOrDefault(index);
            if (d == null) throw new ArgumentException("Invalid scene index");
            return d.AsScene();
        }

        public static Scene GetSceneByName(string name)
        {
            SceneData d = LoadedScenes.FirstOrDefault(s => s.Name == name);
            return d != null ? d.AsScene() : default;
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            SceneData d = LoadedScenes.FirstOrDefault(s => s.Path == scenePath);
            return d != null ? d.AsScene() : default;
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            SceneData d = LoadedScenes.FirstOrDefault(s => s.BuildIndex == buildIndex);
            return d != null ? d.AsScene() : default;
        }

        public static Scene CreateScene(string sceneName)
        {
            SceneData d = NewScene(sceneName, -1);
            return d.AsScene();
        }

        /// <summary>
        /// The parameters are ignored, so no local physics scene is made, unlike Unity, which
        /// applies localPhysicsMode.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters) => CreateScene(sceneName);

        /// <summary>Loads at the end of the current frame when called inside a frame; at once otherwise
        /// (a load asked for while a scene is being built follows once that build is done).</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_Pending.Add(() => DoLoad(sceneName, mode));
            if (!EngineLoop.InFrame) ProcessPending();
        }

        /// <summary>
        /// Inside a frame the load is only queued, so this finds no new scene. The result is then
        /// default, or an already loaded scene with that name. Unity returns a handle to the scene
        /// being loaded.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            // localPhysicsMode is dropped here, unlike Unity.
            LoadScene(sceneName, parameters.loadSceneMode);
            return GetSceneByName(sceneName);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            string name = NameOf(sceneBuildIndex);
            if (name == null) { Debug.LogError("Cannot load scene: Invalid scene index " + sceneBuildIndex); return; }
            LoadScene(name, mode);
        }

        public static Scene LoadScene(int sceneBuildIndex, LoadSceneParameters parameters)
        {
            LoadScene(sceneBuildIndex, parameters.loadSceneMode);
            return GetSceneByBuildIndex(sceneBuildIndex);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (BuildIndexOf(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            op.progress = 0f;
            void Attempt()
            {
                if (!op.allowSceneActivation) { op.progress = 0.9f; s_PendingNextFrame(Attempt); return; }
                DoLoad(sceneName, mode);
                op.MarkDoneNow();
            }
            s_PendingNextFrame(Attempt);
            return op;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            string name = NameOf(sceneBuildIndex);
            if (name == null) { Debug.LogError("Cannot load scene: Invalid scene index " + sceneBuildIndex); return null; }
            return LoadSceneAsync(name, mode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneParameters parameters) => LoadSceneAsync(sceneBuildIndex, parameters.loadSceneMode);

        // async work runs at the start of the next frame (the engine loads in the background)
        private static void s_PendingNextFrame(Action a) => EngineLoop.Post(() => s_Pending.Add(a));

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        /// <summary>
        /// UnloadSceneOptions is ignored in this stub. Unity honours UnloadAllEmbeddedSceneObjects.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex, UnloadSceneOptions options) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.IsLoaded || d.IsDontDestroyOnLoad)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            if (LoadedScenes.Count() <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.Name + ", is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            s_PendingNextFrame(() => { UnloadNow(d); op.MarkDoneNow(); });
            return op;
        }

        [Obsolete("Use SceneManager.UnloadSceneAsync. This function is not safe to use during triggers and under other circumstances.")]
        public static bool UnloadScene(string sceneName)
        {
            SceneData d = GetSceneByName(sceneName).Data;
            if (d == null) return false;
            UnloadNow(d);
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("Invalid GameObject.");
            SceneData d = scene.Data;
            if (d == null || !d.IsLoaded) throw new ArgumentException("Invalid Scene.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_Scene = d;
        }

        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            SceneData s = sourceScene.Data, d = destinationScene.Data;
            if (s == null || d == null) return;
            foreach (GameObject go in World.GameObjects.ToArray())
                if (go.m_Scene == s) go.m_Scene = d;
            UnloadNow(s);
        }
    }

    public partial struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public static partial class SceneUtility
    {
        /// <summary>
        /// Only loaded scenes are searched, so an unloaded build index gives an empty path. Unity
        /// reads the build settings.
        /// </summary>
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.GetSceneByBuildIndex(buildIndex).path;
        /// <summary>
        /// A path of a scene that is not loaded gives -1 here. Unity returns its build-settings
        /// index.
        /// </summary>
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.GetSceneByPath(scenePath).buildIndex;
    }
}
