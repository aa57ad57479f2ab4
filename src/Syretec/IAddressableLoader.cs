using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads one typed, independently retained Addressables asset.
    /// </summary>
    public interface IAddressableLoader<T> where T : Object
    {
        /// <summary>Returns true only when the configured Addressables catalog contains this exact address.</summary>
        bool KeyExists(string address);

        /// <summary>
        /// Each call returns its own handle. Release it once, and only when done, so other holders
        /// keep their copy.
        /// </summary>
        IAddressableLoadHandle<T> StartLoad(string address);
    }

    /// <summary>Independently releasable load of one asset.</summary>
    public interface IAddressableLoadHandle<T> where T : Object
    {
        Task<T> Task { get; }
        /// <summary>
        /// Read Result only when Succeeded is true.
        /// </summary>
        bool Succeeded { get; }
        T Result { get; }

        /// <summary>
        /// Blocks until the load finishes, for callers that cannot wait asynchronously.
        /// </summary>
        void WaitForCompletion();

        void Release();
    }
}
