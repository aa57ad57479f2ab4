/*
 * Runs the hub side of a room editor's wire protocol. Each player command enters through
 * HandleCommand, which checks the enabled flag and session ownership, then sends the command to a
 * handler. The handler updates the session fields and records a lastResult dictionary, and
 * afterwards a full state snapshot is published under one wire node. Snapshots carry a rising
 * revision, the draft list, the open session's document and validation problems, editor option
 * lists and workshop flags. Preview documents leave through two events, and subscriber exceptions
 * there are only logged. Refresh(false) and Dispose both publish null to the node and end the
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.Steam.Workshop;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Hub-side host of the Room Editor's wire node ("roomEditor").
    ///
    /// Ownership: the hub runs at most one room editor. One session exists at a
    /// time; a second actor's commands are rejected with sessionClaimed until the
    /// owner closes or disconnects.
    ///
    /// Commands are handled on the Unity main thread. The hosting controller
    /// feeds them in and reacts to the events below -- it owns the preview
    /// orchestration; this bridge owns the protocol and the editor's asset state.
    /// </summary>
    public sealed class RoomEditorHostBridge : IDisposable
    {
        /// <summary>
        /// Key for every state snapshot and for the null value published on disable or dispose.
        /// </summary>
        public const string WireNodeName = "roomEditor";

        private readonly RoomAuthoringService authoring;
        /// <summary>
        /// Receives the node name and a payload, which is either a state dictionary or null. The
        /// returned task is watched only for faults, through FireAndForget.
        /// </summary>
        private readonly Func<string, object, Task> publish;
        private string editorPlayerId;   // null when no session is open
        /// <summary>
        /// Set together with editorPlayerId by each handler that opens a session. Both are cleared
        /// together on close, on delete of the open draft, on disable, and by BuildSession when the
        /// draft is gone.
        /// </summary>
        private string sessionRoomId;
        /// <summary>
        /// Increased once for each PublishState call that gets past its guard, so the first
        /// snapshot carries 1.
        /// </summary>
        private long revision;
        /// <summary>
        /// Result of the most recent command. SetResult replaces it as a whole, and it is resent in
        /// every snapshot until the next command replaces it.
        /// </summary>
        private Dictionary<string, object> lastResult;
        /// <summary>
        /// False after construction, so nothing is published until Refresh(true).
        /// </summary>
        private bool enabled;
        private bool disposed;

        public RoomEditorHostBridge(RoomAuthoringService authoring,
            Func<string, object, Task> publish)
        {
            this.authoring = authoring ?? throw new ArgumentNullException(nameof(authoring));
            this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
            // Static event subscription. Dispose removes it; otherwise the static catalog would
            // keep calling this instance.
            UserRoomCatalog.OnChanged += OnCatalogChanged;
        }

        /// <summary>SteamID (as text) of the player currently owning the editor, if any.</summary>
        public string EditorPlayerId => editorPlayerId;

        /// <summary>Room id of the open session, if any.</summary>
        public string SessionRoomId => sessionRoomId;

        /// <summary>Draft document changed and should be (re)started.</summary>
        public event Action<UserRoomDocument> PreviewDocumentChanged;

        /// <summary>Preview should stop (close, delete, disable, dispose).</summary>
        public event Action PreviewEnded;

        /// <summary>
        /// Toggle the bridge with the Steamworks session lifetime.
        /// Disabling drops ownership and ends any preview.
        /// </summary>
        public void Refresh(bool nowEnabled)
        {
            // Must be assigned before PublishState, because PublishState returns at once while
            // enabled is false.
            enabled = nowEnabled;
            if (nowEnabled)
            {
                // Assets may have changed while the session was down.
                PublishState();
            }
            else
            {
                editorPlayerId = null;
                sessionRoomId = null;
                lastResult = null;
                // Best-effort announce the editor is no longer available.
                FireAndForget(publish(WireNodeName, null));
                RaisePreviewEnded();
            }
        }

        // ------------------------------------------------------------------ commands

        /// <summary>
        /// Handle one dispatched command from a specific player. Must run on the
        /// Unity main thread.
        /// </summary>
        public void HandleCommand(string playerId, Dictionary<string, object> data)
        {
            // Commands with an empty player id are dropped, with no result and no publish.
            if (disposed || string.IsNullOrEmpty(playerId)) return;

            // A missing or non-string value becomes "". While enabled and unclaimed, an absent
            // action then falls to the default branch as unknownAction with action "".
            string action = GetString(data, "action") ?? "";
            string nonce = GetString(data, "nonce") ?? "";

            try
            {
                // preview produces no result and no state publish; HandlePreview
                // ignores anyone but the session owner.
                if (action == "preview")
                {
                    if (enabled) HandlePreview(playerId, data);
                    return;
                }

                // Checked before ownership, so a disabled bridge answers editorDisabled to every
                // player alike.
                if (!enabled)
                {
                    SetResult(nonce, action, false,
                        new CreatorMessage("editorDisabled"));
                    PublishState();
                    return;
                }

                // With no open session, any player may run any action, and open, create,
                // createFromJson and duplicate make the caller the owner. For example, once player
                // A has opened a room, player B's saveDraft is answered with sessionClaimed, and
                // that result replaces lastResult for everyone.
                if (editorPlayerId != null && editorPlayerId != playerId)
                {
                    SetResult(nonce, action, false,
                        new CreatorMessage("sessionClaimed"));
                    PublishState();
                    return;
                }

                switch (action)
                {
                    case "open": HandleOpen(playerId, nonce, data); break;
                    case "close": HandleClose(nonce); break;
                    case "create": HandleCreate(playerId, nonce, data); break;
                    case "createFromJson": HandleCreateFromJson(playerId, nonce, data); break;
                    case "saveDraft": HandleSaveDraft(nonce, data); break;
                    case "deleteDraft": HandleDeleteDraft(nonce, data); break;
                    case "duplicate": HandleDuplicate(playerId, nonce, data); break;
                    case "acceptUgcTerms": HandleAcceptUgcTerms(nonce); break;
                    // Returns instead of breaking because the handler is async void and publishes
                    // after its await. Falling through would publish a snapshot that still holds
                    // the previous lastResult.
                    case "uploadToWorkshop": HandleUploadToWorkshop(nonce, data); return; // PublishState runs in continuation
                    default:
                        SetResult(nonce, action, false,
                            new CreatorMessage("unknownAction", ("action", action)));
                        break;
                }
            }
            catch (Exception e)
            {
                // The full exception goes only to the log. The result then falls through to the
                // shared PublishState below.
                Debug.LogError($"[RoomEditorHostBridge] Command '{action}' failed: {e}");
                // No raw exception text reaches the wire -- it would leak local
                // paths into the client UI. Diagnose from the hub log.
                SetResult(nonce, action, false, new CreatorMessage("unexpectedError"));
            }

            // One publish follows every synchronous handler, whether it succeeded or failed.
            PublishState();
        }

        // ------------------------------------------------------------------ lifetime

        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (disposed) return;

            // Set first, so HandleCommand and PublishState refuse to work during and after
            // teardown.
            disposed = true;
            UserRoomCatalog.OnChanged -= OnCatalogChanged;
            FireAndForget(publish(WireNodeName, null));
            RaisePreviewEnded();
        }

        // ------------------------------------------------------------------ session handlers

        private void HandleOpen(string playerId, string nonce, Dictionary<string, object> data)
        {
            string roomId = GetString(data, "roomId");
            // Only an existing draft can be opened, and its stored document seeds the preview.
            UserRoomRecord record = authoring.LoadDraft(roomId);
            if (record == null)
            {
                SetResult(nonce, "open", false,
                    new CreatorMessage("draftNotFound"));
                return;
            }

            // Opening replaces any session this player already held, because the room id is simply
            // overwritten.
            editorPlayerId = playerId;
            sessionRoomId = roomId;
            SetResult(nonce, "open", true, roomId: roomId);
            RaisePreviewDocumentChanged(record.Document);
        }

        private void HandleClose(string nonce)
        {
            // Needs no roomId; it closes whatever session is open. To get here the caller must own
            // the session, or no session exists.
            editorPlayerId = null;
            sessionRoomId = null;
            SetResult(nonce, "close", true);
            RaisePreviewEnded();
        }

        private void HandleCreate(string playerId, string nonce, Dictionary<string, object> data)
        {
            string templateId = GetString(data, "templateRoomId");
            string title = GetString(data, "title");

            // A missing or empty templateRoomId selects a blank draft; otherwise the draft is
            // copied from the named template.
            UserRoomRecord record = string.IsNullOrEmpty(templateId)
                ? authoring.CreateNewDraft(title)
                : authoring.CreateFromTemplate(templateId, title);

            // A newly created draft always becomes the open session, owned by its creator.
            editorPlayerId = playerId;
            sessionRoomId = record.RoomId;
            SetResult(nonce, "create", true, roomId: record.RoomId);
            RaisePreviewDocumentChanged(record.Document);
        }

        private void HandleCreateFromJson(string playerId, string nonce,
            Dictionary<string, object> data)
        {
            string json = GetString(data, "json");
            RoomImportResult result = authoring.ImportFromJson(json);

            // A failed import leaves the current session and owner untouched.
            if (!result.Success)
            {
                SetResult(nonce, "createFromJson", false, ImportFailure(result));
                return;
            }

            editorPlayerId = playerId;
            sessionRoomId = result.Record.RoomId;
            SetResult(nonce, "createFromJson", true, roomId: result.Record.RoomId);
            RaisePreviewDocumentChanged(result.Record.Document);
        }

        private void HandlePreview(string playerId, Dictionary<string, object> data)
        {
            // Previews from anyone but the owner of an open session are dropped silently, and no
            // result is recorded.
            if (sessionRoomId == null || editorPlayerId != playerId) return;

            string json = GetString(data, "roomJson");
            // Missing input, or input longer than 262144 characters, is discarded before any
            // parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 262144) return;

            UserRoomDocument document;
            // A parse failure is dropped silently here, unlike saveDraft, which reports
            // saveUnreadable.
            try { document = RoomJson.ParseDocument(json); }
            catch (Exception) { return; }
            if (document?.room == null) return;

            // Identity and behavior are routing facts, not client claims.
            document.room.roomId = sessionRoomId;
            document.room.behaviorId = null;
            // The preview only raises the event; nothing is written to the stored draft.
            RaisePreviewDocumentChanged(document);
        }

        private void RaisePreviewDocumentChanged(UserRoomDocument document)
        {
            // Catching here keeps a failing subscriber from turning a successful command into
            // unexpectedError in HandleCommand's catch.
            try { PreviewDocumentChanged?.Invoke(document); }
            catch (Exception e)
            {
                Debug.LogError($"[RoomEditorHostBridge] Preview subscriber failed: {e}");
            }
        }

        private void RaisePreviewEnded()
        {
            try { PreviewEnded?.Invoke(); }
            catch (Exception e)
            {
                Debug.LogError($"[RoomEditorHostBridge] PreviewEnded subscriber failed: {e}");
            }
        }

        private void HandleSaveDraft(string nonce, Dictionary<string, object> data)
        {
            string roomId = GetString(data, "roomId");
            // The id must match the open session. With no session, sessionRoomId is null, so every
            // save is refused as noOpenSession.
            if (roomId == null || roomId != sessionRoomId)
            {
                SetResult(nonce, "saveDraft", false,
                    new CreatorMessage("noOpenSession"));
                return;
            }

            UserRoomDocument document;
            try
            {
                document = RoomJson.ParseDocument(GetString(data, "roomJson"));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[RoomEditorHostBridge] saveDraft JSON could not be read: {e.Message}");
                SetResult(nonce, "saveDraft", false,
                    new CreatorMessage("saveUnreadable"));
                return;
            }

            if (document?.room == null)
            {
                SetResult(nonce, "saveDraft", false,
                    new CreatorMessage("saveEmpty"));
                return;
            }

            // Identity and behavior are routing facts, not client claims.
            document.room.roomId = roomId;
            document.room.behaviorId = null;
            // Gives the saved document a definition object even when the client sent none.
            document.def ??= new UserRoomDefinition();

            // Keep author/workshop provenance across saves.
            UserRoomManifest keep = authoring.LoadDraft(roomId)?.Manifest;

            // keep is null when no stored draft exists for the id, and it is passed through
            // unchanged.
            authoring.SaveDraft(document, keep);
            SetResult(nonce, "saveDraft", true, roomId: roomId);
            // The preview restarts from the document exactly as it was saved.
            RaisePreviewDocumentChanged(document);
        }

        private void HandleDeleteDraft(string nonce, Dictionary<string, object> data)
        {
            string roomId = GetString(data, "roomId");
            // Only local ids can be deleted. The ownership check in HandleCommand has already
            // refused players other than the session owner.
            if (!UserRoomIds.IsLocal(roomId))
            {
                SetResult(nonce, "deleteDraft", false,
                    new CreatorMessage("deleteLocalOnly"));
                return;
            }

            // Deleting a draft that is not the open session leaves the session as it is.
            authoring.DeleteDraft(roomId);
            if (sessionRoomId == roomId)
            {
                editorPlayerId = null;
                sessionRoomId = null;
                RaisePreviewEnded();
            }
            SetResult(nonce, "deleteDraft", true, roomId: roomId);
        }

        private void HandleDuplicate(string playerId, string nonce, Dictionary<string, object> data)
        {
            string roomId = GetString(data, "roomId");
            // The local draft is preferred, and the catalog is tried only when no draft loads, so
            // catalog rooms can be duplicated too.
            UserRoomDocument source = authoring.LoadDraft(roomId)?.Document
                                      ?? UserRoomCatalog.Get(roomId);
            if (source == null)
            {
                SetResult(nonce, "duplicate", false,
                    new CreatorMessage("roomNotFound"));
                return;
            }

            // The copy becomes the open session, owned by the caller.
            UserRoomRecord copy = authoring.DuplicateRoom(source, GetString(data, "title"));
            editorPlayerId = playerId;
            sessionRoomId = copy.RoomId;
            SetResult(nonce, "duplicate", true, roomId: copy.RoomId);
            RaisePreviewDocumentChanged(copy.Document);
        }

        private void HandleAcceptUgcTerms(string nonce)
        {
            authoring.RecordUgcTermsAcceptance();
            SetResult(nonce, "acceptUgcTerms", true);
        }

        /// <summary>
        /// HandleCommand returns before the upload finishes. The result and the publish happen here
        /// after the await, so a command handled meanwhile can set lastResult first, and this
        /// result then replaces it.
        /// </summary>
        private async void HandleUploadToWorkshop(string nonce, Dictionary<string, object> data)
        {
            string roomId = GetString(data, "roomId");
            try
            {
                WorkshopUploadOutcome outcome = await authoring.UploadToWorkshopAsync(roomId,
                    new WorkshopUploadOptions(), null, CancellationToken.None);
                // Must come first, because the next lines add keys to the fresh dictionary this
                // call creates.
                SetResult(nonce, "uploadToWorkshop", outcome.Success, outcome.Error, roomId);
                // Zero means no item id came back. A nonzero id is sent as text.
                if (outcome.PublishedFileId != 0)
                {
                    lastResult["publishedFileId"] = outcome.PublishedFileId.ToString();
                }
                if (outcome.NeedsLegalAgreement)
                {
                    // Tells the client that the legal agreement blocked the upload.
                    lastResult["needsLegalAgreement"] = true;
                    // Steam only shows the agreement when a workshop page is open.
                    authoring.OpenWorkshopPage(roomId);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[RoomEditorHostBridge] Upload failed: {e}");
                SetResult(nonce, "uploadToWorkshop", false,
                    new CreatorMessage("unexpectedError"), roomId);
            }
            // Published once, after either the outcome or the caught exception has been recorded.
            PublishState();
        }

        // ------------------------------------------------------------------ wire state

        private void OnCatalogChanged()
        {
            // Catalog changes reach clients only while the bridge is enabled and not disposed.
            if (enabled && !disposed) PublishState();
        }

        /// <summary>
        /// Builds a new dictionary on each call. The message and roomId keys appear only when
        /// given; for example, close produces {nonce, action "close", ok true}.
        /// </summary>
        private void SetResult(string nonce, string action, bool ok, CreatorMessage message = null,
            string roomId = null)
        {
            lastResult = new Dictionary<string, object>
            {
                ["nonce"] = nonce,
                ["action"] = action,
                ["ok"] = ok,
            };
            if (message != null) lastResult["message"] = message.ToWire();
            if (!string.IsNullOrEmpty(roomId)) lastResult["roomId"] = roomId;
        }

        public void PublishState()
        {
            if (disposed || !enabled) return;

            // Lets clients tell snapshots apart and order them, since each publish carries a
            // larger number.
            revision++;
            var state = new Dictionary<string, object>
            {
                ["enabled"] = true,
                ["editorPlayerId"] = editorPlayerId,
                ["revision"] = revision,
                ["drafts"] = BuildDraftList(),
                ["session"] = BuildSession(),
                ["options"] = BuildOptions(),
                ["workshop"] = new Dictionary<string, object>
                {
                    ["available"] = authoring.WorkshopAvailable,
                    ["hasConsent"] = authoring.HasAcceptedUgcTerms,
                },
                ["lastResult"] = lastResult,
            };

            // Sent without waiting; only a faulted task is logged.
            FireAndForget(publish(WireNodeName, state));
        }

        private List<object> BuildDraftList()
        {
            var list = new List<object>();
            // Rebuilt on every publish, so each draft is listed and validated again each time.
            var records = authoring.ListDrafts();
            foreach (var record in records)
            {
                // The wire format keys by roomId, so a record with none would
                // be an un-addressable row -- skip it rather than crash.
                if (record.RoomId == null) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["roomId"] = record.RoomId,
                    ["title"] = record.Title ?? "",
                    ["modifiedUtc"] = record.Manifest?.ModifiedUtc.ToString("o") ?? "",
                    ["publishedFileId"] = record.Manifest?.PublishedFileId ?? "0",
                    ["valid"] = authoring.Validate(record.Document).IsValid,
                });
            }
            return list;
        }

        private Dictionary<string, object> BuildSession()
        {
            // A null session is sent when no room is open.
            if (sessionRoomId == null) return null;

            UserRoomRecord record = authoring.LoadDraft(sessionRoomId);
            // When the open draft can no longer be loaded, the session and ownership are released
            // here during the publish.
            if (record == null)
            {
                sessionRoomId = null;
                editorPlayerId = null;
                return null;
            }

            RoomValidationReport report = authoring.Validate(record.Document);
            return new Dictionary<string, object>
            {
                ["roomId"] = record.RoomId,
                ["openedBy"] = editorPlayerId,
                ["roomJson"] = RoomJson.SerializeDocument(record.Document),
                ["manifest"] = new Dictionary<string, object>
                {
                    ["authorName"] = record.Manifest?.AuthorName ?? "",
                    ["publishedFileId"] = record.Manifest?.PublishedFileId ?? "0",
                },
                ["problems"] = new Dictionary<string, object>
                {
                    ["errors"] = report.Errors.Select(IssueToWire).ToList(),
                    ["warnings"] = report.Warnings.Select(IssueToWire).ToList(),
                },
            };
        }

        private static Dictionary<string, object> IssueToWire(RoomValidationIssue issue)
        {
            return new Dictionary<string, object>
            {
                ["code"] = issue.Code.ToString(),
                ["path"] = issue.Path,
                ["message"] = issue.Message.ToWire(),
            };
        }

        private static CreatorMessage ImportFailure(RoomImportResult result)
        {
            // The error text is log-only. Scanner and parser messages can carry
            // local paths and never go on the wire.
            Debug.LogWarning($"[RoomEditorHostBridge] Import failed: {result.Error}");
            var report = result.Validation;
            // An invalid report gives importInvalid with the error count; for example, 3 errors
            // give count 3. Any other failure, including one without a report, gives
            // importUnreadable.
            if (report != null && !report.IsValid)
            {
                return new CreatorMessage("importInvalid", ("count", report.Errors.Count));
            }
            return new CreatorMessage("importUnreadable");
        }

        private Dictionary<string, object> BuildOptions()
        {
            // Starter templates are listed in the order the authoring service supplies them.
            var templates = authoring.StarterTemplates
                .Select(t => (object)new Dictionary<string, object>
                {
                    ["id"] = t.TemplateRoomId,
                    ["label"] = t.Label,
                })
                .ToList();

            // Excluded templates are removed and the rest are sorted ordinally, so the list is
            // stable from one publish to the next.
            var objectTemplates = ObjectTemplateCatalog.Instance.TemplateKeys
                .Where(key => !RoomValidationContext.ExcludedTemplates.Contains(key))
                .OrderBy(key => key, StringComparer.Ordinal)
                .Cast<object>()
                .ToList();

            var prefabs = RoomValidationContext.AllowedPrefabs
                .Cast<object>()
                .ToList();

            var actionIds = RoomValidator.AllowedActionIds
                .Cast<object>()
                .ToList();

            var onStepEffects = RoomValidator.AllowedOnStepEffects
                .Select(kind => (object)kind.ToString())
                .ToList();

            // Every ailment enum value except None, sent as names.
            var statusTypes = Enum.GetValues(typeof(StatusAilmentType))
                .Cast<StatusAilmentType>()
                .Where(status => status != StatusAilmentType.None)
                .Select(status => (object)status.ToString())
                .ToList();

            // Every allowed spawn character -- the UI cannot browse a catalog
            // the wire never sent. Default-allow rule is RoomValidationContext's;
            // never reimplement it here.
            var characters = CombatantCatalog.GetAll()
                .Where(entry => RoomValidationContext.DefaultCombatantAllowed(entry?.id))
                .Select(entry => entry.id)
                .OrderBy(id => id, StringComparer.Ordinal)
                .Cast<object>()
                .ToList();

            return new Dictionary<string, object>
            {
                ["templates"] = templates,
                ["objectTemplates"] = objectTemplates,
                ["prefabs"] = prefabs,
                ["actionIds"] = actionIds,
                ["onStepEffects"] = onStepEffects,
                ["statusTypes"] = statusTypes,
                ["characters"] = characters,
            };
        }

        // ------------------------------------------------------------------ helpers

        private static string GetString(Dictionary<string, object> data, string key)
        {
            // A missing key, null data or a non-string value all give null.
            return data != null && data.TryGetValue(key, out var value) ? value as string : null;
        }

        private void FireAndForget(Task task)
        {
            // A null task is ignored. Only a faulted task runs the continuation, which logs the
            // exception without rethrowing it.
            task?.ContinueWith(t => Debug.LogError($"[RoomEditorHostBridge] Publish failed: {t.Exception}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
