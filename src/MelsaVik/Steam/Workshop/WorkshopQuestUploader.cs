using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// Publishes one saved quest to the Workshop: stages its file and preview,
    /// uploads them and records the resulting item id.
    /// </summary>
    public static class WorkshopQuestUploader
    {
        /// <summary>Staging folder name under the user-quest store's root.</summary>
        public const string StagingFolderName = "WorkshopStaging";

        /// <summary>The single tag every uploaded quest carries.</summary>
        public const string QuestTag = "Party Quest";

        /// <summary>
        /// Publishes (or re-publishes) one saved quest record.
        /// Consumes only the quest file, manifest and preview.
        /// </summary>
        public static async Task<WorkshopUploadOutcome> UploadAsync(
            UserQuestRecord record,
            UserQuestStore store,
            IWorkshopService service,
            WorkshopUploadOptions options,
            IProgress<WorkshopUploadProgress> progress,
            CancellationToken cancellationToken)
        {
            // Null record and record without a quest both report as the record argument.
            if (record?.Quest == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // Missing options fall back to the defaults from WorkshopUploadOptions.
            options ??= new WorkshopUploadOptions();
            WorkshopUploadOutcome outcome = new WorkshopUploadOutcome();

            if (!service.IsAvailable)
            {
                outcome.Error = new CreatorMessage("steamUnavailable");
                return outcome;
            }

            // Steam Workshop consumes one content folder and one preview image, so
            // the upload is staged beside the store.
            string stagingFolder = Path.Combine(
                store.RootDirectory,
                StagingFolderName,
                record.QuestId);

            try
            {
                // Clears leftovers from an earlier upload whose cleanup failed, so no stale files
                // are published.
                if (Directory.Exists(stagingFolder))
                {
                    Directory.Delete(stagingFolder, recursive: true);
                }

                Directory.CreateDirectory(stagingFolder);

                // The quest file is the published content.
                File.WriteAllText(
                    Path.Combine(stagingFolder, "quest.dbquest.json"),
                    UserQuestFile.Serialize(record.Quest, record.Manifest));

                string previewSource = store.GetPreviewPath(record.QuestId);
                string previewPath = null;
                if (previewSource != null)
                {
                    previewPath = Path.Combine(stagingFolder, "preview.png");
                    // Copied after the folder was recreated, so it cannot hit an existing file.
                    File.Copy(previewSource, previewPath);
                }

                WorkshopUploadRequest request = new WorkshopUploadRequest
                {
                    PublishedFileId = record.Manifest?.PublishedFileIdValue ?? 0UL,
                    Title = record.Quest.Title,
                    Description = record.Quest.Description,
                    ContentFolder = stagingFolder,
                    PreviewImagePath = previewPath,
                    Tags = new[] { QuestTag },
                    Visibility = options.Visibility,
                    ChangeNote = options.ChangeNote,
                    MetadataJson = JsonConvert.SerializeObject(new
                    {
                        schemaVersion = 1,
                        gameVersion = Application.version
                    })
                };

                WorkshopUploadResult uploaded = await service.UploadAsync(request, progress, cancellationToken);

                // Record the item id once Steam reports one, so later edits update the
                // same item instead of creating a new one.
                if (uploaded.PublishedFileId != 0UL
                    && record.Manifest != null
                    && record.Manifest.PublishedFileIdValue != uploaded.PublishedFileId)
                {
                    record.Manifest.SetPublishedFileId(uploaded.PublishedFileId);
                    store.SaveDraft(record.Quest, record.Manifest);
                    // Re-registers the local entry so the catalog sees the new id and treats the
                    // item as the account's own.
                    UserQuestCatalog.RegisterLocal(record);
                }

                outcome.Success = uploaded.Success;
                outcome.PublishedFileId = uploaded.PublishedFileId;
                outcome.NeedsLegalAgreement = uploaded.UserNeedsToAcceptWorkshopLegalAgreement;
                // Error is only passed on for failures; on success it is always null.
                outcome.Error = uploaded.Success ? null : uploaded.Error;
                return outcome;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[WorkshopQuestUploader] Upload failed: {exception}");
                outcome.Error = new CreatorMessage("unexpectedError");
                return outcome;
            }
            finally
            {
                // Deleted on every path, including errors and cancellation.
                try
                {
                    if (Directory.Exists(stagingFolder))
                    {
                        Directory.Delete(stagingFolder, recursive: true);
                    }
                }
                catch (IOException)
                {
                    // Best effort: the next upload replaces the staging folder anyway;
                    // a failure here must never mask the upload's own outcome.
                }
            }
        }
    }
}
