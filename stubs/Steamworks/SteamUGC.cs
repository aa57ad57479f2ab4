// Stand-in for Steamworks.NET's SteamUGC (Steam Workshop): published and subscribed items are kept in memory for
// the session. The signed-in user starts with the items of STEAM_STANDIN_WORKSHOP_DIR (see SteamAPI.cs); a test
// adds subscribed, installed items with SteamUGC.AddSubscribedItem(publishedFileId, installFolder). Items the user
// creates and submits are "published" (they belong to the user and are not subscribed); content and preview must
// exist on disk when submitted, as Steam reads them then. Answers to CreateItem / SubmitItemUpdate / DeleteItem
// arrive on the next SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamUGC
    {
        private sealed class Item
        {
            public ulong Id;
            public uint AppId;
            public ulong Owner;
            public string Title = "";
            public string Description = "";
            public string ContentFolder;
            public string PreviewFile;
            public List<string> Tags = new List<string>();
            public string Metadata = "";
            public ERemoteStoragePublishedFileVisibility Visibility;
            public bool Subscribed;
            public string InstallFolder;
            public ulong SizeOnDisk;
            public uint TimeStamp;
        }

        /// <summary>Changes set on an update handle; applied when the update is submitted.</summary>
        private sealed class Update
        {
            public ulong ItemId;
            public uint AppId;
            public string Title;
            public string Description;
            public string ContentFolder;
            public string PreviewFile;
            public List<string> Tags;
            public string Metadata;
            public ERemoteStoragePublishedFileVisibility? Visibility;
            public bool Submitted;
            public bool Done;
            public ulong BytesTotal;
        }

        private static readonly object s_gate = new object();
        private static readonly Dictionary<ulong, Item> s_items = new Dictionary<ulong, Item>();
        private static readonly Dictionary<ulong, Update> s_updates = new Dictionary<ulong, Update>();
        private static ulong s_nextItemId = 1000000001UL;
        private static ulong s_nextUpdate = 1;

        /// <summary>
        /// Test hook: the signed-in user is subscribed to this item and Steam has installed it in installFolder.
        /// Posts ItemInstalled_t for the running app, as Steam does when an install finishes.
        /// </summary>
        public static void AddSubscribedItem(ulong publishedFileId, string installFolder)
        {
            if (publishedFileId == 0UL)
            {
                throw new ArgumentException("A published file id is never 0.", nameof(publishedFileId));
            }

            if (string.IsNullOrEmpty(installFolder))
            {
                throw new ArgumentException("An installed item has an install folder.", nameof(installFolder));
            }

            uint appId;
            lock (s_gate)
            {
                if (!s_items.TryGetValue(publishedFileId, out Item item))
                {
                    item = new Item { Id = publishedFileId, Owner = 0UL };
                    s_items[publishedFileId] = item;
                }

                appId = SteamStandIn.Running ? SteamStandIn.AppId : SteamStandIn.DefaultAppId;
                item.AppId = appId;
                item.Subscribed = true;
                item.InstallFolder = installFolder;
                item.SizeOnDisk = FolderSize(installFolder);
                item.TimeStamp = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            SteamCallbackQueue.Post(new ItemInstalled_t
            {
                m_unAppID = new AppId_t(appId),
                m_nPublishedFileId = new PublishedFileId_t(publishedFileId)
            });
        }

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            SteamStandIn.RequireRunning();
            ulong owner = SteamStandIn.UserId;
            return SteamCallbackQueue.Call(() =>
            {
                lock (s_gate)
                {
                    ulong id = s_nextItemId++;
                    s_items[id] = new Item
                    {
                        Id = id,
                        AppId = nConsumerAppId.m_AppId,
                        Owner = owner,
                        Visibility = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate
                    };
                    // This always succeeds with no legal agreement pending. Steam can fail the
                    // call, or set this flag for a user who has not accepted the Workshop
                    // agreement.
                    return new CreateItemResult_t
                    {
                        m_eResult = EResult.k_EResultOK,
                        m_nPublishedFileId = new PublishedFileId_t(id),
                        m_bUserNeedsToAcceptWorkshopLegalAgreement = false
                    };
                }
            });
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                ulong handle = s_nextUpdate++;
                s_updates[handle] = new Update { ItemId = nPublishedFileID.m_PublishedFileId, AppId = nConsumerAppId.m_AppId };
                return new UGCUpdateHandle_t(handle);
            }
        }

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle)
        {
            return Change(handle, u => u.Title = pchTitle ?? "");
        }

        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription)
        {
            return Change(handle, u => u.Description = pchDescription ?? "");
        }

        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            return Change(handle, u => u.ContentFolder = pszContentFolder);
        }

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
        {
            return Change(handle, u => u.PreviewFile = pszPreviewFile);
        }

        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags, bool bAllowAdminTags = false)
        {
            return Change(updateHandle, u => u.Tags = pTags == null ? new List<string>() : new List<string>(pTags));
        }

        public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData)
        {
            return Change(handle, u => u.Metadata = pchMetaData ?? "");
        }

        /// <summary>
        /// Takes the visibility by its number (Public 0, FriendsOnly 1, Private 2, Unlisted 3), so the game's own
        /// visibility enum, numbered the same way, is accepted as it is passed.
        /// </summary>
        public static bool SetItemVisibility(UGCUpdateHandle_t handle, Enum eVisibility)
        {
            if (eVisibility == null)
            {
                return false;
            }

            int value = Convert.ToInt32(eVisibility, System.Globalization.CultureInfo.InvariantCulture);
            if (!Enum.IsDefined(typeof(ERemoteStoragePublishedFileVisibility), value))
            {
                return false;
            }

            return Change(handle, u => u.Visibility = (ERemoteStoragePublishedFileVisibility)value);
        }

        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            SteamStandIn.RequireRunning();
            ulong user = SteamStandIn.UserId;
            Update update;
            lock (s_gate)
            {
                if (!s_updates.TryGetValue(handle.m_UGCUpdateHandle, out update) || update.Submitted)
                {
                    return SteamAPICall_t.Invalid;
                }

                update.Submitted = true;
                update.BytesTotal = FolderSize(update.ContentFolder);
            }

            return SteamCallbackQueue.Call(() =>
            {
                lock (s_gate)
                {
                    update.Done = true;
                    EResult result = Apply(update, user);
                    return new SubmitItemUpdateResult_t
                    {
                        m_eResult = result,
                        m_bUserNeedsToAcceptWorkshopLegalAgreement = false,
                        m_nPublishedFileId = new PublishedFileId_t(update.ItemId)
                    };
                }
            });
        }

        public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                punBytesProcessed = 0UL;
                punBytesTotal = 0UL;
                if (!s_updates.TryGetValue(handle.m_UGCUpdateHandle, out Update update) || !update.Submitted || update.Done)
                {
                    return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
                }

                // Bytes processed stay 0 and the status stays UploadingContent until the answer
                // arrives. Steam reports the bytes done so far and moves through the preparing,
                // uploading and committing states.
                punBytesTotal = update.BytesTotal;
                return EItemUpdateStatus.k_EItemUpdateStatusUploadingContent;
            }
        }

        public static uint GetNumSubscribedItems(bool bIncludeLocallyDisabled = false)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                uint count = 0;
                foreach (Item item in s_items.Values)
                {
                    if (item.Subscribed)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries, bool bIncludeLocallyDisabled = false)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                uint written = 0;
                foreach (Item item in s_items.Values)
                {
                    if (!item.Subscribed)
                    {
                        continue;
                    }

                    if (written >= cMaxEntries || pvecPublishedFileID == null || written >= pvecPublishedFileID.Length)
                    {
                        break;
                    }

                    pvecPublishedFileID[written++] = new PublishedFileId_t(item.Id);
                }

                return written;
            }
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                if (!s_items.TryGetValue(nPublishedFileID.m_PublishedFileId, out Item item))
                {
                    return (uint)EItemState.k_EItemStateNone;
                }

                // Only Subscribed and Installed are ever set in this stub. Steam also reports
                // NeedsUpdate, Downloading and DownloadPending while an item changes.
                EItemState state = EItemState.k_EItemStateNone;
                if (item.Subscribed)
                {
                    state |= EItemState.k_EItemStateSubscribed;
                }

                if (item.InstallFolder != null)
                {
                    state |= EItemState.k_EItemStateInstalled;
                }

                return (uint)state;
            }
        }

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                punSizeOnDisk = 0UL;
                pchFolder = null;
                punTimeStamp = 0u;
                if (!s_items.TryGetValue(nPublishedFileID.m_PublishedFileId, out Item item) || item.InstallFolder == null)
                {
                    return false;
                }

                punSizeOnDisk = item.SizeOnDisk;
                pchFolder = item.InstallFolder.Length < cchFolderSize
                    ? item.InstallFolder
                    : item.InstallFolder.Substring(0, (int)Math.Max(0, (long)cchFolderSize - 1));
                punTimeStamp = item.TimeStamp;
                return true;
            }
        }

        /// <summary>
        /// Only an item the user is subscribed to can be downloaded; its DownloadItemResult_t follows on the next
        /// RunCallbacks (there is no content server, so an item not already on disk fails to download).
        /// </summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            SteamStandIn.RequireRunning();
            uint appId;
            bool onDisk;
            lock (s_gate)
            {
                if (!s_items.TryGetValue(nPublishedFileID.m_PublishedFileId, out Item item) || !item.Subscribed)
                {
                    return false;
                }

                appId = item.AppId;
                onDisk = item.InstallFolder != null && Directory.Exists(item.InstallFolder);
            }

            SteamCallbackQueue.Post(new DownloadItemResult_t
            {
                m_unAppID = new AppId_t(appId),
                m_nPublishedFileId = nPublishedFileID,
                m_eResult = onDisk ? EResult.k_EResultOK : EResult.k_EResultFileNotFound
            });
            return true;
        }

        public static SteamAPICall_t DeleteItem(PublishedFileId_t nPublishedFileID)
        {
            SteamStandIn.RequireRunning();
            ulong user = SteamStandIn.UserId;
            return SteamCallbackQueue.Call(() =>
            {
                lock (s_gate)
                {
                    EResult result;
                    if (!s_items.TryGetValue(nPublishedFileID.m_PublishedFileId, out Item item))
                    {
                        result = EResult.k_EResultFileNotFound;
                    }
                    else if (item.Owner != user)
                    {
                        result = EResult.k_EResultAccessDenied;
                    }
                    else
                    {
                        s_items.Remove(item.Id);
                        result = EResult.k_EResultOK;
                    }

                    return new DeleteItemResult_t { m_eResult = result, m_nPublishedFileId = nPublishedFileID };
                }
            });
        }

        private static bool Change(UGCUpdateHandle_t handle, Action<Update> change)
        {
            SteamStandIn.RequireRunning();
            lock (s_gate)
            {
                if (!s_updates.TryGetValue(handle.m_UGCUpdateHandle, out Update update) || update.Submitted)
                {
                    return false;
                }

                change(update);
                return true;
            }
        }

        /// <summary>Checks the update against the item and the disk, then stores it. Called under s_gate.</summary>
        private static EResult Apply(Update update, ulong user)
        {
            if (!s_items.TryGetValue(update.ItemId, out Item item) || item.AppId != update.AppId)
            {
                return EResult.k_EResultFileNotFound;
            }

            if (item.Owner != user)
            {
                return EResult.k_EResultAccessDenied;
            }

            if (update.ContentFolder != null && !Directory.Exists(update.ContentFolder))
            {
                return EResult.k_EResultFileNotFound;
            }

            if (update.PreviewFile != null && !File.Exists(update.PreviewFile))
            {
                return EResult.k_EResultFileNotFound;
            }

            if (update.Title != null) item.Title = update.Title;
            if (update.Description != null) item.Description = update.Description;
            if (update.ContentFolder != null) item.ContentFolder = update.ContentFolder;
            if (update.PreviewFile != null) item.PreviewFile = update.PreviewFile;
            if (update.Tags != null) item.Tags = update.Tags;
            if (update.Metadata != null) item.Metadata = update.Metadata;
            if (update.Visibility.HasValue) item.Visibility = update.Visibility.Value;
            return EResult.k_EResultOK;
        }

        private static ulong FolderSize(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return 0UL;
            }

            ulong total = 0UL;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                total += (ulong)new FileInfo(file).Length;
            }

            return total;
        }
    }
}
