using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Runtime registry of user rooms (local drafts and installed Workshop items), keyed by
    /// roomId.
    /// </summary>
    public static class UserRoomCatalog
    {
        static readonly Dictionary<string, UserRoomDocument> roomsById =
            new Dictionary<string, UserRoomDocument>();
        static readonly Dictionary<string, UserRoomSource> sourceById =
            new Dictionary<string, UserRoomSource>();
        /// <summary>
        /// Union of the upload ids of all registered local drafts; kept in step with
        /// localUploadedFileIds so a replaced or removed draft stops counting as our own upload.
        /// </summary>
        static readonly HashSet<ulong> ownUploadedFileIds = new HashSet<ulong>();
        // Workshop file id per local room, so a replaced or removed draft drops its old upload id.
        static readonly Dictionary<string, ulong> localUploadedFileIds = new Dictionary<string, ulong>();
        /// <summary>
        /// Only Workshop rooms get an entry; local drafts never appear here.
        /// </summary>
        static readonly Dictionary<string, string> workshopInstallFolders = new Dictionary<string, string>();

        /// <summary>Raised after any registry mutation (register/remove/clear).</summary>
        public static event Action OnChanged;

        /// <summary>All registered user rooms keyed by roomId. Read-only view.</summary>
        public static IReadOnlyDictionary<string, UserRoomDocument> Rooms { get { return roomsById; } }

        /// <summary>The registered document for <paramref name="roomId"/>, or null when unknown
        /// (or when roomId is null/empty).</summary>
        public static UserRoomDocument Get(string roomId)
        {
            UserRoomDocument document;
            if (string.IsNullOrEmpty(roomId) || !roomsById.TryGetValue(roomId, out document))
                return null;
            return document;
        }

        /// <summary>Registers (or replaces) a saved draft under its user.* id. Raises OnChanged.</summary>
        public static void RegisterLocal(UserRoomRecord record)
        {
            if (record == null || record.Document == null || record.Document.room == null ||
                !UserRoomIds.IsLocal(record.RoomId))
            {
                Debug.LogWarning("[UserRoomCatalog] Ignoring RegisterLocal for a non-local room.");
                return;
            }
            var id = record.RoomId;
            roomsById[id] = record.Document;
            sourceById[id] = UserRoomSource.Local;
            // A missing manifest or an unparsable PublishedFileId both come out as 0, meaning not
            // uploaded.
            var publishedFileId = record.Manifest?.PublishedFileIdValue ?? 0;
            // Re-registering with a different upload id (or none) retires the old id first, so a
            // stale id never stays in ownUploadedFileIds.
            if (localUploadedFileIds.TryGetValue(id, out var previousFileId) && previousFileId != publishedFileId)
                ownUploadedFileIds.Remove(previousFileId);
            if (publishedFileId != 0)
            {
                localUploadedFileIds[id] = publishedFileId;
                ownUploadedFileIds.Add(publishedFileId);
            }
            else
            {
                localUploadedFileIds.Remove(id);
            }
            OnChanged?.Invoke();
        }

        /// <summary>Registers an installed Workshop room under its workshop.&lt;fileId&gt; id.
        /// The document's room.roomId is overwritten with that derived id (disk is not
        /// trusted). Raises OnChanged.</summary>
        public static void RegisterWorkshop(UserRoomDocument document, ulong publishedFileId, string installFolder)
        {
            if (document == null || document.room == null || publishedFileId == 0)
            {
                Debug.LogWarning("[UserRoomCatalog] Ignoring RegisterWorkshop with missing room or file id.");
                return;
            }
            var id = UserRoomIds.WorkshopId(publishedFileId);
            // The id comes from the file id alone, so two installs of the same file replace each
            // other instead of coexisting.
            document.room.roomId = id;
            roomsById[id] = document;
            sourceById[id] = UserRoomSource.Workshop;
            // Stored even when installFolder is null, so TryGetWorkshopInstallFolder can return
            // true with a null folder.
            workshopInstallFolders[id] = installFolder;
            OnChanged?.Invoke();
        }

        /// <summary>Removes the room registered under <paramref name="roomId"/>; no-op when unknown.
        /// Raises OnChanged once when something was actually removed.</summary>
        public static void Unregister(string roomId)
        {
            if (string.IsNullOrEmpty(roomId))
                return;
            // Side tables are cleaned even when the room was not in roomsById, but OnChanged fires
            // only on an actual removal.
            bool removed = roomsById.Remove(roomId);
            sourceById.Remove(roomId);
            workshopInstallFolders.Remove(roomId);
            // Drop the old file id of a deleted local room so it no longer counts as our own upload.
            if (localUploadedFileIds.TryGetValue(roomId, out var removedFileId))
            {
                localUploadedFileIds.Remove(roomId);
                ownUploadedFileIds.Remove(removedFileId);
            }
            if (removed)
                OnChanged?.Invoke();
        }

        /// <summary>Removes every registered user room. Raises OnChanged once
        /// when anything was removed.</summary>
        public static void Clear()
        {
            // Checked before clearing so listeners are not told about a change that did not
            // happen.
            bool hadRooms = roomsById.Count > 0;
            roomsById.Clear();
            sourceById.Clear();
            workshopInstallFolders.Clear();
            ownUploadedFileIds.Clear();
            localUploadedFileIds.Clear();
            if (hadRooms)
                OnChanged?.Invoke();
        }

        /// <summary>Whether <paramref name="roomId"/> is registered, and if so its source.</summary>
        public static bool TryGetSource(string roomId, out UserRoomSource source)
        {
            // The out value is Local whenever the call returns false; callers must check the
            // result rather than the source.
            source = UserRoomSource.Local;
            return !string.IsNullOrEmpty(roomId) && sourceById.TryGetValue(roomId, out source);
        }

        /// <summary>True when this PublishedFileId was uploaded by the local player.</summary>
        public static bool IsOwnUploadedItem(ulong publishedFileId)
        {
            return publishedFileId != 0 && ownUploadedFileIds.Contains(publishedFileId);
        }

        /// <summary>Disk folder an installed Workshop room was copied from, when known.</summary>
        public static bool TryGetWorkshopInstallFolder(string roomId, out string installFolder)
        {
            // A null id is looked up as the empty string, which is never stored, so it returns
            // false rather than throwing.
            return workshopInstallFolders.TryGetValue(roomId ?? "", out installFolder);
        }
    }
}
