/*
 * Adapts an Addressables load operation to IAddressableLoadHandle, letting callers await, block
 * on, read and release it through one interface.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Syretec
{
    public class AddressablesLoadHandle<T> : IAddressableLoadHandle<T> where T : Object
    {
        readonly AsyncOperationHandle<T> handle;

        public AddressablesLoadHandle(AsyncOperationHandle<T> handle)
        {
            this.handle = handle;
        }

        public Task<T> Task => handle.Task;

        /// <summary>
        /// A load counts as successful only with a valid handle, a Succeeded status and a non-null
        /// asset, so one that finished without producing an asset counts as failed.
        /// </summary>
        public bool Succeeded => handle.IsValid() && handle.Status == AsyncOperationStatus.Succeeded
                                                  && handle.Result != null;

        public T Result => handle.IsValid() ? handle.Result : null;

        public void WaitForCompletion() => handle.WaitForCompletion();

        public void Release()
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }
    }
}
