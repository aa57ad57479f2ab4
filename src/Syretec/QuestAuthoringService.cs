/*
 * Coordinates player quest authoring on top of a UserQuestStore: drafts are created, saved,
 * duplicated, deleted, exported and imported through the store, and SaveDraft and ImportFromJson
 * keep UserQuestCatalog in step with validation results. Workshop upload runs three checks in
 * order (accepted UGC terms, an existing draft, a valid quest) and reports a failure as a
 * CreatorMessage in the outcome rather than throwing, before handing off to WorkshopQuestUploader.
 * Terms acceptance is a small JSON file in the store root, read once and cached per instance.
 * Constructor defaults supply the validation context and workshop service, and a static Instance
 * builds one service lazily.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.Steam.Workshop;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// High-level flows for player-created quests: create draft, save, delete, duplicate, export, and import.
    ///
    /// UI code should call this service (not raw file paths) so validation, catalog refresh, and manifest
    /// defaults stay consistent.
    /// </summary>
    public sealed class QuestAuthoringService
    {
        public const string ConsentFileName = "ugc-consent.json";
        /// <summary>
        /// Acceptance counts only when the stored termsVersion is at least this value, so raising
        /// it to 2 makes a stored version 1 read as not accepted.
        /// </summary>
        public const int CurrentUgcTermsVersion = 1;

        /// <summary>
        /// Built on the first Instance read; ResetInstance nulls it so the next read constructs a
        /// fresh service with a fresh consent cache.
        /// </summary>
        private static QuestAuthoringService instance;

        private readonly UserQuestStore store;
        private readonly QuestValidationContext validationContext;
        private readonly IWorkshopService workshopService;
        /// <summary>
        /// Null means consent not yet read; once set, it is never cleared, so later changes to the
        /// consent file on disk are not seen by this instance.
        /// </summary>
        private bool? acceptedUgcTermsCache;

        public QuestAuthoringService(
            UserQuestStore store,
            QuestValidationContext validationContext = null,
            IWorkshopService workshopService = null)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.validationContext = validationContext ?? QuestValidationContext.CreateDefault();
            this.workshopService = workshopService ?? new SteamWorkshopService();
        }

        /// <summary>Lazily created default instance using <see cref="UserQuestStore.CreateDefault"/>.</summary>
        public static QuestAuthoringService Instance =>
            instance ??= new QuestAuthoringService(UserQuestStore.CreateDefault());

        /// <summary>Tests only.</summary>
        public static void ResetInstance() => instance = null;

        public UserQuestStore Store => store;

        /// <summary>Directory where exported quest files are written.</summary>
        public string ExportDirectory
        {
            get
            {
                // Reading the property creates the folder each time, so callers can write into the
                // returned path straight away.
                var dir = Path.Combine(store.RootDirectory, "Exports");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Create a minimal one-scene quest draft and return its record.</summary>
        public UserQuestRecord CreateNewDraft(string title, string firstSceneName)
        {
            string id = UserQuestIds.NewLocalId();
            // Id and QuestId share one fresh local id, and firstSceneId points at the only scene,
            // "scene_1"; a null title or scene name becomes an empty string after trimming.
            var quest = new QuestData(
                id: id,
                questId: id,
                title: title?.Trim() ?? "",
                description: "",
                fullDetails: "",
                characters: new System.Collections.Generic.List<QuestCharacter>(),
                combatEnvironments: null,
                firstSceneId: "scene_1",
                scenes: new System.Collections.Generic.Dictionary<string, QuestScene>
                {
                    {
                        "scene_1",
                        new QuestScene(
                            id: "scene_1",
                            displayName: firstSceneName?.Trim() ?? "",
                            description: "",
                            environmentId: "Tavern",
                            combatEnvironments: null,
                            introMessages: new System.Collections.Generic.List<NarrativeMessage>
                            {
                                new NarrativeMessage(new System.Collections.Generic.List<DialogueLine>
                                {
                                    new DialogueLine { text = "", speaker = null },
                                },
                                "msg_1", null, null, true, false, false, false, null, null, null),
                            },
                            new System.Collections.Generic.List<QuestCharacter>(),
                            new System.Collections.Generic.List<EnvironmentObject>(),
                            new System.Collections.Generic.List<SceneConnection>(),
                            false)
                    },
                });

            // Saved straight through the store with a default manifest, with no validation and no
            // catalog registration, unlike SaveDraft.
            return store.SaveDraft(quest, CreateManifest());
        }

        public System.Collections.Generic.IReadOnlyList<UserQuestRecord> ListDrafts() => store.ListQuests();

        public UserQuestRecord LoadDraft(string questId) => store.Load(questId);

        public QuestValidationReport Validate(QuestData quest) => QuestValidator.Validate(quest, validationContext);

        /// <summary>Save draft and re-register in <see cref="UserQuestCatalog"/> when valid.</summary>
        public UserQuestRecord SaveDraft(QuestData quest, UserQuestManifest manifest)
        {
            // A null manifest is replaced, an empty author is filled from the platform name, and
            // CreatedWithVersion is overwritten with the running app version on every save.
            manifest ??= CreateManifest();
            if (string.IsNullOrEmpty(manifest.AuthorName))
            {
                manifest.AuthorName = GetAuthorName();
            }

            manifest.CreatedWithVersion = Application.version;

            // The draft is persisted before validation, so invalid work is still kept; validation
            // only decides catalog membership.
            var record = store.SaveDraft(quest, manifest);
            var report = Validate(quest);
            if (report.IsValid)
            {
                UserQuestCatalog.RegisterLocal(record);
            }
            else
            {
                // Unregistering on failure removes an earlier valid version from the catalog once
                // an edit breaks the quest.
                UserQuestCatalog.Unregister(quest.QuestId);
            }

            return record;
        }

        public void DeleteDraft(string questId)
        {
            store.Delete(questId);
            UserQuestCatalog.Unregister(questId);
        }

        /// <summary>Copy a quest (any source) into a new local draft with a fresh id.</summary>
        public UserQuestRecord DuplicateQuest(QuestData source, string title = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Cloning leaves the source untouched; Id and QuestId both get the new id so they
            // match, Enabled is forced on, and the title changes only when a non-blank one is
            // given.
            var copy = QuestJson.Clone(source);
            string id = UserQuestIds.NewLocalId();
            copy.QuestId = id;
            copy.Id = id;
            copy.Enabled = true;
            if (!string.IsNullOrWhiteSpace(title))
            {
                copy.Title = title.Trim();
            }

            return store.SaveDraft(copy, CreateManifest());
        }

        /// <summary>Export to the given or default Exports folder; throws InvalidOperationException when invalid.</summary>
        public string Export(string questId, string destinationDirectory = null)
        {
            // A missing draft or a failing validation throws InvalidOperationException, the latter
            // carrying the report summary; otherwise the result comes from
            // QuestImportExport.ExportToFile.
            var record = store.Load(questId)
                ?? throw new InvalidOperationException($"No draft found for '{questId}'.");

            var report = Validate(record.Quest);
            if (!report.IsValid)
            {
                throw new InvalidOperationException("Fix validation errors before exporting: " + report.Summarize());
            }

            return QuestImportExport.ExportToFile(questId, store, destinationDirectory ?? ExportDirectory);
        }

        /// <summary>Import an exported quest; registers immediately when valid.</summary>
        public QuestImportResult ImportFromJson(string json)
        {
            // The service's validation context goes to the import, and only a successful result is
            // registered; a failed result is returned unchanged.
            var result = QuestImportExport.ImportFromJson(json, store, validationContext);
            if (result.Success)
            {
                UserQuestCatalog.RegisterLocal(result.Record);
            }

            return result;
        }

        // -------------------------------------------------------------------------
        // Steam Workshop
        // -------------------------------------------------------------------------

        /// <summary>Whether the workshop service is ready for publish actions.</summary>
        public bool WorkshopAvailable => workshopService.IsAvailable;

        /// <summary>Publish or update the quest content item described by the given local draft record.</summary>
        public async Task<WorkshopUploadOutcome> UploadToWorkshopAsync(
            string questId,
            WorkshopUploadOptions options,
            IProgress<WorkshopUploadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Because the terms check runs first, a player without consent gets ugcTermsRequired
            // even for a missing or invalid draft.
            if (!HasAcceptedUgcTerms)
            {
                return new WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("ugcTermsRequired"),
                };
            }

            var record = store.Load(questId);
            if (record == null)
            {
                return new WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("draftNotFound"),
                };
            }

            var report = Validate(record.Quest);
            if (!report.IsValid)
            {
                // The error count travels as the "count" parameter, so a report with 3 errors
                // yields key uploadInvalid with count=3.
                return new WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("uploadInvalid", ("count", report.Errors.Count)),
                };
            }

            return await WorkshopQuestUploader.UploadAsync(
                record, store, workshopService, options, progress, cancellationToken);
        }

        /// <summary>Open the workshop page for the record's published item (no-op if unpublished).</summary>
        public void OpenWorkshopPage(string questId)
        {
            // Zero stands for no draft, no manifest or no published id, and in each case no page
            // is opened.
            ulong fileId = store.Load(questId)?.Manifest?.PublishedFileIdValue ?? 0;
            if (fileId != 0)
            {
                workshopService.OpenWorkshopItemPage(fileId);
            }
        }

        public void OpenWorkshopLegalAgreement() => workshopService.OpenWorkshopLegalAgreementPage();

        // -------------------------------------------------------------------------
        // UGC terms / legal affirmation
        // -------------------------------------------------------------------------

        /// <summary>
        /// True once the player has accepted the current UGC terms version on this machine. Publishing
        /// requires this acceptance.
        /// </summary>
        public bool HasAcceptedUgcTerms
        {
            get
            {
                // The file is read only on the first access; a missing or unreadable file yields
                // version 0, which is below the current version and so not accepted.
                acceptedUgcTermsCache ??= ReadConsentVersion() >= CurrentUgcTermsVersion;
                return acceptedUgcTermsCache.Value;
            }
        }

        /// <summary>Record acceptance of the current UGC terms version (UI affirmation step).</summary>
        public void RecordUgcTermsAcceptance()
        {
            // The store root is created first so the write succeeds on a fresh install; the cache
            // becomes true only after the write returns, so a failed write leaves it unchanged.
            Directory.CreateDirectory(store.RootDirectory);
            var record = new UgcConsentRecord
            {
                termsVersion = CurrentUgcTermsVersion,
                acceptedUtc = DateTime.UtcNow.ToString("o"),
            };
            File.WriteAllText(GetConsentPath(), JsonConvert.SerializeObject(record));
            acceptedUgcTermsCache = true;
        }

        /// <summary>
        /// Consent records are local only (user root), separate from sharable quest manifests.
        /// </summary>
        private int ReadConsentVersion()
        {
            // Any read or parse failure is logged and treated as version 0, so a damaged consent
            // file means terms must be accepted again.
            try
            {
                string path = GetConsentPath();
                if (!File.Exists(path))
                {
                    return 0;
                }

                var record = JsonConvert.DeserializeObject<UgcConsentRecord>(File.ReadAllText(path));
                // A file that deserializes to null also counts as version 0.
                return record?.termsVersion ?? 0;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[QuestAuthoringService] Could not read UGC consent: {e.Message}");
                return 0;
            }
        }

        private string GetConsentPath() => Path.Combine(store.RootDirectory, ConsentFileName);

        [Serializable]
        private class UgcConsentRecord
        {
            /// <summary>
            /// Json.NET writes these public fields under their own names, so renaming them changes
            /// the JSON keys that ReadConsentVersion expects.
            /// </summary>
            public int termsVersion;
            public string acceptedUtc;
        }

        /// <summary>
        /// Fresh manifests used by create, duplicate and a null-manifest save carry the platform
        /// author name and the running app version.
        /// </summary>
        private UserQuestManifest CreateManifest()
        {
            return new UserQuestManifest
            {
                AuthorName = GetAuthorName(),
                CreatedWithVersion = Application.version,
            };
        }

        private static string GetAuthorName()
        {
            try
            {
                // A null name or any exception from the platform lookup becomes an empty string,
                // so this never returns null.
                return SteamManager.GetPlatformPlayerName() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
