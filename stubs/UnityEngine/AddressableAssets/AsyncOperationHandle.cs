// Stand-in for the Addressables package: UnityEngine.ResourceManagement (operation handles, status, scene instances, resource locations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    /// <summary>The work behind a handle: it runs when started, and completes (IsDone, Completed, Task) on the next engine frame,
    /// on the main thread, or shortly after on its own when no engine loop has run yet.</summary>
    internal sealed class AddressableOperation
    {
        private readonly object sync = new object();
        private readonly Func<AddressableOperation, object> work;
        private readonly TaskCompletionSource<object> completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<Action<AddressableOperation>> callbacks = new List<Action<AddressableOperation>>();
        private bool ran;
        private int finished;

        public AddressableOperation(string debugName, Type resultType, Func<AddressableOperation, object> work)
        {
            DebugName = debugName;
            ResultType = resultType;
            this.work = work;
        }

        public string DebugName { get; }
        public Type ResultType { get; }
        public object Result { get; private set; }
        public Exception Error { get; private set; }
        public AsyncOperationStatus Status { get; private set; }
        public bool IsDone { get; private set; }
        public int ReferenceCount { get; set; } = 1;
        public bool Released => ReferenceCount <= 0;
        public Task<object> Task => completion.Task;
        public Action<AddressableOperation> OnReleased;
        /// <summary>When set, gives the result at completion instead of at start (work whose outcome comes later, such as a scene load).</summary>
        public Func<object> ResultAtFinish;

        /// <summary>Runs the load now and schedules its completion.</summary>
        public void Start()
        {
            RunWork();
            int frame = Time.frameCount;
            EngineLoop.Post(Finish);
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(50).ConfigureAwait(false);
                if (Time.frameCount == frame && EngineLoop.MainThreadId == -1) Finish();
            });
        }

        private void RunWork()
        {
            lock (sync)
            {
                if (ran) return;
                ran = true;
            }
            try
            {
                Result = work(this);
                Status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception e)
            {
                Error = e;
                Status = AsyncOperationStatus.Failed;
                Debug.LogException(e);
            }
        }

        /// <summary>Completes at once (WaitForCompletion).</summary>
        public void Finish()
        {
            RunWork();
            if (Interlocked.Exchange(ref finished, 1) != 0) return;
            if (ResultAtFinish != null && Status == AsyncOperationStatus.Succeeded)
            {
                try { Result = ResultAtFinish(); }
                catch (Exception e) { Error = e; Status = AsyncOperationStatus.Failed; Debug.LogException(e); }
            }
            IsDone = true;
            Action<AddressableOperation>[] list;
            lock (sync)
            {
                list = callbacks.ToArray();
                callbacks.Clear();
            }
            foreach (var c in list)
            {
                try { c(this); } catch (Exception e) { Debug.LogException(e); }
            }
            if (Status == AsyncOperationStatus.Succeeded) completion.TrySetResult(Result);
            else completion.TrySetException(Error ?? new Exception("Operation failed: " + DebugName));
        }

        public void OnCompleted(Action<AddressableOperation> callback)
        {
            if (callback == null) return;
            bool now;
            lock (sync)
            {
                now = IsDone;
                if (!now) callbacks.Add(callback);
            }
            if (now) callback(this);
        }

        public void RemoveCompleted(Action<AddressableOperation> callback)
        {
            lock (sync) callbacks.Remove(callback);
        }

        public void Release()
        {
            if (ReferenceCount <= 0) throw new Exception("Attempting to use an invalid operation handle");
            ReferenceCount--;
            if (ReferenceCount == 0) OnReleased?.Invoke(this);
        }
    }

    public partial struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly AddressableOperation Op;

        internal AsyncOperationHandle(AddressableOperation op) { Op = op; }

        private AddressableOperation Valid => IsValid() ? Op : throw new Exception("Attempting to use an invalid operation handle");

        public bool IsValid() => Op != null && !Op.Released;
        public bool IsDone => !IsValid() || Op.IsDone;
        public AsyncOperationStatus Status => Valid.IsDone ? Op.Status : AsyncOperationStatus.None;
        public object Result => Valid.Result;
        public Exception OperationException => Valid.Error;
        /// <summary>
        /// Only 0 or 1 here; Addressables reports progress in between while the load runs.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => IsValid() ? Op.DebugName : "InvalidHandle";
        public Task<object> Task => Valid.Task;

        public event Action<AsyncOperationHandle> Completed
        {
            add { if (value != null) Valid.OnCompleted(o => value(new AsyncOperationHandle(o))); }
            // Removing a handler does nothing in this stub; in Addressables it unsubscribes the
            // callback.
            remove { }
        }

        public object WaitForCompletion()
        {
            Valid.Finish();
            return Op.Result;
        }

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(Op);

        public void Release() => Valid.Release();

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(Op, other.Op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => Op != null ? Op.GetHashCode() : 0;
    }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly AddressableOperation Op;

        internal AsyncOperationHandle(AddressableOperation op) { Op = op; }

        private AddressableOperation Valid => IsValid() ? Op : throw new Exception("Attempting to use an invalid operation handle");

        public bool IsValid() => Op != null && !Op.Released;
        public bool IsDone => !IsValid() || Op.IsDone;
        public AsyncOperationStatus Status => Valid.IsDone ? Op.Status : AsyncOperationStatus.None;
        public TObject Result => Valid.Result is TObject t ? t : default;
        public Exception OperationException => Valid.Error;
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => IsValid() ? Op.DebugName : "InvalidHandle";

        public Task<TObject> Task
        {
            get
            {
                Task<object> inner = Valid.Task;
                return inner.ContinueWith(t => t.GetAwaiter().GetResult() is TObject r ? r : default,
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (value != null) Valid.OnCompleted(o => value(new AsyncOperationHandle<TObject>(o))); }
            // As on the untyped handle, removal is ignored here, unlike Addressables.
            remove { }
        }

        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add { if (value != null) Valid.OnCompleted(o => value(new AsyncOperationHandle(o))); }
            remove { }
        }

        public TObject WaitForCompletion()
        {
            Valid.Finish();
            return Result;
        }

        public void Release() => Valid.Release();

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> obj) => new AsyncOperationHandle(obj.Op);

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(Op, other.Op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => Op != null ? Op.GetHashCode() : 0;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public enum SceneReleaseMode { ReleaseSceneWhenSceneUnloaded = 0, OnlyReleaseSceneOnHandleRelease = 1 }

    public partial struct SceneInstance
    {
        internal SceneInstance(Scene scene) { Scene = scene; }

        public Scene Scene { get; internal set; }

        public AsyncOperation ActivateAsync()
        {
            // Returns an operation already done and activates nothing, unlike Addressables, where
            // this activates a scene loaded with activateOnLoad false.
            var op = new AsyncOperation();
            op.MarkDone();
            return op;
        }

        public override int GetHashCode() => Scene.GetHashCode();
        public override bool Equals(object obj) => obj is SceneInstance s && s.Scene == Scene;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public partial interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        bool HasDependencies { get; }
    }

    internal sealed class ResourceLocation : IResourceLocation
    {
        public ResourceLocation(string key, Type type, string internalId)
        {
            PrimaryKey = key;
            ResourceType = type;
            InternalId = internalId ?? key;
        }

        public string InternalId { get; }
        public string ProviderId => "GameContent";
        public string PrimaryKey { get; }
        public Type ResourceType { get; }
        public bool HasDependencies => false;
        public override string ToString() => PrimaryKey;
    }
}
