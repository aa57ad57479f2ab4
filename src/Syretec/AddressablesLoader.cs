/*
 * Backs IAddressableLoader with Addressables: KeyExists blocks on a location lookup filtered to
 * type T, and StartLoad wraps an asset load in a handle.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace Syretec
{
    public class AddressablesLoader<T> : IAddressableLoader<T> where T : Object
    {
        public bool KeyExists(string address)
        {
            var sizeOp = Addressables.LoadResourceLocationsAsync(address, typeof(T));
            sizeOp.WaitForCompletion();
            bool exists = sizeOp.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded
                      && sizeOp.Result != null && sizeOp.Result.Count > 0;
            // The lookup handle is released once its count is read, so the check keeps nothing
            // loaded.
            Addressables.Release(sizeOp);
            return exists;
        }

        public IAddressableLoadHandle<T> StartLoad(string address)
        {
            return new AddressablesLoadHandle<T>(Addressables.LoadAssetAsync<T>(address));
        }
    }
}
