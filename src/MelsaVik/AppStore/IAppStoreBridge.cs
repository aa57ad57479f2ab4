/*
 * Reports whether the store is reachable. It fetches the app transaction, optionally refreshed,
 * and the current entitlements, each under a timeout.
 */
using System;
using System.Threading.Tasks;

namespace MelsaVik.AppStore
{
    public interface IAppStoreBridge
    {
        bool IsAvailable { get; }
        Task<AppStoreAppTransactionPayload> FetchAppTransactionAsync(bool refresh, TimeSpan timeout);
        Task<AppStoreEntitlementsPayload> FetchEntitlementsAsync(TimeSpan timeout);
    }
}
