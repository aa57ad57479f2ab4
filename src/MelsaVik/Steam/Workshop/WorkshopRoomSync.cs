/*
 * Keeps the user room catalog in step with installed Steam Workshop items. RefreshAsync binds a
 * workshop service, subscribing HandleItemInstalled to its install event, then lists installed
 * items, turns each into a validated room through HandleItem, and unregisters rooms whose items
 * are gone. The static registeredRoomIds set records which rooms this class registered, so a
 * refresh removes only its own entries. Reset drops the binding and that set. A bad item is logged
 * and skipped, and a failed refresh is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// 구독/설치된 워크숍 아이템을 룸 카탈로그로 합류시키는 어댑터.
    /// 실패는 로깅 후 건너뛰고 — 카탈로그 로딩 경로가 어떤 상황에서도 막히지 않도록 한다.
    /// </summary>
    public static class WorkshopRoomSync
    {
        /// <summary>
        /// Room ids this class has put into the catalog, shared by refreshes and install events;
        /// ordinal, so ids differing only in case are distinct.
        /// </summary>
        static readonly HashSet<string> registeredRoomIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bound once and kept across refreshes; HandleItemInstalled stays subscribed to its
        /// ItemInstalled event until another service replaces it or Reset runs.
        /// </summary>
        static IWorkshopService boundService;
        static Syretec.RoomValidationContext validationContext;

        /// <summary>
        /// 현재 설치본 전체를 기준으로 카탈로그를 재구성한다.
        /// 제거된 아이템의 룸은 다시 내려받아지기 전까지 카탈로그에서 빠진다.
        /// </summary>
        public static async Task RefreshAsync(
            IWorkshopService service = null,
            Syretec.RoomValidationContext context = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                EnsureBound(service, context);
                // With the service unavailable the method returns before touching the catalog, so
                // previously registered rooms remain.
                if (!boundService.IsAvailable) return;

                var items = await boundService.GetSubscribedInstalledItemsAsync(cancellationToken);

                var seenRoomIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in items)
                {
                    var roomId = HandleItem(item);
                    if (roomId != null) seenRoomIds.Add(roomId);
                }

                // Removes only rooms this class registered earlier that were not seen in this
                // pass. Registered {A,B} and seen {B,C} unregisters A and leaves {B,C}.
                registeredRoomIds.RemoveWhere(roomId =>
                {
                    if (seenRoomIds.Contains(roomId)) return false;
                    Syretec.UserRoomCatalog.Unregister(roomId);
                    return true;
                });
                registeredRoomIds.UnionWith(seenRoomIds);

                Debug.Log($"[{nameof(WorkshopRoomSync)}] {seenRoomIds.Count} workshop room(s) registered.");
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(WorkshopRoomSync)}] Refresh failed: {e}");
            }
        }

        /// <summary>새 설치본 하나를 즉시 합류시킨다. 완료를 기다릴 수 없는 이벤트 경로용.</summary>
        public static void HandleItemInstalled(InstalledWorkshopItem item)
        {
            // Install events only add rooms; removal happens only in RefreshAsync.
            var roomId = HandleItem(item);
            if (roomId != null) registeredRoomIds.Add(roomId);
        }

        /// <summary>테스트용 상태 초기화.</summary>
        public static void Reset()
        {
            // Unsubscribes first so a discarded service no longer calls into this class.
            if (boundService != null)
                boundService.ItemInstalled -= HandleItemInstalled;
            boundService = null;
            validationContext = null;
            registeredRoomIds.Clear();
        }

        static void EnsureBound(IWorkshopService service, Syretec.RoomValidationContext context)
        {
            // Only the first non-null context is kept; later contexts are ignored until Reset.
            if (validationContext == null) validationContext = context;
            if (boundService != null)
            {
                // A null service or the one already bound keeps the current binding; a different
                // service takes over the event subscription.
                if (service == null || ReferenceEquals(service, boundService)) return;
            }

            if (boundService != null) boundService.ItemInstalled -= HandleItemInstalled;
            boundService = service ?? new SteamWorkshopService();
            boundService.ItemInstalled += HandleItemInstalled;
        }

        static string HandleItem(InstalledWorkshopItem item)
        {
            try
            {
                // A PublishedFileId of 0 is treated as no item.
                if (item == null || item.PublishedFileId == 0) return null;

                var file = FindRoomFile(item.InstallFolder);
                if (file == null) return null; // 룸이 아닌 아이템(모드 컬렉션 등)

                // 내가 업로드한 아이템이 구독 목록에 섞여 돌아온 경우 — 이미 로컬로 등록돼 있다.
                if (Syretec.UserRoomCatalog.IsOwnUploadedItem(item.PublishedFileId)) return null;

                // 4 × 1024 × 1024 = 4,194,304 bytes, checked against the item's whole size on
                // disk.
                const long maxBytes = 4 * 1024 * 1024;
                if (item.SizeOnDisk > (ulong)maxBytes)
                {
                    Debug.LogWarning($"[{nameof(WorkshopRoomSync)}] Skipping item {item.PublishedFileId}: {item.SizeOnDisk} bytes on disk (max {maxBytes}).");
                    return null;
                }

                var parsed = Syretec.UserRoomFile.ParseFile(file);
                if (!parsed.Success)
                {
                    Debug.LogWarning($"[{nameof(WorkshopRoomSync)}] Skipping item {item.PublishedFileId}: {parsed.Error}");
                    return null;
                }

                // roomId는 아이템 식별자에서 파생(위조 방지) — 파일에 적힌 값을 덮어쓴다.
                var roomId = Syretec.UserRoomIds.WorkshopId(item.PublishedFileId);
                // The room id comes from the published file id, overriding whatever id the file
                // contains.
                var doc = parsed.Document;
                doc.room.roomId = roomId;
                doc.room.behaviorId = null; // 워크숍 룸은 스크립트 동작을 갖지 않는다

                // With no bound context, a default context is created for each item.
                var report = Syretec.RoomValidator.Validate(doc, validationContext ?? Syretec.RoomValidationContext.CreateDefault());
                if (!report.IsValid)
                {
                    Debug.LogWarning($"[{nameof(WorkshopRoomSync)}] Skipping item {item.PublishedFileId}: {report.Summarize()}");
                    return null;
                }

                Syretec.UserRoomCatalog.RegisterWorkshop(doc, item.PublishedFileId, item.InstallFolder);
                return roomId;
            }
            catch (Exception e)
            {
                // The item may be null here, hence the null-conditional access.
                Debug.LogWarning($"[{nameof(WorkshopRoomSync)}] Skipping item {item?.PublishedFileId}: {e.Message}");
                return null;
            }
        }

        /// <summary>표준 파일명(room.dbroom.json)을 우선하고, 없으면 이 형식의 파일이 정확히 하나일 때만 받는다.</summary>
        static string FindRoomFile(string installFolder)
        {
            // A missing or nonexistent folder means the item is not a room.
            if (string.IsNullOrEmpty(installFolder) || !Directory.Exists(installFolder)) return null;

            var canonical = Path.Combine(installFolder, "room.dbroom.json");
            if (File.Exists(canonical)) return canonical;

            // Without the canonical name, two or more candidate files count as no room, as does
            // none.
            var candidates = Directory.GetFiles(installFolder, "*.dbroom.json");
            return candidates.Length == 1 ? candidates[0] : null;
        }
    }
}
