#nullable enable

namespace MelsaVik.AppStore
{
    /// <summary>
    /// JSON envelope the native bridge sends for the AppTransaction result.
    /// </summary>
    [System.Serializable]
    public class AppStoreAppTransactionPayload
    {
        public bool ok;
        /// <summary>Signed AppTransaction JWS.</summary>
        public string jws;
        public string appTransactionId;
        public string environment;
        /// <summary>
        /// Reported by the native side; nothing here checks it against jws.
        /// </summary>
        public bool deviceVerified;
        public bool refreshed;
        public string error;
        public string code;
        public string detail;
    }
}
