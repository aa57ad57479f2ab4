/*
 * Sends an attestation login request together with an App Check token and returns the login
 * response.
 */
using System.Threading.Tasks;

namespace MelsaVik.AppAttest
{
    public interface IAppAttestLoginClient
    {
        Task<AppAttestLoginResponse> LoginAsync(AppAttestLoginRequest request, string appCheckToken);
    }
}
