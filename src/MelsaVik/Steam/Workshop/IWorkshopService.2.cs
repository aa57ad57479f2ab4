using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// Workshop access. Check IsAvailable before any call.
    /// </summary>
    public interface IWorkshopService
    {
        bool IsAvailable { get; }
        /// <summary>
        /// Progress goes to the given reporter. The token cancels the upload.
        /// </summary>
        Task<WorkshopUploadResult> UploadAsync(WorkshopUploadRequest request, IProgress<WorkshopUploadProgress> progress, CancellationToken cancellationToken);
        Task<IReadOnlyList<InstalledWorkshopItem>> GetSubscribedInstalledItemsAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Raised when a subscribed item finishes installing after the initial listing.
        /// </summary>
        event Action<InstalledWorkshopItem> ItemInstalled;
        void OpenWorkshopItemPage(ulong publishedFileId);
        void OpenWorkshopLegalAgreementPage();
        Task<WorkshopDeleteResult> DeleteItemAsync(ulong publishedFileId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Member order sets the numeric values, so reorder only with care.
    /// </summary>
    public enum WorkshopVisibility
    {
        Public,
        FriendsOnly,
        Private,
        Unlisted
    }
}
