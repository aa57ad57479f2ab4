/*
 * Implements IWorkshopService with no Steam behind it. IsAvailable is false. Upload and delete
 * return already-completed tasks with Success false and the "steamUnavailable" message, and the
 * installed-item list is empty. The page-opening methods do nothing. Progress reporters and
 * cancellation tokens are never touched, so every call returns at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syretec;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// Workshop service for when Steam isn't available. Upload and delete
    /// return explicit "not supported" results instead of silently dropping
    /// the call.
    /// </summary>
    public sealed class NullWorkshopService : IWorkshopService
    {
        public bool IsAvailable => false;

        /// <summary>
        /// Never raised, because no items are ever installed through this service.
        /// </summary>
        public event System.Action<InstalledWorkshopItem> ItemInstalled;

        public Task<WorkshopUploadResult> UploadAsync(
            WorkshopUploadRequest request,
            System.IProgress<WorkshopUploadProgress> progress,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(new WorkshopUploadResult
            {
                Success = false,
                Error = new CreatorMessage("steamUnavailable"),
            });
        }

        public Task<IReadOnlyList<InstalledWorkshopItem>> GetSubscribedInstalledItemsAsync(CancellationToken cancellationToken)
        {
            // Returns an empty array rather than null, so callers can iterate the result without a
            // null check.
            return Task.FromResult<IReadOnlyList<InstalledWorkshopItem>>(System.Array.Empty<InstalledWorkshopItem>());
        }

        public void OpenWorkshopItemPage(ulong publishedFileId)
        {
        }

        public void OpenWorkshopLegalAgreementPage()
        {
        }

        public Task<WorkshopDeleteResult> DeleteItemAsync(ulong publishedFileId, CancellationToken cancellationToken)
        {
            return Task.FromResult(new WorkshopDeleteResult
            {
                Success = false,
                Error = new CreatorMessage("steamUnavailable"),
            });
        }
    }
}
