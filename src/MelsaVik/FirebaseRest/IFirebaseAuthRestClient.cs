/*
 * Exchanges a custom token for Firebase tokens, or a refresh token for a fresh ID token; both
 * calls return the same response type.
 */
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    public interface IFirebaseAuthRestClient
    {
        Task<FirebaseTokenResponse> SignInWithCustomTokenAsync(string customToken);
        Task<FirebaseTokenResponse> RefreshIdTokenAsync(string refreshToken);
    }
}
