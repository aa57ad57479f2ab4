/*
 * Runs a server-sent event stream at a URL, passing each event to a callback as two strings, and
 * takes a token to cancel it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    public interface ISseTransport
    {
        Task RunAsync(string url, System.Action<string, string> onEvent, CancellationToken cancellationToken);
    }
}
