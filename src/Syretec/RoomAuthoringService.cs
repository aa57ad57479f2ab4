/*
 * Wraps room drafting behind one object. New drafts are built from a blank ten-by-seven layout or
 * a starter template, saved through the injected store, and validated against one shared
 * validation context. From there a draft can be exported, imported or uploaded to the Steam
 * Workshop. Saving, deleting and importing also keep the static room catalog in step with
 * validation, so only drafts that pass validation are registered for the session. Upload is gated
 * in a fixed order: terms consent, then the draft must load, then it must validate, and only then
 * does the uploader run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>
    /// Room-side mirror of <see cref="QuestAuthoringService"/> — one seam behind the room editor so it
    /// never touches the store, validation, export, or Workshop APIs directly.
    /// </summary>
    public sealed class RoomAuthoringService
    {
        /// <summary>
        /// Built lazily by Instance; ResetInstance clears it so the next access constructs a fresh
        /// service with the default store.
        /// </summary>
        private static RoomAuthoringService instance;

        private readonly UserRoomStore store;
        private readonly RoomValidationContext validationContext;
        private readonly MelsaVik.Steam.Workshop.IWorkshopService workshopService;
        /// <summary>
        /// Consent is read and recorded through delegates rather than stored here, so the answer is
        /// always whatever the delegate reports at call time.
        /// </summary>
        private readonly Func<bool> hasUgcConsent;
        private readonly Action recordUgcConsent;

        public RoomAuthoringService(UserRoomStore store, RoomValidationContext validationContext = null,
                                    MelsaVik.Steam.Workshop.IWorkshopService workshopService = null,
                                    Func<bool> hasUgcConsent = null, Action recordUgcConsent = null)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            // Only the store is required; a null validation context or Workshop service falls back
            // to the default context or the Steam-backed service.
            this.validationContext = validationContext ?? RoomValidationContext.CreateDefault();
            this.workshopService = workshopService ?? new MelsaVik.Steam.Workshop.SteamWorkshopService();
            // The defaults are lambdas, so QuestAuthoringService.Instance is resolved on each
            // call, not at construction, and room and quest authoring read and write the same
            // acceptance.
            this.hasUgcConsent = hasUgcConsent ?? (() => QuestAuthoringService.Instance.HasAcceptedUgcTerms);
            this.recordUgcConsent = recordUgcConsent ?? (() => QuestAuthoringService.Instance.RecordUgcTermsAcceptance());
        }

        /// <summary>
        /// The first access builds the service on the default room store, with every other
        /// dependency taking its constructor default.
        /// </summary>
        public static RoomAuthoringService Instance => instance ?? (instance = new RoomAuthoringService(UserRoomStore.CreateDefault()));

        public static void ResetInstance() => instance = null;

        public UserRoomStore Store => store;

        /// <summary>Where exported <c>.dbroom.json</c> files land; created on demand under the store root.</summary>
        public string ExportDirectory
        {
            get
            {
                // Each read creates the folder if it is missing, so callers can write into the
                // returned path without checking it first.
                string path = Path.Combine(store.RootDirectory, "Exports");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public UserRoomRecord CreateNewDraft(string title)
        {
            string roomId = UserRoomIds.NewLocalId();
            // Column 5, row 3 sits near the middle of the 10 by 7 grid set below; the return
            // stairs are placed on this cell.
            int originColumn = 5;
            int originRow = 3;
            // The eight cells around the origin get formation spawns.
            var formationSpawns = new List<SpawnPoint>();
            // dCol and dRow each run from -1 to 1, giving nine offsets. Skipping (0,0) leaves
            // eight spawns, in order (4,2), (4,3), (4,4), (5,2), (5,4), (6,2), (6,3), (6,4), all
            // facing S.
            for (int dCol = -1; dCol <= 1; dCol++)
            {
                for (int dRow = -1; dRow <= 1; dRow++)
                {
                    // The centre cell gets no spawn because the stairs object is placed on it.
                    if (dCol == 0 && dRow == 0)
                    {
                        continue;
                    }

                    formationSpawns.Add(new SpawnPoint
                    {
                        x = originColumn + dCol,
                        y = originRow + dRow,
                        facing = "S",
                    });
                }
            }

            var document = new UserRoomDocument
            {
                def = new UserRoomDefinition
                {
                    title = (title ?? "").Trim(),
                },
                room = new RoomData
                {
                    roomId = roomId,
                    grid = new GridDimensions { width = 10, height = 7 },
                    spawnPoints = formationSpawns,
                    objects = new List<RoomObject>
                    {
                        new RoomObject
                        {
                            id = "return_stairs",
                            type = "stairs",
                            prefab = "Shared/Stairs",
                            pos = new[] { originColumn, originRow },
                        },
                    },
                },
            };
            // The blank draft is saved at once with a fresh manifest, but it is not registered in
            // the catalog here.
            return store.SaveDraft(document, CreateManifest());
        }

        /// <summary>Shipped starter layouts for the new-room picker.</summary>
        public IReadOnlyList<UserRoomTemplates.TemplateInfo> StarterTemplates => UserRoomTemplates.Starters;

        /// <summary>Builds a draft from a shipped starter instead of the blank room.</summary>
        public UserRoomRecord CreateFromTemplate(string templateRoomId, string title)
        {
            // The template builder receives a fresh local id and the context's combatant filter,
            // and its document is saved like a blank draft.
            UserRoomDocument document = UserRoomTemplates.BuildDraftDocument(
                templateRoomId, UserRoomIds.NewLocalId(), title, validationContext.CombatantAllowed);
            return store.SaveDraft(document, CreateManifest());
        }

        public IReadOnlyList<UserRoomRecord> ListDrafts() => store.ListRooms();

        public UserRoomRecord LoadDraft(string roomId) => store.Load(roomId);

        public RoomValidationReport Validate(UserRoomDocument document)
            => RoomValidator.Validate(document, validationContext);

        /// <summary>
        /// Persists to the store and, when valid, updates the in-memory catalog so the room is
        /// hireable this session without a restart. Invalid rooms stay on disk but leave the catalog.
        /// </summary>
        public UserRoomRecord SaveDraft(UserRoomDocument document, UserRoomManifest manifest)
        {
            // A null manifest is replaced with a new one; a manifest that is passed in is changed
            // in place, and the caller sees those changes.
            if (manifest == null)
            {
                manifest = CreateManifest();
            }
            // An author name that is already set is kept. Only an empty one is filled from the
            // platform name, which may itself come back empty.
            if (string.IsNullOrEmpty(manifest.AuthorName))
            {
                manifest.AuthorName = GetAuthorName();
            }
            // The build version is overwritten on every save, so the manifest records the build
            // that last saved the draft, not the one that created it.
            manifest.CreatedWithVersion = UnityEngine.Application.version;

            // The draft is written before validation, so invalid work is kept on disk; validation
            // decides only catalog membership.
            UserRoomRecord record = store.SaveDraft(document, manifest);

            if (Validate(document).IsValid)
            {
                UserRoomCatalog.RegisterLocal(record);
            }
            else
            {
                // This removes a room that was valid on an earlier save and has just become
                // invalid.
                UserRoomCatalog.Unregister(document.RoomId);
            }
            return record;
        }

        public void DeleteDraft(string roomId)
        {
            // Disk is removed first, then the catalog entry, so the room stops being hireable even
            // if it was registered earlier.
            store.Delete(roomId);
            UserRoomCatalog.Unregister(roomId);
        }

        public UserRoomRecord DuplicateRoom(UserRoomDocument source, string title = null)
        {
            if (source?.room == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // The clone is edited, never the source, so the open document keeps its id and
            // behavior link.
            var clone = RoomJson.Clone(source);
            clone.room.roomId = UserRoomIds.NewLocalId();
            // A copy gets its own id and drops the behavior link.
            clone.room.behaviorId = null;
            // A missing definition is created so a title can be set. A null or blank title leaves
            // the source's title on the copy.
            clone.def ??= new UserRoomDefinition();
            if (!string.IsNullOrWhiteSpace(title))
            {
                clone.def.title = title.Trim();
            }

            // The copy is saved but not validated or registered; it joins the catalog only once it
            // goes through SaveDraft.
            return store.SaveDraft(clone, CreateManifest());
        }

        /// <summary>Exports a validated draft to the Exports folder. Throws if the room does not validate.</summary>
        public string Export(string roomId, string destinationDirectory = null)
        {
            // Export reports failure by throwing, unlike the Workshop path, which returns an
            // outcome.
            UserRoomRecord record = store.Load(roomId)
                                    ?? throw new InvalidOperationException($"No draft found for '{roomId}'.");

            RoomValidationReport report = Validate(record.Document);
            if (!report.IsValid)
            {
                throw new InvalidOperationException($"Fix validation errors before exporting: {report.Summarize()}");
            }

            // Validation checks the loaded draft, but the export call gets the id and the store
            // rather than that document.
            return RoomImportExport.ExportToFile(roomId, store, destinationDirectory ?? ExportDirectory);
        }

        public RoomImportResult ImportFromJson(string json)
        {
            // Import validates with the same context as saving, and only a successful import is
            // registered in the catalog.
            RoomImportResult result = RoomImportExport.ImportFromJson(json, store, validationContext);
            if (result.Success)
            {
                UserRoomCatalog.RegisterLocal(result.Record);
            }
            // Failed imports leave the catalog untouched.
            return result;
        }

        // --- Workshop upload ---

        public bool WorkshopAvailable => workshopService.IsAvailable;

        /// <summary>Checks consent and validation, then hands the draft to the Workshop uploader.</summary>
        public async Task<MelsaVik.Steam.Workshop.WorkshopUploadOutcome> UploadToWorkshopAsync(
            string roomId,
            MelsaVik.Steam.Workshop.WorkshopUploadOptions options,
            IProgress<MelsaVik.Steam.Workshop.WorkshopUploadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Each failed check returns an outcome with a keyed error message instead of throwing;
            // consent is checked before any disk access.
            if (!HasAcceptedUgcTerms)
            {
                return new MelsaVik.Steam.Workshop.WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("ugcTermsRequired"),
                };
            }

            UserRoomRecord record = store.Load(roomId);
            if (record == null)
            {
                return new MelsaVik.Steam.Workshop.WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("draftNotFound"),
                };
            }

            RoomValidationReport report = Validate(record.Document);
            if (!report.IsValid)
            {
                return new MelsaVik.Steam.Workshop.WorkshopUploadOutcome
                {
                    Error = new CreatorMessage("uploadInvalid", ("count", (object)report.Errors.Count)),
                };
            }

            // Progress reporting and cancellation pass straight through to the uploader.
            return await MelsaVik.Steam.Workshop.WorkshopRoomUploader.UploadAsync(
                record, store, workshopService, options, progress, cancellationToken);
        }

        public void OpenWorkshopPage(string roomId)
        {
            // A missing draft, a missing manifest or a draft never uploaded all give 0, and then
            // nothing is opened.
            ulong publishedFileId = store.Load(roomId)?.Manifest?.PublishedFileIdValue ?? 0;
            if (publishedFileId != 0)
            {
                workshopService.OpenWorkshopItemPage(publishedFileId);
            }
        }

        public void OpenWorkshopLegalAgreement() => workshopService.OpenWorkshopLegalAgreementPage();

        /// <summary>Whether the Workshop terms were accepted; by default shared with quest authoring.</summary>
        public bool HasAcceptedUgcTerms => hasUgcConsent();

        public void RecordUgcTermsAcceptance() => recordUgcConsent();

        /// <summary>
        /// Every manifest made here carries the current author name and the running build's
        /// version.
        /// </summary>
        private UserRoomManifest CreateManifest()
            => new UserRoomManifest { AuthorName = GetAuthorName(), CreatedWithVersion = UnityEngine.Application.version };

        private static string GetAuthorName()
        {
            try
            {
                // A null platform name is turned into an empty string, the same result as the
                // failure path below.
                return SteamManager.GetPlatformPlayerName() ?? "";
            }
            catch
            {
                // Steam unavailable or initializing; a missing display name should not block export.
                return "";
            }
        }
    }
}
