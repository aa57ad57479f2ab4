/*
 * Loads and saves the persisted attestation state as one whole object.
 */
namespace MelsaVik.AppAttest
{
    public interface IAppAttestStateStore
    {
        AppAttestState Load();
        void Save(AppAttestState state);
    }
}
