// Stand-in for the Addressables package: UnityEngine.AddressableAssets. Assets load by key from what host/ registers or from a plain folder of the game's data
// (Application.streamingAssetsPath/Addressables), else as a blank placeholder of the asked type; scenes by key go through SceneManager's scene builders.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public partial class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : this(key, null) { }

        public InvalidKeyException(object key, Type type)
            : base($"No Location found for Key={key}" + (type != null ? $", Type={type}" : ""))
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }

    /// <summary>The game's addressable content, for host/ and tests: assets made by a factory per key, or files in <see cref="Folder"/>.</summary>
    public static partial class AddressableContent
    {
        private static readonly Dictionary<string, Func<Type, Object>> factories = new Dictionary<string, Func<Type, Object>>(StringComparer.Ordinal);

        /// <summary>Folder of key-named files: Application.streamingAssetsPath/Addressables.</summary>
        public static string Folder => Path.Combine(Application.streamingAssetsPath, "Addressables");

        public static void Register(string key, Func<Type, Object> factory) => factories[key] = factory;
        public static void Register(string key, Object asset) => factories[key] = t => t.IsInstanceOfType(asset) ? asset : null;
        public static void Clear() => factories.Clear();

        /// <summary>Asked for a key no factory is registered for (host/ builds prefabs here, as it builds scenes); null goes on to the folder.</summary>
        public static Func<string, Type, Object> Fallback { get; set; }

        internal static Object Load(string key, Type type)
        {
            if (factories.TryGetValue(key, out var factory))
            {
                Object made = factory(type);
                if (made != null) return made;
            }
            if (Fallback?.Invoke(key, type) is Object built) return built;
            string file = AssetFiles.Find(Folder, key);
            Object loaded = file != null ? AssetFiles.Load(file, type) : null;
            return loaded ?? AssetFiles.Placeholder(type, key);
        }
    }

    public static partial class Addressables
    {
        private static readonly Dictionary<Object, AddressableOperation> instances = new Dictionary<Object, AddressableOperation>();
        private static readonly Dictionary<int, AddressableOperation> sceneOps = new Dictionary<int, AddressableOperation>();

        private static string KeyOf(object key)
        {
            if (key is IKeyEvaluator evaluator) key = evaluator.RuntimeKey;
            return key as string;
        }

        private static AddressableOperation Run(string debugName, Type type, Func<AddressableOperation, object> work)
        {
            var op = new AddressableOperation(debugName, type, work);
            op.Start();
            return op;
        }

        private static Object LoadKey(object key, Type type)
        {
            string k = KeyOf(key);
            if (string.IsNullOrEmpty(k)) throw new InvalidKeyException(key, type);
            // A key with no factory, fallback or file still loads here, as a blank placeholder;
            // Addressables fails such a load with InvalidKeyException.
            Object asset = AddressableContent.Load(k, type);
            if (asset == null) throw new InvalidKeyException(key, type);
            return asset;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>(Run(KeyOf(key) ?? "(invalid key)", typeof(TObject), _ => LoadKey(key, typeof(TObject))));

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) =>
            new AsyncOperationHandle<IList<IResourceLocation>>(Run("Locations " + KeyOf(key), typeof(IList<IResourceLocation>), _ =>
            {
                string k = KeyOf(key);
                IList<IResourceLocation> list = new List<IResourceLocation>();
                if (!string.IsNullOrEmpty(k))
                {
                    // Every non-empty key gets one location here, whether a file exists or not;
                    // Addressables gives an empty list for a key it does not know.
                    string file = AssetFiles.Find(AddressableContent.Folder, k);
                    list.Add(new ResourceLocation(k, type ?? typeof(Object), file));
                }
                return list;
            }));

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            AddressableOperation op = null;
            op = Run("Instantiate " + KeyOf(key), typeof(GameObject), _ =>
            {
                var prefab = (GameObject)LoadKey(key, typeof(GameObject));
                GameObject instance = parent != null ? Object.Instantiate(prefab, parent, instantiateInWorldSpace) : Object.Instantiate(prefab);
                instance.name = prefab.name + "(Clone)";
                // Tracked whatever trackHandle says, unlike Addressables, where an instance made
                // with trackHandle false is not found by ReleaseInstance.
                instances[instance] = op;
                return instance;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            AddressableOperation op = null;
            op = Run("Instantiate " + KeyOf(key), typeof(GameObject), _ =>
            {
                var prefab = (GameObject)LoadKey(key, typeof(GameObject));
                GameObject instance = Object.Instantiate(prefab, position, rotation, parent);
                instances[instance] = op;
                return instance;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        /// <summary>Destroys an instance made by InstantiateAsync; false for other objects.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance == null || !instances.TryGetValue(instance, out AddressableOperation op)) return false;
            instances.Remove(instance);
            Object.Destroy(instance);
            if (!op.Released) op.Release();
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle handle)
        {
            if (!handle.IsValid()) return false;
            if (handle.Result is GameObject go) return ReleaseInstance(go);
            handle.Release();
            return true;
        }

        public static void Release(AsyncOperationHandle handle) => handle.Release();
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();

        public static void Release<TObject>(TObject obj)
        {
            // Only instances from InstantiateAsync are released here; an asset from LoadAssetAsync
            // is left alone, where Addressables would release the load that gave it.
            if (obj is GameObject go && ReleaseInstance(go)) return;
        }

        /// <summary>Loads a scene by key through the scene builders that host/ registered with SceneManager; an unknown key loads an empty scene of that name.</summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single,
            bool activateOnLoad = true, int priority = 100, SceneReleaseMode releaseMode = SceneReleaseMode.ReleaseSceneWhenSceneUnloaded)
        {
            string k = KeyOf(key);
            var op = new AddressableOperation("Scene " + k, typeof(SceneInstance), self =>
            {
                if (string.IsNullOrEmpty(k)) throw new InvalidKeyException(key, typeof(SceneInstance));
                string sceneName = Path.GetFileNameWithoutExtension(k);
                Scene loaded = default;
                if (SceneManager.HasBuilder(k) || SceneManager.HasBuilder(sceneName))
                {
                    string builderName = SceneManager.HasBuilder(k) ? k : sceneName;
                    Action<Scene, LoadSceneMode> catcher = null;
                    catcher = (scene, mode) =>
                    {
                        if (scene.name != builderName) return;
                        loaded = scene;
                        SceneManager.sceneLoaded -= catcher;
                    };
                    SceneManager.sceneLoaded += catcher;
                    // activateOnLoad and priority are ignored on this path; in Addressables
                    // activateOnLoad false holds the scene back until SceneInstance.ActivateAsync.
                    SceneManager.LoadScene(builderName, loadMode);
                }
                else
                {
                    loaded = SceneManager.CreateScene(sceneName);
                    if (loadMode == LoadSceneMode.Single || activateOnLoad && !SceneManager.GetActiveScene().IsValid())
                        SceneManager.SetActiveScene(loaded);
                }
                self.ResultAtFinish = () =>
                {
                    if (!loaded.IsValid()) throw new InvalidOperationException("Scene " + k + " did not load");
                    return new SceneInstance(loaded);
                };
                return null;
            });
            op.OnReleased = o =>
            {
                lock (sceneOps)
                {
                    foreach (var pair in new List<KeyValuePair<int, AddressableOperation>>(sceneOps))
                        if (pair.Value == o) sceneOps.Remove(pair.Key);
                }
            };
            op.Start();
            op.OnCompleted(o =>
            {
                if (o.Result is SceneInstance si)
                    lock (sceneOps) sceneOps[si.Scene.handle] = o;
            });
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true) =>
            UnloadScene(handle.IsValid() ? handle.Result : default, handle.IsValid() ? handle.Op : null, autoReleaseHandle);

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle handle, bool autoReleaseHandle = true) =>
            UnloadScene(handle.IsValid() && handle.Result is SceneInstance s ? s : default, handle.IsValid() ? handle.Op : null, autoReleaseHandle);

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            AddressableOperation loadOp;
            lock (sceneOps) sceneOps.TryGetValue(scene.Scene.handle, out loadOp);
            return UnloadScene(scene, loadOp, autoReleaseHandle);
        }

        private static AsyncOperationHandle<SceneInstance> UnloadScene(SceneInstance scene, AddressableOperation loadOp, bool autoReleaseHandle)
        {
            var op = new AddressableOperation("Unload scene", typeof(SceneInstance), _ =>
            {
                if (!scene.Scene.IsValid() || !scene.Scene.isLoaded) throw new InvalidOperationException("Scene to unload is invalid");
                SceneManager.UnloadSceneAsync(scene.Scene);
                return scene;
            });
            op.Start();
            if (autoReleaseHandle && loadOp != null && !loadOp.Released) loadOp.Release();
            return new AsyncOperationHandle<SceneInstance>(op);
        }
    }

    /// <summary>Gives the key an operation loads by.</summary>
    public partial interface IKeyEvaluator
    {
        object RuntimeKey { get; }
        bool RuntimeKeyIsValid();
    }

    [Serializable]
    public partial class AssetReference : IKeyEvaluator
    {
        [SerializeField] private string m_AssetGUID = "";
        private AsyncOperationHandle operation;

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => m_AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public AsyncOperationHandle OperationHandle => operation;
        public bool IsValid() => operation.IsValid();
        public bool IsDone => operation.IsDone;
        public Object Asset => operation.IsValid() ? operation.Result as Object : null;

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            operation = handle;
            return handle;
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) =>
            Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);

        public virtual void ReleaseAsset()
        {
            if (operation.IsValid()) operation.Release();
            operation = default;
        }

        public virtual void ReleaseInstance(GameObject obj) => Addressables.ReleaseInstance(obj);

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    [Serializable]
    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
