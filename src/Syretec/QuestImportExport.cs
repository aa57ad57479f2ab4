using System;
using System.IO;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Moves quests across boundaries, through the same strict gate (<see cref="QuestImportResult"/>)
    /// every other importer uses.
    /// </summary>
    public static class QuestImportExport
    {
        /// <summary>
        /// Imports a <c>.dbquest.json</c> from anywhere on disk.
        /// </summary>
        public static QuestImportResult ImportFromFile(
            string sourcePath,
            UserQuestStore store,
            QuestValidationContext validationContext = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            UserQuestParseResult parsed = UserQuestFile.ParseFile(sourcePath);
            return parsed.Success ? ImportParsed(parsed, store, validationContext)
                : QuestImportResult.Failed(parsed.Error);
        }

        public static QuestImportResult ImportFromJson(
            string json,
            UserQuestStore store,
            QuestValidationContext validationContext = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            UserQuestParseResult parsed = UserQuestFile.Parse(json);
            return parsed.Success ? ImportParsed(parsed, store, validationContext)
                : QuestImportResult.Failed(parsed.Error);
        }

        private static QuestImportResult ImportParsed(
            UserQuestParseResult parsed,
            UserQuestStore store,
            QuestValidationContext validationContext)
        {
            QuestData quest = parsed.Quest;

            // A hand-authored quest carries no manifest at all; a round-tripped file does.
            // Either way the import records where it came from and drops any Workshop identity.
            UserQuestManifest manifest = parsed.Manifest ?? new UserQuestManifest();
            // The previous id is kept before being replaced below, so the import still records
            // where it came from.
            manifest.OriginalQuestId = quest.QuestId;
            // Clearing the Workshop id means a later upload creates a new item rather than
            // updating someone else's.
            manifest.PublishedFileId = "0";
            manifest.CreatedUtc = default(DateTime);

            // A document-supplied quest id is never trusted as an identity: every import gets
            // its own instead of overwriting the original it was derived from.
            string localId = UserQuestIds.NewLocalId();
            quest.QuestId = localId;
            quest.Id = localId;

            // The id is reassigned before validation, so prefix and reserved-id checks judge the
            // local id, not the document's own.
            QuestValidationReport report = QuestValidator.Validate(quest, validationContext);
            if (!report.IsValid)
                return QuestImportResult.Failed("Quest failed validation: " + report.Summarize(), report);

            // The store is written only after validation passes, so a failed import leaves nothing
            // behind.
            UserQuestRecord record = store.SaveDraft(quest, manifest);
            return new QuestImportResult { Success = true, Record = record, Validation = report };
        }

        /// <summary>
        /// Writes a draft out as a standalone <c>.dbquest.json</c> — the file round-trip's
        /// export half.
        /// </summary>
        /// <remarks>
        /// Exporting neither publishes nor detaches the draft; it only copies it, together with
        /// its manifest.
        /// </remarks>
        public static string ExportToFile(string questId, UserQuestStore store, string destinationDirectory)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (string.IsNullOrWhiteSpace(destinationDirectory))
                throw new ArgumentException(nameof(destinationDirectory));

            UserQuestRecord record = store.Load(questId);
            if (record == null)
                throw new InvalidOperationException($"No draft found for '{questId}'.");

            Directory.CreateDirectory(destinationDirectory);

            // The title is dereferenced here, so a record whose Quest is null throws.
            string baseName = SanitizeFileName(record.Quest.Title);
            string path = Path.Combine(destinationDirectory, baseName + ".dbquest.json");

            // Never silently overwrite a previous export.
            int n = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(destinationDirectory, $"{baseName} ({n}).dbquest.json");
                n++;
            }

            File.WriteAllText(path, UserQuestFile.Serialize(record.Quest, record.Manifest));
            return path;
        }

        /// <summary>
        /// A file-system-safe name for a quest title; <c>quest</c> when nothing usable is left.
        /// </summary>
        public static string SanitizeFileName(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "quest";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Trailing dots are stripped because file names ending in a dot are not kept as
            // written on Windows. A title of "..." becomes "quest".
            string sanitized = new string((title.Trim()).Where(c => !invalid.Contains(c)).ToArray()).TrimEnd('.');
            return string.IsNullOrWhiteSpace(sanitized) ? "quest" : sanitized;
        }
    }
}
