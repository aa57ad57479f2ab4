/*
 * Sends a store login request and returns the login response.
 */
using System.Threading.Tasks;

namespace MelsaVik.Identity
{
    public interface IAppStoreLoginClient
    {
        Task<AppStoreLoginResponse> LoginAsync(AppStoreLoginRequest request);
    }
}
