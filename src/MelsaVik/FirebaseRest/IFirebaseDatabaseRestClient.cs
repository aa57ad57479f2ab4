/*
 * Reads and writes JSON-shaped values at database paths over REST. GetAsync returns an untyped
 * object, so callers must cast it to the primitive, dictionary or list they expect. PutAsync,
 * PatchAsync and DeleteAsync each take a WriteDelivery that defaults to BestEffort, while GetAsync
 * and PushAsync take none. Every call takes a cancellation token that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// JSON values are primitives, nested JSON-compatible dictionaries, or lists.
    /// </summary>
    public interface IFirebaseDatabaseRestClient
    {
        Task<object> GetAsync(string path, CancellationToken cancellationToken = default);
        Task PutAsync(
            string path,
            object value,
            WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default);
        Task PatchAsync(
            string path,
            IDictionary<string, object> updates,
            WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default);
        Task DeleteAsync(
            string path,
            WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default);
        Task<string> PushAsync(string path, object value, CancellationToken cancellationToken = default);
    }
}
