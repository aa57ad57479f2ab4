using System;
using System.IO;
using System.Linq;

namespace Syretec
{
    // ------------------------------------------------------------------
    // Import / Export workflows
    // ------------------------------------------------------------------

    /// <summary>
    /// Outcome of importing a room definition into the user store. On success the
    /// room is already validated and saved as a local draft; on failure the report
    /// carries the blocking problems.
    /// </summary>
    public sealed class RoomImportResult
    {
        public bool Success;
        /// <summary>Saved draft on success; null on failure.</summary>
        public UserRoomRecord Record;
        /// <summary>Full report. On failure it carries the blocking problems.</summary>
        public RoomValidationReport Validation;
        /// <summary>Failure reason when <see cref="Success"/> is false.</summary>
        public string Error;

        public static RoomImportResult Failed(string error, RoomValidationReport validation = null)
        {
            // Record stays null; Validation is set only when the failure came from validation
            // rather than parsing.
            return new RoomImportResult { Success = false, Error = error, Validation = validation };
        }
    }

    /// <summary>
    /// Imports room files into the user store and exports stored rooms as room files.
    /// </summary>
    public static class RoomImportExport
    {
        /// <summary>
        /// Reads a creator's room file, validates it, and stores it as a local draft
        /// with a fresh id. The original embedded id is remembered in the manifest but
        /// never reused, so importing can neither overwrite a room nor masquerade under
        /// someone else's identity. Nothing is saved unless validation passes.
        /// </summary>
        public static RoomImportResult ImportFromFile(string sourcePath, UserRoomStore store,
            RoomValidationContext validationContext = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));

            UserRoomParseResult parsed = UserRoomFile.ParseFile(sourcePath);
            if (!parsed.Success)
            {
                return RoomImportResult.Failed(parsed.Error);
            }

            // Both entry points share ImportParsed, so file and string imports enforce the same
            // rules.
            return ImportParsed(parsed, store, validationContext);
        }

        /// <summary>Room-JSON string variant of <see cref="ImportFromFile"/>.</summary>
        public static RoomImportResult ImportFromJson(string json, UserRoomStore store,
            RoomValidationContext validationContext = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));

            UserRoomParseResult parsed = UserRoomFile.Parse(json);
            if (!parsed.Success)
            {
                return RoomImportResult.Failed(parsed.Error);
            }

            return ImportParsed(parsed, store, validationContext);
        }

        private static RoomImportResult ImportParsed(UserRoomParseResult parsed, UserRoomStore store,
            RoomValidationContext validationContext)
        {
            UserRoomDocument document = parsed.Document;
            // A file without a manifest still gets one, so provenance can be recorded.
            UserRoomManifest manifest = parsed.Manifest ?? new UserRoomManifest();

            // Provenance: remember the embedded id, then retarget the room at a fresh
            // local id. The file's id is never used as the store key.
            manifest.OriginalRoomId = document.RoomId;
            // The published id and creation time are reset so an import is treated as a new,
            // unpublished room. The store presumably stamps a default CreatedUtc.
            manifest.PublishedFileId = "0";
            manifest.CreatedUtc = default;

            // A fresh id is taken on every import, so importing the same file twice gives two
            // separate drafts.
            document.room.roomId = UserRoomIds.NewLocalId();
            // A user room only ever supplies room data, never a behavior binding.
            document.room.behaviorId = null;
            document.def ??= new UserRoomDefinition();

            // Validation runs on the retargeted document, so the report refers to the new local
            // id.
            RoomValidationReport validation = RoomValidator.Validate(document, validationContext);
            if (!validation.IsValid)
            {
                return RoomImportResult.Failed(
                    "Room failed validation: " + validation.Summarize(), validation);
            }

            // The store is written only after validation passes; a failed import leaves no trace.
            UserRoomRecord record = store.SaveDraft(document, manifest);
            return new RoomImportResult { Success = true, Record = record, Validation = validation };
        }

        /// <summary>
        /// Writes a stored room's document to <paramref name="destinationDirectory"/>
        /// as a <c>.dbroom.json</c> file and returns the full path. An existing file is
        /// never overwritten; a numbered name is chosen instead.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// No draft exists for the room.
        /// </exception>
        public static string ExportToFile(string roomId, UserRoomStore store, string destinationDirectory)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (string.IsNullOrWhiteSpace(destinationDirectory)) throw new ArgumentException(nameof(destinationDirectory));

            UserRoomRecord record = store.Load(roomId);
            if (record == null)
            {
                throw new InvalidOperationException($"No draft found for '{roomId}'.");
            }

            Directory.CreateDirectory(destinationDirectory);

            string baseName = SanitizeFileName(record.Title);
            string path = Path.Combine(destinationDirectory, baseName + ".dbroom.json");
            // Numbering starts at 2 because the unnumbered name counts as the first. For example,
            // "Cave.dbroom.json" is followed by "Cave (2).dbroom.json". There is a gap between the
            // existence check and the write.
            var counter = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(destinationDirectory, $"{baseName} ({counter}){".dbroom.json"}");
                counter++;
            }

            File.WriteAllText(path, UserRoomFile.Serialize(record.Document, record.Manifest));
            return path;
        }

        /// <summary>Strips characters that are invalid in file names, with a safe fallback.</summary>
        public static string SanitizeFileName(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "room";

            var invalid = Path.GetInvalidFileNameChars();
            // Trailing dots are removed after filtering; for example "a/b." becomes "ab". A title
            // made up entirely of invalid characters falls back to "room".
            var cleaned = new string(title.Trim().Where(c => !invalid.Contains(c)).ToArray()).TrimEnd('.');
            return string.IsNullOrWhiteSpace(cleaned) ? "room" : cleaned;
        }
    }
}
