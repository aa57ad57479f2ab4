#nullable enable

namespace MelsaVik.AppStore
{
    /// <summary>
    /// JSON envelope the native bridge sends for the entitlements result.
    /// </summary>
    [System.Serializable]
    public class AppStoreEntitlementsPayload
    {
        /// <summary>
        /// Presumably false when error and code describe the failure; jws is then not expected.
        /// </summary>
        public bool ok;
        /// <summary>Signed transaction JWS strings.</summary>
        public string[] jws;
        public string error;
        public string code;
    }
}
