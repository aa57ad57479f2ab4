/*
 * Declares an async form POST with string fields, a timeout in seconds and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syretec.Twitch
{
    public interface IFormRequester
    {
        Task<WebRequestResult> PostFormAsync(
            string url,
            IReadOnlyDictionary<string, string> fields,
            int timeoutSeconds,
            CancellationToken cancellationToken);
    }
}
