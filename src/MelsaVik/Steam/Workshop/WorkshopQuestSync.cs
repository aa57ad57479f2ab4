using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// Turns Steam's subscription catalog into the shared quest list, and keeps
    /// that list current as items arrive later. Every failure is quiet: a bad item
    /// is skipped with one log line and the list stays whatever it was.
    /// </summary>
    public static class WorkshopQuestSync
    {
        /// <summary>
        /// Only quest ids this class registered; Refresh removes entries from the catalog solely
        /// through this set.
        /// </summary>
        private static readonly HashSet<string> registeredQuestIds
            = new HashSet<string>(StringComparer.Ordinal);

        private static IWorkshopService boundService;
        private static QuestValidationContext validationContext;

        /// <summary>
        /// Scans the subscription catalog once and reconciles the live workshop
        /// entries with it, so items removed from the subscription disappear too.
        /// Reachable without Steam: availability just means there is nothing to read.
        /// </summary>
        public static async Task RefreshAsync(
            IWorkshopService service = null,
            QuestValidationContext context = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Runs inside the try, so a failure while binding is only logged, like any other
                // refresh failure.
                EnsureBound(service, context);
                if (!boundService.IsAvailable)
                {
                    return;
                }

                IReadOnlyList<InstalledWorkshopItem> items =
                    await boundService.GetSubscribedInstalledItemsAsync(cancellationToken);

                HashSet<string> seenQuestIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (InstalledWorkshopItem item in items)
                {
                    string questId = HandleItem(item);
                    if (questId != null)
                    {
                        // Parse and validation failures return null, so a previously live quest
                        // whose item became invalid drops out of the catalog below.
                        seenQuestIds.Add(questId);
                    }
                }

                // Only workshop entries are reconciled: local files are managed by
                // UserQuestStore and must never be unregistered from here.
                registeredQuestIds.RemoveWhere(questId =>
                {
                    if (seenQuestIds.Contains(questId))
                    {
                        return false;
                    }

                    UserQuestCatalog.Unregister(questId);
                    return true;
                });
                // Adds ids that were new this scan; ids that were already there are kept by the
                // RemoveWhere above.
                registeredQuestIds.UnionWith(seenQuestIds);

                Debug.Log($"[WorkshopQuestSync] {seenQuestIds.Count} workshop quest(s) registered.");
            }
            catch (Exception exception)
            {
                Debug.LogError($"[WorkshopQuestSync] Refresh failed: {exception}");
            }
        }

        /// <summary>
        /// Handler for IWorkshopService.ItemInstalled. Fires whenever Steam
        /// finishes installing an item, so a quest can appear without waiting for
        /// the next refresh.
        /// </summary>
        public static void HandleItemInstalled(InstalledWorkshopItem item)
        {
            // Goes through the same validation as a refresh; a re-install of an already live quest
            // just registers it again.
            string questId = HandleItem(item);
            if (questId != null)
            {
                registeredQuestIds.Add(questId);
            }
        }

        /// <summary>
        /// Drops the service binding and this session's reconciliation set.
        /// </summary>
        public static void Reset()
        {
            if (boundService != null)
            {
                boundService.ItemInstalled -= HandleItemInstalled;
            }

            boundService = null;
            validationContext = null;
            registeredQuestIds.Clear();
        }

        private static void EnsureBound(IWorkshopService service, QuestValidationContext context)
        {
            // The first non-null context wins; later calls cannot replace it until Reset.
            if (validationContext == null)
            {
                validationContext = context;
            }

            // Without an explicit service, prefer whatever is already bound.
            if (boundService != null && (service == null || service == boundService))
            {
                return;
            }

            // Unsubscribe from the old service so a swapped service does not keep feeding items
            // in.
            if (boundService != null)
            {
                boundService.ItemInstalled -= HandleItemInstalled;
            }

            // With no service bound and none given, a real Steam service is created and listens
            // from then on.
            boundService = service ?? new SteamWorkshopService();
            boundService.ItemInstalled += HandleItemInstalled;
        }

        /// <summary>
        /// Validates one installed item and registers it. Returns the questId that
        /// is now live, or null when the item was skipped.
        /// </summary>
        private static string HandleItem(InstalledWorkshopItem item)
        {
            try
            {
                if (item == null || item.PublishedFileId == 0UL)
                {
                    return null;
                }

                // Items this account published itself are skipped, so the catalog does not list
                // the same quest twice.
                if (UserQuestCatalog.IsOwnUploadedItem(item.PublishedFileId))
                {
                    return null;
                }

                // 4194304 bytes is 4 MiB; an item larger than that on disk is refused before any
                // of its files are read.
                if (item.SizeOnDisk > 4194304UL)
                {
                    Debug.LogWarning(
                        $"[WorkshopQuestSync] Skipping item {item.PublishedFileId}: " +
                        $"{item.SizeOnDisk} bytes on disk (max 4194304).");
                    return null;
                }

                string filePath = FindQuestFile(item.InstallFolder);
                if (filePath == null)
                {
                    // Room items carry no quest file and are skipped without a warning.
                    if (!File.Exists(Path.Combine(item.InstallFolder ?? "", "room.dbroom.json")))
                    {
                        Debug.LogWarning(
                            $"[WorkshopQuestSync] Skipping item {item.PublishedFileId}: no " +
                            $"quest.dbquest.json in {item.InstallFolder}.");
                    }

                    return null;
                }

                UserQuestParseResult parsed = UserQuestFile.ParseFile(filePath);
                if (!parsed.Success)
                {
                    Debug.LogWarning(
                        $"[WorkshopQuestSync] Skipping item {item.PublishedFileId}: {parsed.Error}");
                    return null;
                }

                // The id comes from the Workshop item, not from the file, so two items cannot
                // collide through their file contents.
                string questId = UserQuestIds.WorkshopId(item.PublishedFileId);
                parsed.Quest.QuestId = questId;
                parsed.Quest.Id = questId;

                QuestValidationReport report = QuestValidator.Validate(
                    parsed.Quest,
                    validationContext ?? QuestValidationContext.CreateDefault());
                if (!report.IsValid)
                {
                    Debug.LogWarning(
                        $"[WorkshopQuestSync] Skipping item {item.PublishedFileId}: {report.Summarize()}");
                    return null;
                }

                UserQuestCatalog.RegisterWorkshop(parsed.Quest, item.PublishedFileId, item.InstallFolder);
                return questId;
            }
            catch (Exception exception)
            {
                // Any exception skips only this item; the null-conditional keeps a null item from
                // failing the log line itself.
                Debug.LogWarning(
                    $"[WorkshopQuestSync] Skipping item {item?.PublishedFileId}: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// Resolves the quest file inside an installed item: the canonical
        /// quest.dbquest.json when present, otherwise the item's single quest file.
        /// Null when there is none or it is ambiguous (several candidates).
        /// </summary>
        private static string FindQuestFile(string installFolder)
        {
            if (string.IsNullOrEmpty(installFolder) || !Directory.Exists(installFolder))
            {
                return null;
            }

            string canonical = Path.Combine(installFolder, "quest.dbquest.json");
            if (File.Exists(canonical))
            {
                return canonical;
            }

            // Zero or several matches both count as no quest file; the name is never used to
            // choose between candidates.
            string[] candidates = Directory.GetFiles(installFolder, "*.dbquest.json");
            if (candidates.Length != 1)
            {
                return null;
            }

            return candidates[0];
        }
    }
}
