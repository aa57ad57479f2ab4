#nullable enable
using UnityEngine;
using UnityEngine.Scripting;

namespace MelsaVik.AppStore
{
    /// <summary>
    /// StoreKit bridge provider: the native implementation by default, and a test seam so
    /// EditMode can substitute a scripted bridge.
    /// </summary>
    public static class AppStoreBridge
    {
        static IAppStoreBridge? current;

        /// <summary>
        /// Created lazily on first use, so tests that call SetForTests first never build the native
        /// bridge.
        /// </summary>
        public static IAppStoreBridge Current => current ??= new NativeAppStoreBridge();

        /// <summary>Substitute a bridge (EditMode tests); null restores the native bridge.</summary>
        public static void SetForTests(IAppStoreBridge? bridge) => current = bridge;

        /// <summary>
        /// Clears the static at startup so an override from a previous play session with domain
        /// reload disabled does not survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => current = null;
    }

    /// <summary>
    /// Receives the native completion callbacks via UnitySendMessage. Persists across scene
    /// loads and is created on demand. Preserved so code stripping cannot remove the receiver
    /// the native side reaches by name.
    /// </summary>
    [Preserve]
    public sealed class AppStoreBridgeReceiver : MonoBehaviour
    {
        /// <summary>
        /// The native side addresses the receiver by this object name, so renaming breaks callback
        /// delivery.
        /// </summary>
        public const string GameObjectName = "AppStoreBridge";

        static AppStoreBridgeReceiver? instance;

        public static AppStoreBridgeReceiver EnsureExists()
        {
            if (instance != null) return instance;
            var go = new GameObject(GameObjectName);
            DontDestroyOnLoad(go);
            instance = go.AddComponent<AppStoreBridgeReceiver>();
            return instance;
        }

        [Preserve]
        public void OnAppStoreAppTransaction(string json) =>
            NativeAppStoreBridge.CompleteAppTransaction(json);

        [Preserve]
        public void OnAppStoreEntitlements(string json) =>
            NativeAppStoreBridge.CompleteEntitlements(json);

        void OnDestroy()
        {
            // Clearing only its own reference lets EnsureExists create a new receiver after this
            // one is destroyed.
            if (instance == this) instance = null;
        }
    }
}
