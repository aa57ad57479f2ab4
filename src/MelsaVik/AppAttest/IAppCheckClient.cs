/*
 * Talks to the App Check exchange. It fetches a challenge, then trades a key attestation, a later
 * assertion or a debug token for a token, with binary values passed as base64 strings.
 */
using System.Threading.Tasks;

namespace MelsaVik.AppAttest
{
    public interface IAppCheckClient
    {
        Task<AppCheckChallengeResponse> GenerateChallengeAsync();
        Task<AppCheckAttestationResponse> ExchangeAttestationAsync(string keyId, string attestationBase64, string challengeBase64);
        Task<AppCheckTokenResponse> ExchangeAssertionAsync(string artifactBase64, string assertionBase64, string challengeBase64);
        Task<AppCheckTokenResponse> ExchangeDebugTokenAsync(string debugToken);
    }
}
