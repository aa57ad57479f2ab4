using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVik.Steam.Workshop;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Owns the host's in-game quest editor session: its wire commands, its snapshot
    /// and its single-editor rule.
    ///
    /// A session is one player editing one draft, published at <see cref="WireNodeName"/> so
    /// every other player sees it. One editor at a time: a second player's commands are rejected
    /// until the owner closes the session.
    ///
    /// Every handler leads with <c>if (disposed) return;</c>: the network channel can deliver a
    /// command between teardown starting and finishing.
    ///
    /// The publish callback receives <c>(node, data)</c> — <c>data == null</c> deletes the
    /// node — and may return a <see cref="Task"/>.
    /// </summary>
    public sealed class QuestEditorHostBridge : IDisposable
    {
        public const string WireNodeName = "questEditor";

        private readonly QuestAuthoringService authoring;
        private readonly Func<string, object, Task> publish;

        private string editorPlayerId;
        private string sessionQuestId;
        private long revision;
        private Dictionary<string, object> lastResult;
        private bool enabled;
        private bool disposed;

        /// <summary>
        /// Fires with the quest and scene id a draft should be previewed as. Opening, creating,
        /// importing, duplicating and saving fire with a null scene id; a preview command fires
        /// with the scene id it carries.
        /// </summary>
        public event Action<QuestData, string> PreviewDocumentChanged;

        /// <summary>
        /// Fires when the host should stop previewing an editor document and return to live
        /// play. That is: on close, deletion of the open draft, the editor being disabled, or
        /// session teardown.
        /// </summary>
        public event Action PreviewEnded;

        public QuestEditorHostBridge(
            QuestAuthoringService authoring,
            Func<string, object, Task> publish)
        {
            this.authoring = authoring ?? throw new ArgumentNullException(nameof(authoring));
            this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
            // The handler is detached again in Dispose; without that the static catalog event
            // would keep this bridge alive and keep publishing.
            UserQuestCatalog.OnChanged += OnCatalogChanged;
        }

        public string EditorPlayerId => editorPlayerId;
        public string SessionQuestId => sessionQuestId;

        /// <summary>
        /// The lobby mode changed. Enabled publishes the current state; disabled
        /// publishes <c>null</c>, which deletes the node.
        /// </summary>
        public void Refresh(bool nowEnabled)
        {
            enabled = nowEnabled;
            if (nowEnabled)
                PublishState();
            else
            {
                editorPlayerId = null;
                sessionQuestId = null;
                lastResult = null;
                FireAndForget(publish(WireNodeName, null));
                RaisePreviewEnded();
            }
        }

        /// <summary>
        /// One inbound command. A hostile caller must not be able to throw into the drain.
        /// </summary>
        public void HandleCommand(string playerId, Dictionary<string, object> data)
        {
            // A command with no player id cannot be owned or attributed, so it is dropped without
            // a result.
            if (disposed || string.IsNullOrEmpty(playerId)) return;

            // A missing or non-string action becomes the empty string, which falls through to the
            // unknownAction result.
            string action = GetString(data, "action") ?? "";
            string nonce = GetString(data, "nonce") ?? "";

            try
            {
                // Preview is checked first so that a disabled editor, or a player who does not own
                // the session, gets no result written and no republish. A live preview stream
                // therefore never overwrites another command's lastResult.
                if (action == "preview")
                {
                    // Checked before single-editor ownership; the preview handler applies its
                    // own owner check and records no result.
                    if (enabled)
                        HandlePreview(playerId, data);
                    return;
                }

                if (!enabled)
                {
                    SetResult(nonce, action, false, new CreatorMessage("editorDisabled"));
                    PublishState();
                    return;
                }

                // Here the owner check covers only an already-claimed session. With no owner, any
                // player's open, create, import or duplicate claims the session.
                if (editorPlayerId != null && editorPlayerId != playerId)
                {
                    SetResult(nonce, action, false, new CreatorMessage("sessionClaimed"));
                    PublishState();
                    return;
                }

                switch (action)
                {
                    case "open":    HandleOpen(playerId, nonce, data); break;
                    case "close":   HandleClose(nonce); break;
                    case "create":  HandleCreate(playerId, nonce, data); break;
                    case "createFromJson": HandleCreateFromJson(playerId, nonce, data); break;
                    case "saveDraft": HandleSaveDraft(nonce, data); break;
                    case "deleteDraft": HandleDeleteDraft(nonce, data); break;
                    case "duplicate": HandleDuplicate(playerId, nonce, data); break;
                    case "acceptUgcTerms": HandleAcceptUgcTerms(nonce); break;
                    // The upload publishes its own state once it finishes.
                    case "uploadToWorkshop": HandleUploadToWorkshop(nonce, data); return;
                    default:
                        SetResult(nonce, action, false, new CreatorMessage("unknownAction", ("action", action)));
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(QuestEditorHostBridge)}] Command '{action}' failed: {e}");
                SetResult(nonce, action, false, new CreatorMessage("unexpectedError"));
            }

            // Every path that records a result also publishes, including failures, so the client
            // can match its nonce. Example: an unknownAction from player B still bumps the
            // revision by one.
            PublishState();
        }

        public void Dispose()
        {
            // Dispose is idempotent. A second call must not publish a second null or raise
            // PreviewEnded twice.
            if (disposed) return;
            disposed = true;
            UserQuestCatalog.OnChanged -= OnCatalogChanged;
            // Publishing null deletes the shared node, so other players stop seeing a session from
            // a host that is gone.
            FireAndForget(publish(WireNodeName, null));
            RaisePreviewEnded();
        }

        // --- handlers ---

        private void HandleOpen(string playerId, string nonce, Dictionary<string, object> data)
        {
            string questId = GetString(data, "questId");
            // A null questId is passed through to LoadDraft as it is, and a null record then
            // reports draftNotFound.
            UserQuestRecord record = authoring.LoadDraft(questId);
            if (record == null)
            {
                SetResult(nonce, "open", false, new CreatorMessage("draftNotFound"));
                return;
            }

            // A successful open transfers ownership to the caller, replacing any session that
            // caller already had.
            editorPlayerId = playerId;
            sessionQuestId = questId;
            SetResult(nonce, "open", true, questId: questId);
            RaisePreviewDocumentChanged(record.Quest, null);
        }

        private void HandleClose(string nonce)
        {
            editorPlayerId = null;
            sessionQuestId = null;
            SetResult(nonce, "close", true);
            RaisePreviewEnded();
        }

        private void HandleCreate(string playerId, string nonce, Dictionary<string, object> data)
        {
            // No null check follows. CreateNewDraft is expected to return a record, and if it
            // throws, HandleCommand reports unexpectedError.
            UserQuestRecord record = authoring.CreateNewDraft(
                GetString(data, "title"), GetString(data, "firstSceneName"));

            editorPlayerId = playerId;
            sessionQuestId = record.QuestId;
            SetResult(nonce, "create", true, questId: record.QuestId);
            RaisePreviewDocumentChanged(record.Quest, null);
        }

        private void HandleCreateFromJson(string playerId, string nonce, Dictionary<string, object> data)
        {
            QuestImportResult imported = authoring.ImportFromJson(GetString(data, "json"));
            if (!imported.Success)
            {
                SetResult(nonce, "createFromJson", false, ImportFailure(imported));
                return;
            }

            editorPlayerId = playerId;
            sessionQuestId = imported.Record.QuestId;
            SetResult(nonce, "createFromJson", true, questId: imported.Record.QuestId);
            RaisePreviewDocumentChanged(imported.Record.Quest, null);
        }

        private void HandlePreview(string playerId, Dictionary<string, object> data)
        {
            // Only the player holding the open session may preview it.
            if (sessionQuestId == null || editorPlayerId != playerId) return;

            string json = GetString(data, "questJson");
            // The 524288-character cap (512 Ki) bounds parse work for a command that can arrive on
            // every keystroke.
            if (string.IsNullOrEmpty(json) || json.Length > 524288)
                return;

            QuestData document;
            try
            {
                document = QuestJson.ParseQuest(json);
            }
            catch (Exception)
            {
                // A half-typed document is normal while editing; not worth logging.
                return;
            }
            if (document == null) return;

            // The draft key owns the identity: a stray rename in the payload must not repoint
            // the preview at a different catalog entry.
            document.QuestId = sessionQuestId;
            document.Id = sessionQuestId;

            RaisePreviewDocumentChanged(document, GetString(data, "sceneId"));
        }

        private void RaisePreviewDocumentChanged(QuestData quest, string sceneId)
        {
            // A throwing subscriber is logged and swallowed, so the command still records its
            // result and publishes.
            try { PreviewDocumentChanged?.Invoke(quest, sceneId); }
            catch (Exception e) { Debug.LogError($"[{nameof(QuestEditorHostBridge)}] Preview subscriber failed: {e}"); }
        }

        private void RaisePreviewEnded()
        {
            try { PreviewEnded?.Invoke(); }
            catch (Exception e) { Debug.LogError($"[{nameof(QuestEditorHostBridge)}] PreviewEnded subscriber failed: {e}"); }
        }

        private void HandleSaveDraft(string nonce, Dictionary<string, object> data)
        {
            string questId = GetString(data, "questId");
            // Only the open session's own draft can be saved. A null id, or the id of another
            // draft, is refused.
            if (questId == null || questId != sessionQuestId)
            {
                SetResult(nonce, "saveDraft", false, new CreatorMessage("noOpenSession"));
                return;
            }

            QuestData quest;
            try
            {
                // A missing questJson reaches ParseQuest as null. The exception that raises is
                // reported as saveUnreadable.
                quest = QuestJson.ParseQuest(GetString(data, "questJson"));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{nameof(QuestEditorHostBridge)}] saveDraft JSON could not be read: {e.Message}");
                SetResult(nonce, "saveDraft", false, new CreatorMessage("saveUnreadable"));
                return;
            }
            if (quest == null)
            {
                SetResult(nonce, "saveDraft", false, new CreatorMessage("saveEmpty"));
                return;
            }

            // The draft key owns the identity, whatever the document says.
            quest.QuestId = questId;
            quest.Id = questId;

            // Preserve the stored manifest across every save.
            UserQuestManifest manifest = authoring.LoadDraft(questId)?.Manifest;
            authoring.SaveDraft(quest, manifest);

            SetResult(nonce, "saveDraft", true, questId: questId);

            // The catalog change already repaints the *editor*; this repoints the shared
            // *world* preview.
            RaisePreviewDocumentChanged(quest, null);
        }

        private void HandleDeleteDraft(string nonce, Dictionary<string, object> data)
        {
            string questId = GetString(data, "questId");
            // Workshop or shipped quest ids are refused. Only local drafts can be deleted.
            if (!UserQuestIds.IsLocal(questId))
            {
                SetResult(nonce, "deleteDraft", false, new CreatorMessage("deleteLocalOnly"));
                return;
            }

            authoring.DeleteDraft(questId);
            // Deleting the draft another session is editing would leave a dangling session, so
            // ownership is cleared too. BuildSession would catch the gap otherwise, but only on
            // the next publish.
            if (sessionQuestId == questId)
            {
                editorPlayerId = null;
                sessionQuestId = null;
                RaisePreviewEnded();
            }

            SetResult(nonce, "deleteDraft", true, questId: questId);
        }

        private void HandleDuplicate(string playerId, string nonce, Dictionary<string, object> data)
        {
            string sourceId = GetString(data, "questId");
            // The source is looked up as a local draft first, then as a shipped creator quest,
            // then as a built-in quest, so any of them can be copied into a new local draft.
            QuestData source = authoring.LoadDraft(sourceId)?.Quest
                ?? CreatorQuestCatalog.Get(sourceId)
                ?? QuestCatalog.Get(sourceId);
            if (source == null)
            { SetResult(nonce, "duplicate", false, new CreatorMessage("questNotFound")); return; }

            UserQuestRecord duplicate = authoring.DuplicateQuest(
                source, GetString(data, "title"));

            editorPlayerId = playerId;
            sessionQuestId = duplicate.QuestId;
            SetResult(nonce, "duplicate", true, questId: duplicate.QuestId);
            RaisePreviewDocumentChanged(duplicate.Quest, null);
        }

        private void HandleAcceptUgcTerms(string nonce)
        {
            authoring.RecordUgcTermsAcceptance();
            SetResult(nonce, "acceptUgcTerms", true);
        }

        /// <summary>
        /// This is async void, so it must never throw. Every path is caught inside, because an
        /// escaped exception would bypass HandleCommand's catch.
        /// </summary>
        private async void HandleUploadToWorkshop(string nonce, Dictionary<string, object> data)
        {
            string questId = GetString(data, "questId");
            try
            {
                WorkshopUploadOutcome outcome = await authoring.UploadToWorkshopAsync(
                    questId, new WorkshopUploadOptions());

                // SetResult replaces lastResult, so the extra keys below must be added after it,
                // not before.
                SetResult(nonce, "uploadToWorkshop", outcome.Success, outcome.Error, questId);
                // A zero PublishedFileId means nothing was published. The id is sent as a string
                // so large 64-bit values survive JSON number handling on the client.
                if (outcome.PublishedFileId != 0)
                    lastResult["publishedFileId"] = outcome.PublishedFileId.ToString();

                if (outcome.NeedsLegalAgreement)
                {
                    lastResult["needsLegalAgreement"] = true;
                    authoring.OpenWorkshopPage(questId);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(QuestEditorHostBridge)}] Upload failed: {e}");
                SetResult(nonce, "uploadToWorkshop", false, new CreatorMessage("unexpectedError"), questId);
            }

            PublishState();
        }

        private void OnCatalogChanged()
        {
            // Catalog events can fire after Dispose or while the editor is disabled, and
            // publishing then would recreate a deleted node.
            if (enabled && !disposed) PublishState();
        }

        private void SetResult(string nonce, string action, bool ok,
            CreatorMessage message = null, string questId = null)
        {
            lastResult = new Dictionary<string, object>
            {
                ["nonce"] = nonce,
                ["action"] = action,
                ["ok"] = ok,
            };
            if (message != null) lastResult["message"] = message.ToWire();
            if (!string.IsNullOrEmpty(questId)) lastResult["questId"] = questId;
        }

        // --- snapshot ---

        public void PublishState()
        {
            if (disposed || !enabled) return;
            // The revision rises on every publish, so clients can discard snapshots that arrive
            // out of order.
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

            FireAndForget(publish(WireNodeName, state));
        }

        private List<object> BuildDraftList()
        {
            var result = new List<object>();
            foreach (UserQuestRecord record in authoring.ListDrafts())
            {
                if (record.QuestId == null) continue;
                result.Add(new Dictionary<string, object>
                {
                    ["questId"] = record.QuestId,
                    ["title"] = record.Quest?.Title ?? "",
                    ["sceneCount"] = record.Quest?.Scenes?.Count ?? 0,
                    ["modifiedUtc"] = record.Manifest?.ModifiedUtc.ToString("o") ?? "",
                    ["publishedFileId"] = record.Manifest?.PublishedFileId ?? "0",
                    ["valid"] = authoring.Validate(record.Quest).IsValid,
                });
            }
            return result;
        }

        private Dictionary<string, object> BuildSession()
        {
            // With no open session, the session key is published as null, not omitted.
            if (sessionQuestId == null) return null;

            UserQuestRecord record = authoring.LoadDraft(sessionQuestId);
            if (record == null)
            {
                // The draft behind this session is gone: end the session rather than letting
                // every player poll a ghost.
                sessionQuestId = null;
                editorPlayerId = null;
                return null;
            }

            QuestValidationReport report = authoring.Validate(record.Quest);
            return new Dictionary<string, object>
            {
                ["questId"] = record.QuestId,
                ["openedBy"] = editorPlayerId,
                ["questJson"] = QuestJson.SerializeQuest(record.Quest),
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

        private static Dictionary<string, object> IssueToWire(QuestValidationIssue issue)
        {
            return new Dictionary<string, object>
            {
                ["code"] = issue.Code.ToString(),
                ["path"] = issue.Path,
                ["message"] = issue.Message.ToWire(),
            };
        }

        /// <summary>
        /// One wire shape for an import rejection. The full error is logged; the wire only
        /// distinguishes a document failing validation from one that could not be read.
        /// </summary>
        private static CreatorMessage ImportFailure(QuestImportResult result)
        {
            Debug.LogWarning($"[{nameof(QuestEditorHostBridge)}] Import failed: {result.Error}");
            QuestValidationReport report = result.Validation;
            // A null Validation, meaning a parse failure, also counts as unreadable. Only a report
            // that exists and is invalid carries an error count.
            return report is { IsValid: false }
                ? new CreatorMessage("importInvalid", ("count", report.Errors.Count))
                : new CreatorMessage("importUnreadable");
        }

        /// <summary>
        /// What the editor's pickers offer: environments from the shared catalog, with the
        /// three built-in ids the environment API also accepts by name, and the loaded
        /// combatants.
        /// </summary>
        private static Dictionary<string, object> BuildOptions()
        {
            var environments = new List<object>
            {
                new Dictionary<string, object> { ["id"] = "Tavern", ["label"] = "Tavern (built-in)" },
                new Dictionary<string, object> { ["id"] = "Black", ["label"] = "Black (built-in)" },
                new Dictionary<string, object> { ["id"] = "None", ["label"] = "None (built-in)" },
            };
            foreach (EnvironmentCatalogEntry entry in EnvironmentCatalog.Entries)
            {
                // A catalog entry may restate a built-in role id above.
                environments.RemoveAll(existing =>
                    string.Equals((string)((Dictionary<string, object>)existing)["id"], entry.Id,
                        StringComparison.OrdinalIgnoreCase));
                environments.Add(new Dictionary<string, object>
                {
                    ["id"] = entry.Id,
                    ["label"] = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Id : entry.DisplayName,
                });
            }

            var combatants = CombatantCatalog.GetAll()
                .Where(entry => !string.IsNullOrEmpty(entry?.id))
                .Select(entry => (object)new Dictionary<string, object> { ["id"] = entry.id })
                .ToList();

            return new Dictionary<string, object>
            {
                ["environments"] = environments,
                ["combatants"] = combatants,
            };
        }

        private static string GetString(Dictionary<string, object> data, string key)
        {
            // A value that is present but not a string comes back as null, the same as a missing
            // key.
            return data != null && data.TryGetValue(key, out object value) ? value as string : null;
        }

        private void FireAndForget(Task task)
        {
            // Only faults are observed. Without this continuation, a failed publish task would go
            // unreported.
            task?.ContinueWith(t =>
            {
                Debug.LogError($"[{nameof(QuestEditorHostBridge)}] Publish failed: {t.Exception}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
