/*
 * Publishes a locally edited room to Steam Workshop. UploadAsync writes the room file and an
 * optional preview into a per-room staging folder under the store root, builds a
 * WorkshopUploadRequest from the record and the chosen options, and hands it to the workshop
 * service. The option, progress and outcome types carry the button's choices and the result. When
 * the service returns a new published id, it is written to the manifest, the draft is saved and
 * the catalog entry re-registered. Unexpected exceptions become an error outcome, and the staging
 * folder is deleted in every case.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

namespace MelsaVik.Steam.Workshop
{
    /// <summary>업로드 버튼이 넘기는 선택값. 노출 범위와 변경 메모는 업로드마다 고른다.</summary>
    public sealed class WorkshopUploadOptions
    {
        public WorkshopVisibility Visibility;
        /// <summary>
        /// Starts empty, so a request never carries a null note unless the caller sets one.
        /// </summary>
        public string ChangeNote = "";
    }

    /// <summary>업로드 버튼용 결과.</summary>
    public sealed class WorkshopUploadOutcome
    {
        public bool Success;
        public ulong PublishedFileId;
        /// <summary>
        /// Copied from the service result so the button can prompt for the Workshop agreement.
        /// </summary>
        public bool NeedsLegalAgreement;
        public CreatorMessage Error;
    }

    /// <summary>업로드 진행 단계와 진행률.</summary>
    public struct WorkshopUploadProgress
    {
        public string Phase;
        public float Fraction;

        public WorkshopUploadProgress(string phase, float fraction)
        {
            Phase = phase;
            Fraction = fraction;
        }
    }

    /// <summary>워크숍 서비스에 넘기는 업로드 요청.</summary>
    public sealed class WorkshopUploadRequest
    {
        /// <summary>
        /// Comes from the manifest, or 0 when there is no manifest or no id is stored yet.
        /// </summary>
        public ulong PublishedFileId;
        public string Title;
        public string Description;
        public string ContentFolder;
        public string PreviewImagePath;
        public string[] Tags;
        public WorkshopVisibility Visibility;
        public string ChangeNote;
        /// <summary>
        /// Small JSON object that marks the item as a room file, with format and game versions.
        /// </summary>
        public string MetadataJson;
    }

    /// <summary>워크숍 서비스가 돌려주는 업로드 결과.</summary>
    public sealed class WorkshopUploadResult
    {
        public bool Success;
        public ulong PublishedFileId;
        public bool UserNeedsToAcceptWorkshopLegalAgreement;
        public int SteamResultCode;
        public CreatorMessage Error;
        public bool CreatedNewItemButSubmitFailed;
    }

    /// <summary>
    /// 작성 중인 룸을 로컬 파일 형태 그대로 스테이징해서 Steam Workshop에 올린다.
    /// 스테이징 폴더는 실제 룸 폴더와 분리된 별도 위치에 두고, 처리 후 항상 정리한다.
    /// </summary>
    public static class WorkshopRoomUploader
    {
        /// <summary>
        /// Subfolder of the store root; each room stages into its own directory under it.
        /// </summary>
        public const string StagingFolderName = "WorkshopStaging";
        /// <summary>
        /// Every upload carries exactly this one tag.
        /// </summary>
        public const string RoomTag = "Campaign Quest";

        public static async Task<WorkshopUploadOutcome> UploadAsync(
            UserRoomRecord record,
            UserRoomStore store,
            IWorkshopService service,
            WorkshopUploadOptions options,
            IProgress<WorkshopUploadProgress> progress,
            CancellationToken cancellationToken)
        {
            // A null record, document or room all raise ArgumentNullException under the record
            // parameter name.
            if (record?.Document?.room == null) throw new ArgumentNullException(nameof(record));
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (service == null) throw new ArgumentNullException(nameof(service));
            // A null options object uploads with the default visibility value and an empty change
            // note.
            options ??= new WorkshopUploadOptions();

            var outcome = new WorkshopUploadOutcome();
            // Returns before creating any files; Success stays false.
            if (!service.IsAvailable)
            {
                outcome.Error = new CreatorMessage("steamUnavailable");
                return outcome;
            }

            // Staging path is <store root>/WorkshopStaging/<room id>, kept outside the room's own
            // folder.
            var stagingFolder = Path.Combine(store.RootDirectory, StagingFolderName, record.RoomId);
            try
            {
                // Clears leftovers from an earlier run so the uploaded folder holds only this
                // upload's files.
                if (Directory.Exists(stagingFolder)) Directory.Delete(stagingFolder, true);
                Directory.CreateDirectory(stagingFolder);

                // 스테이징은 로컬 형식 그대로 — 다른 사람이 받아 열 수 있는 파일이어야 한다.
                File.WriteAllText(
                    Path.Combine(stagingFolder, "room.dbroom.json"),
                    UserRoomFile.Serialize(record.Document, record.Manifest));

                var previewSource = store.GetPreviewPath(record.RoomId);
                string previewPath = null;
                // With no stored preview, the request is sent with a null preview path.
                if (previewSource != null)
                {
                    previewPath = Path.Combine(stagingFolder, "preview.png");
                    File.Copy(previewSource, previewPath);
                }

                var request = new WorkshopUploadRequest
                {
                    PublishedFileId = record.Manifest?.PublishedFileIdValue ?? 0,
                    Title = record.Title,
                    Description = record.Document.def?.description ?? "",
                    ContentFolder = stagingFolder,
                    PreviewImagePath = previewPath,
                    Tags = new[] { RoomTag },
                    Visibility = options.Visibility,
                    ChangeNote = options.ChangeNote,
                    // 이 아이템이 로컬 룸 파일임을 Steam에서도 추적할 수 있게 한다.
                    MetadataJson = JsonConvert.SerializeObject(new
                    {
                        type = "renravo-room",
                        version = 1,
                        gameVersion = Application.version,
                    }),
                };

                // Progress and cancellation pass straight to the service; a cancellation exception
                // lands in the catch below and gives "unexpectedError".
                var result = await service.UploadAsync(request, progress, cancellationToken);

                // 최초 업로드로 새 아이템이 만들어졌다면 로컬 매니페스트에 기록해, 다음 업로드는 갱신으로 처리한다.
                if (result.PublishedFileId != 0
                    && record.Manifest != null
                    && record.Manifest.PublishedFileIdValue != result.PublishedFileId)
                {
                    // Runs whenever the returned id is non-zero and differs from the stored one,
                    // even if Success is false.
                    record.Manifest.SetPublishedFileId(result.PublishedFileId);
                    store.SaveDraft(record.Document, record.Manifest);
                    // 갱신된 매니페스트로 카탈로그 항목을 다시 등록한다.
                    UserRoomCatalog.RegisterLocal(record);
                }

                outcome.Success = result.Success;
                outcome.PublishedFileId = result.PublishedFileId;
                outcome.NeedsLegalAgreement = result.UserNeedsToAcceptWorkshopLegalAgreement;
                // On success the error is always cleared, whatever the service put there.
                outcome.Error = result.Success ? null : result.Error;
                return outcome;
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(WorkshopRoomUploader)}] Upload failed: {e}");
                // The exception detail goes only to the log; the caller gets a generic error key.
                outcome.Error = new CreatorMessage("unexpectedError");
                return outcome;
            }
            finally
            {
                // 성공/실패와 무관하게 항상 정리한다.
                try
                {
                    // An IOException while deleting is ignored, and the outcome already chosen is
                    // still returned.
                    if (Directory.Exists(stagingFolder)) Directory.Delete(stagingFolder, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
