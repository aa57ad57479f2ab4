using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// Layer over Steam Workshop, abstracted behind an interface so gameplay
    /// code can ask "is Workshop available?" without calling Steamworks.NET
    /// directly.
    /// </summary>
    public interface IWorkshopService
    {
        /// <summary>
        /// Gameplay code checks this before offering Workshop features.
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Raised with each item that has finished installing on this client.
        /// </summary>
        event System.Action<InstalledWorkshopItem> ItemInstalled;

        Task<WorkshopUploadResult> UploadAsync(
            WorkshopUploadRequest request,
            System.IProgress<WorkshopUploadProgress> progress,
            CancellationToken cancellationToken);

        Task<IReadOnlyList<InstalledWorkshopItem>> GetSubscribedInstalledItemsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Opens the item's page; what this does when Workshop is unavailable is left to each
        /// implementation.
        /// </summary>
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
