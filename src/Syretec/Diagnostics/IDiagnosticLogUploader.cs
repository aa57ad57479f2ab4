/*
 * Declares an async upload of a header and a body that yields a string.
 */
using System.Threading.Tasks;

namespace Syretec.Diagnostics
{
    public interface IDiagnosticLogUploader
    {
        Task<string> UploadAsync(string header, string body);
    }
}
