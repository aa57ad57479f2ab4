using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Syretec
{
    /// <summary>
    /// Addressable handles are owned by the caller and must be released exactly once. Instantiated
    /// addressable objects can outlive that call site, so the release is tied to the instance's
    /// lifetime instead: destroying the GameObject releases the handle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AddressableReleaseOnDestroy : MonoBehaviour
    {
        /// <summary>
        /// Runs once from OnDestroy; the component is not enabled or updated otherwise.
        /// </summary>
        System.Action _release;

        public static void Bind(GameObject owner, AsyncOperationHandle load)
        {
            Bind(owner, () =>
            {
                // The validity check keeps a handle that was already released elsewhere from being
                // released a second time.
                if (load.IsValid())
                {
                    Addressables.Release(load);
                }
            });
        }

        public static void Bind<T>(GameObject owner, IAddressableLoadHandle<T> load) where T : Object
        {
            Bind(owner, load.Release);
        }

        /// <summary>
        /// DisallowMultipleComponent makes AddComponent fail when the owner already has a binding,
        /// so each owner can carry only one release callback.
        /// </summary>
        public static void Bind(GameObject owner, System.Action release)
        {
            var binding = owner.AddComponent<AddressableReleaseOnDestroy>();
            binding._release = release;
        }

        void OnDestroy()
        {
            _release?.Invoke();
        }
    }
}
