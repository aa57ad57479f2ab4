/*
 * Connects the game to the Steam Workshop through Steamworks.net UGC calls, with every public
 * operation except the event gated on IsAvailable. StartListening registers two Steam callbacks.
 * Both keep only this app's items and pass through RaiseInstalledIfReadable and TryGetInstallInfo
 * before the ItemInstalled event fires. UploadAsync and DeleteItemAsync turn Steam call results
 * into tasks through AwaitCallResult. DescribeResult maps failing Steam codes to CreatorMessage
 * keys. GetSubscribedInstalledItemsAsync calls StartListening first, so the downloads it starts
 * are reported through ItemInstalled when they finish.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
using Steamworks;
using UnityEngine;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// The real Steam Workshop bridge (<see cref="IWorkshopService"/>), built on
    /// the Steamworks.net UGC calls.
    /// </summary>
    public sealed class SteamWorkshopService : IWorkshopService
    {
        /// <summary>
        /// These are kept as fields so the registrations last as long as the service. A non-null
        /// itemInstalledCallback is also the marker that makes StartListening register only once.
        /// </summary>
        private Callback<ItemInstalled_t> itemInstalledCallback;
        private Callback<DownloadItemResult_t> downloadItemCallback;

        /// <summary>
        /// False when Steam is not initialized or when LocalExperimentSettings rules out the
        /// workshop for the current build flavor. Callers then get empty lists, no-ops or a
        /// "steamUnavailable" error instead of Steam calls.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return SteamManager.Initialized
                       && !LocalExperimentSettings.DemoFor_enableWorkshop(BuildFlavors.IsDemo);
            }
        }

        /// <summary>
        /// Raised only for this app's items whose install info Steam can return. One download may
        /// reach it through both callbacks, so handlers must tolerate the same item more than once.
        /// </summary>
        public event Action<InstalledWorkshopItem> ItemInstalled;

        /// <summary>
        /// Safe to call repeatedly: once itemInstalledCallback exists, later calls return at once.
        /// When Steam is unavailable nothing is registered, and a later call can still register.
        /// </summary>
        public void StartListening()
        {
            if (!IsAvailable || itemInstalledCallback != null)
            {
                return;
            }

            // ItemInstalled_t arrives for every downloaded item, foreign apps included.
            itemInstalledCallback = Callback<ItemInstalled_t>.Create(OnItemInstalled);
            // Also reports downloads that DownloadItem requested in
            // GetSubscribedInstalledItemsAsync; failed results are dropped in the handler.
            downloadItemCallback = Callback<DownloadItemResult_t>.Create(OnDownloadItemResult);
        }

        private void OnItemInstalled(ItemInstalled_t data)
        {
            // Other apps' items arrive on the same callback and are ignored here.
            if (data.m_unAppID != SteamUtils.GetAppID())
            {
                return;
            }

            RaiseInstalledIfReadable(data.m_nPublishedFileId);
        }

        private void OnDownloadItemResult(DownloadItemResult_t data)
        {
            // A download for another app, or one that did not end in k_EResultOK, raises nothing.
            if (data.m_unAppID != SteamUtils.GetAppID()
                || data.m_eResult != EResult.k_EResultOK)
            {
                return;
            }

            RaiseInstalledIfReadable(data.m_nPublishedFileId);
        }

        /// <summary>
        /// Both callbacks share this path, so an item Steam reports but cannot describe is dropped
        /// without an event.
        /// </summary>
        private void RaiseInstalledIfReadable(PublishedFileId_t publishedFileId)
        {
            InstalledWorkshopItem installed = TryGetInstallInfo(publishedFileId);
            if (installed != null)
            {
                ItemInstalled?.Invoke(installed);
            }
        }

        /// <summary>
        /// Returns null when Steam has no install info, for example when the item is not installed
        /// yet. Passing 1024 sets the capacity of the returned folder path string.
        /// </summary>
        private static InstalledWorkshopItem TryGetInstallInfo(PublishedFileId_t publishedFileId)
        {
            if (!SteamUGC.GetItemInstallInfo(
                    publishedFileId,
                    out ulong sizeOnDisk,
                    out string folder,
                    1024,
                    out uint timeStamp))
            {
                return null;
            }

            return new InstalledWorkshopItem
            {
                PublishedFileId = publishedFileId.m_PublishedFileId,
                InstallFolder = folder,
                SizeOnDisk = sizeOnDisk,
                TimeStamp = timeStamp
            };
        }

        /// <summary>
        /// Creates an item when request.PublishedFileId is 0, otherwise edits that item. It then
        /// sets fields on an update handle and submits while polling progress. Failures, including
        /// cancellation, come back in the result rather than as exceptions.
        /// </summary>
        public async Task<WorkshopUploadResult> UploadAsync(
            WorkshopUploadRequest request,
            IProgress<WorkshopUploadProgress> progress,
            CancellationToken cancellationToken)
        {
            // Success stays false on every path except the last, and each early return fills
            // Error.
            WorkshopUploadResult result = new WorkshopUploadResult();
            if (!IsAvailable)
            {
                result.Error = new CreatorMessage("steamUnavailable");
                return result;
            }

            AppId_t appId = SteamUtils.GetAppID();
            // A zero id selects the create step below; any other value is treated as an existing
            // item to update.
            PublishedFileId_t publishedFileId = new PublishedFileId_t(request.PublishedFileId);
            bool createdNewItem = false;

            try
            {
                // STEP 1 — NEW ITEM (only when no PublishedFileId was given).
                if (publishedFileId.m_PublishedFileId == 0UL)
                {
                    progress?.Report(new WorkshopUploadProgress("creating", 0f));
                    CreateItemResult_t created = await AwaitCallResult<CreateItemResult_t>(
                        SteamUGC.CreateItem(appId, EWorkshopFileType.k_EWorkshopFileTypeCommunity),
                        cancellationToken);

                    result.SteamResultCode = (int)created.m_eResult;
                    // Merged with |= so that a legal-agreement flag raised by CreateItem is not
                    // lost if SubmitItemUpdate reports false.
                    result.UserNeedsToAcceptWorkshopLegalAgreement |=
                        created.m_bUserNeedsToAcceptWorkshopLegalAgreement;
                    if (created.m_eResult != EResult.k_EResultOK)
                    {
                        result.Error = DescribeResult(created.m_eResult);
                        return result;
                    }

                    // From here on the new id is in the result, so the caller can keep it even if
                    // the submit later fails.
                    publishedFileId = created.m_nPublishedFileId;
                    result.PublishedFileId = publishedFileId.m_PublishedFileId;
                    createdNewItem = true;
                }
                else
                {
                    // Editing an existing item reports its id back unchanged.
                    result.PublishedFileId = publishedFileId.m_PublishedFileId;
                }

                // STEP 2 — DESCRIBE (the new item or the existing one being edited).
                UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(appId, publishedFileId);

                // Truncate turns null into "" and cuts long text: a 200-character title keeps its
                // first 128 characters, and a description is capped at 8000.
                SteamUGC.SetItemTitle(handle, Truncate(request.Title, 128));
                SteamUGC.SetItemDescription(handle, Truncate(request.Description, 8000));
                SteamUGC.SetItemContent(handle, request.ContentFolder);

                // The preview, tags and metadata are only set when present. When editing, an
                // omitted value leaves the item's current one in place.
                if (!string.IsNullOrEmpty(request.PreviewImagePath))
                {
                    SteamUGC.SetItemPreview(handle, request.PreviewImagePath);
                }

                if (request.Tags != null && request.Tags.Length > 0)
                {
                    List<string> tags = new List<string>(request.Tags);
                    SteamUGC.SetItemTags(handle, tags, false);
                }

                if (!string.IsNullOrEmpty(request.MetadataJson))
                {
                    SteamUGC.SetItemMetadata(handle, request.MetadataJson);
                }

                // Visibility is always sent, so an update can change it on an existing item.
                SteamUGC.SetItemVisibility(handle, request.Visibility);

                // STEP 3 — COMMIT, polling Steam's upload progress until it answers.
                Task<SubmitItemUpdateResult_t> submitCall = AwaitCallResult<SubmitItemUpdateResult_t>(
                    SteamUGC.SubmitItemUpdate(handle, request.ChangeNote ?? ""),
                    cancellationToken);

                // Only reported once Steam knows the total byte count.
                while (!submitCall.IsCompleted)
                {
                    // Progress is done over total as a fraction: 512 of 2048 bytes reports 0.25.
                    // While total is still 0, nothing is reported, which also avoids dividing by
                    // zero.
                    SteamUGC.GetItemUpdateProgress(handle, out ulong done, out ulong total);
                    if (total > 0UL)
                    {
                        progress?.Report(new WorkshopUploadProgress("uploading", (float)done / total));
                    }

                    // Polls every 250 ms. Cancelling makes Delay throw OperationCanceledException,
                    // which the catch below turns into "uploadCancelled".
                    await Task.Delay(250, cancellationToken);
                }

                // The task is already complete here, so this await only unwraps the result or
                // rethrows its exception or cancellation.
                SubmitItemUpdateResult_t submitted = await submitCall;
                // "committing" at 1 is reported once Steam has answered, before its result code is
                // checked, so it appears on failure too.
                progress?.Report(new WorkshopUploadProgress("committing", 1f));

                result.SteamResultCode = (int)submitted.m_eResult;
                result.UserNeedsToAcceptWorkshopLegalAgreement |=
                    submitted.m_bUserNeedsToAcceptWorkshopLegalAgreement;

                if (submitted.m_eResult != EResult.k_EResultOK)
                {
                    result.Error = DescribeResult(submitted.m_eResult);
                    // A newly created item already exists on Steam: the caller should
                    // retry by its item id rather than create another one.
                    result.CreatedNewItemButSubmitFailed = createdNewItem;
                    return result;
                }

                result.Success = true;
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancelling only stops the waiting; nothing here asks Steam to abort a create or
                // submit already in flight.
                result.Error = new CreatorMessage("uploadCancelled");
                result.CreatedNewItemButSubmitFailed = createdNewItem;
                return result;
            }
            catch (Exception exception)
            {
                // A Steam IO failure from AwaitCallResult ends up here as "unexpectedError".
                Debug.LogError($"[SteamWorkshopService] Upload failed: {exception}");
                result.Error = new CreatorMessage("unexpectedError");
                result.CreatedNewItemButSubmitFailed = createdNewItem;
                return result;
            }
        }


        /// <summary>
        /// Enumerates items this account subscribed to that Steam has finished
        /// downloading. Items that are not installed or need an update get their
        /// download started, and a later scan picks them up once they finish.
        /// </summary>
        public Task<IReadOnlyList<InstalledWorkshopItem>> GetSubscribedInstalledItemsAsync(
            CancellationToken cancellationToken)
        {
            // Returned as is when Steam is unavailable or there are no subscriptions.
            List<InstalledWorkshopItem> installed = new List<InstalledWorkshopItem>();
            if (!IsAvailable)
            {
                return Task.FromResult<IReadOnlyList<InstalledWorkshopItem>>(installed);
            }

            // Listening must be on before DownloadItem runs below, or the finished downloads would
            // never reach ItemInstalled.
            StartListening();

            uint count = SteamUGC.GetNumSubscribedItems(false);
            if (count == 0)
            {
                return Task.FromResult<IReadOnlyList<InstalledWorkshopItem>>(installed);
            }

            PublishedFileId_t[] items = new PublishedFileId_t[count];
            // Steam may return fewer ids than count, so the loop is bounded by returned, not by
            // the array length.
            uint returned = SteamUGC.GetSubscribedItems(items, count, false);
            for (uint i = 0; i < returned; i++)
            {
                PublishedFileId_t fileId = items[i];
                uint state = SteamUGC.GetItemState(fileId);
                // A state that has both Installed and NeedsUpdate set is not read now; it falls
                // through to DownloadItem.
                bool installedFlag = (state & (uint)EItemState.k_EItemStateInstalled) != 0;
                bool updating = (state & (uint)EItemState.k_EItemStateNeedsUpdate) != 0;

                if (installedFlag && !updating)
                {
                    // An installed item whose info Steam cannot return is left out of the list
                    // without starting a download.
                    InstalledWorkshopItem item = TryGetInstallInfo(fileId);
                    if (item != null)
                    {
                        installed.Add(item);
                    }

                    continue;
                }

                // Not readable yet: start (or resume) the download. The callbacks
                // wired up in StartListening will pick it up when Steam finishes.
                SteamUGC.DownloadItem(fileId, true);
            }

            // Everything above runs synchronously, so the task is already complete when returned.
            return Task.FromResult<IReadOnlyList<InstalledWorkshopItem>>(installed);
        }

        /// <summary>
        /// Opens a published item's Workshop page in the Steam overlay.
        /// Unavailable (Steam off) opens nothing.
        /// </summary>
        public void OpenWorkshopItemPage(ulong publishedFileId)
        {
            if (!IsAvailable)
            {
                return;
            }

            SteamFriends.ActivateGameOverlayToWebPage(
                $"steam://url/CommunityFilePage/{publishedFileId}");
        }

        /// <summary>
        /// Opens Steam's own Workshop Legal Agreement page in the overlay so the
        /// publisher can accept it.
        /// </summary>
        public void OpenWorkshopLegalAgreementPage()
        {
            if (!IsAvailable)
            {
                return;
            }

            // The legal agreement page is opened as a fixed public URL inside the overlay.
            SteamFriends.ActivateGameOverlayToWebPage(
                "https://steamcommunity.com/sharedfiles/workshoplegalagreement");
        }

        /// <summary>
        /// Removes a published item. Steam itself refuses items the local account
        /// does not own.
        /// </summary>
        public async Task<WorkshopDeleteResult> DeleteItemAsync(
            ulong publishedFileId,
            CancellationToken cancellationToken)
        {
            WorkshopDeleteResult result = new WorkshopDeleteResult();
            if (!IsAvailable)
            {
                result.Error = new CreatorMessage("steamUnavailable");
                return result;
            }

            try
            {
                // Only Steam's result decides success; this method does not check ownership
                // itself.
                DeleteItemResult_t deleted = await AwaitCallResult<DeleteItemResult_t>(
                    SteamUGC.DeleteItem(new PublishedFileId_t(publishedFileId)),
                    cancellationToken);

                result.SteamResultCode = (int)deleted.m_eResult;
                // SteamResultCode keeps the raw EResult as an int, on success as well as on
                // failure.
                result.Success = deleted.m_eResult == EResult.k_EResultOK;
                if (!result.Success)
                {
                    result.Error = DescribeResult(deleted.m_eResult);
                }
            }
            catch (Exception exception)
            {
                // Cancellation also lands in this catch and is reported as "unexpectedError".
                Debug.LogError($"[SteamWorkshopService] Delete failed: {exception}");
                result.Error = new CreatorMessage("unexpectedError");
            }

            return result;
        }

        /// <summary>Bridges a Steamworks.net call result to a task without blocking.</summary>
        private static Task<T> AwaitCallResult<T>(
            SteamAPICall_t call,
            CancellationToken cancellationToken) where T : struct
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // Steam's callback dispatch.
            TaskCompletionSource<T> completion =
                new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared first as null so the lambda can reach its own CallResult and dispose it
            // after the first answer.
            CallResult<T> callResult = null;
            callResult = CallResult<T>.Create((result, ioFailure) =>
            {
                callResult.Dispose();
                if (ioFailure)
                {
                    // An IO failure faults the task, so callers see it as an exception and not as
                    // an EResult.
                    completion.TrySetException(new Exception("Steam IO failure."));
                    return;
                }

                completion.TrySetResult(result);
            });
            // Binds the handler to this one API call; results of other calls do not reach it.
            callResult.Set(call);

            // Cancellation completes the task as canceled. A Steam answer that arrives later goes
            // to TrySetResult, which then has no effect.
            cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));

            return completion.Task;
        }

        /// <summary>Maps a failing Steam result onto a customer-facing message key.</summary>
        private static CreatorMessage DescribeResult(EResult result)
        {
            // Callers pass only failing codes; k_EResultOK maps to null.
            switch (result)
            {
                case EResult.k_EResultOK:
                    return null;
                case EResult.k_EResultFileNotFound:
                    return new CreatorMessage("steamContentUnreadable");
                case EResult.k_EResultLimitExceeded:
                    return new CreatorMessage("steamLimitExceeded");
                case EResult.k_EResultAccessDenied:
                case EResult.k_EResultInsufficientPrivilege:
                    return new CreatorMessage("steamAccessDenied");
                case EResult.k_EResultTimeout:
                    return new CreatorMessage("steamTimeout");
                case EResult.k_EResultBanned:
                    return new CreatorMessage("steamBanned");
                case EResult.k_EResultServiceUnavailable:
                    return new CreatorMessage("steamServiceUnavailable");
                default:
                    // Any code not listed above becomes "steamError" with the EResult attached
                    // under "result".
                    return new CreatorMessage("steamError", ("result", (object)result));
            }
        }

        /// <summary>Caps user-entered text at the Workshop's own field lengths.</summary>
        private static string Truncate(string text, int max)
        {
            // Null and empty input both become "", so Steam never receives a null title or
            // description.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // Cuts by UTF-16 code units: a 10-character string with max 4 keeps its first 4.
            return text.Length > max ? text.Substring(0, max) : text;
        }
    }

    /// <summary>Outcome of deleting one published Workshop item.</summary>
    public sealed class WorkshopDeleteResult
    {
        /// <summary>
        /// Set only when Steam answered k_EResultOK.
        /// </summary>
        public bool Success;
        /// <summary>
        /// The raw EResult cast to int, kept for diagnostics next to the mapped Error.
        /// </summary>
        public int SteamResultCode;
        /// <summary>
        /// Null on success; otherwise a message key from DescribeResult, "steamUnavailable" or
        /// "unexpectedError".
        /// </summary>
        public CreatorMessage Error;
    }
}
