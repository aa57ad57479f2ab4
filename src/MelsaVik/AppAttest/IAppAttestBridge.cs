/*
 * Declares the on-device attestation steps: report support, create a key, attest it, and sign
 * assertions over a client data hash, each bounded by a timeout.
 */
using System;
using System.Threading.Tasks;

namespace MelsaVik.AppAttest
{
    public interface IAppAttestBridge
    {
        bool IsSupported { get; }
        Task<AppAttestKeyPayload> GenerateKeyAsync(TimeSpan timeout);
        Task<AppAttestBlobPayload> AttestKeyAsync(string keyId, byte[] clientDataHash, TimeSpan timeout);
        Task<AppAttestBlobPayload> GenerateAssertionAsync(string keyId, byte[] clientDataHash, TimeSpan timeout);
    }
}
