/*
 * Validates and stamps save snapshots, then hands all reading, writing, listing and deleting to an
 * ISaveStorage. An empty gamePackId or slotId makes the query methods return empty or null and
 * makes the deletes do nothing, while Save throws. Before writing, Save derives the summary
 * metadata counts and names from the snapshot itself.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// High-level save API. Game systems snapshot live state and hand a filled
    /// <see cref="DlcSaveData"/> to <see cref="Save(DlcSaveData)"/>; on load, the
    /// service returns the deserialized snapshot for the caller to apply.
    /// </summary>
    public class DlcSaveService
    {
        private readonly ISaveStorage storage;
        private readonly Func<DateTime> clock;

        public DlcSaveService(ISaveStorage storage, Func<DateTime> clock = null)
        {
            this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
            // The clock defaults to DateTime.UtcNow and is read once per Save.
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        public IReadOnlyList<DlcSaveMetadata> ListSlots(string gamePackId)
        {
            if (string.IsNullOrEmpty(gamePackId)) return Array.Empty<DlcSaveMetadata>();
            return storage.ListSlots(gamePackId);
        }

        public DlcSaveMetadata GetNewestSlot(string gamePackId)
        {
            var slots = ListSlots(gamePackId);
            // This is the first entry storage lists, or null when there are no slots; the order
            // comes from ISaveStorage.ListSlots.
            return slots.Count > 0 ? slots[0] : null;
        }

        public DlcSaveData Load(string gamePackId, string slotId)
        {
            if (string.IsNullOrEmpty(gamePackId) || string.IsNullOrEmpty(slotId)) return null;
            return storage.Read(gamePackId, slotId);
        }

        public void Save(DlcSaveData data)
        {
            if (data?.metadata == null)
                throw new ArgumentException("data.metadata is required", nameof(data));
            if (string.IsNullOrEmpty(data.metadata.gamePackId))
                throw new ArgumentException("metadata.gamePackId is required", nameof(data));
            if (string.IsNullOrEmpty(data.metadata.slotId))
                throw new ArgumentException("metadata.slotId is required", nameof(data));

            // Save reads the slot first, and a non-empty display name already stored replaces the
            // one on data, so overwriting a slot keeps its name.
            var existing = storage.Read(data.metadata.gamePackId, data.metadata.slotId);
            if (existing?.metadata != null && !string.IsNullOrEmpty(existing.metadata.displayName))
                data.metadata.displayName = existing.metadata.displayName;

            data.metadata.savedAtUtc = clock();

            // The counts come from the snapshot: three room states and two characters give
            // sectionsVisited 3 and characterCount 2, and null collections count as 0.
            data.metadata.sectionsVisited = data.savedRoomObjectStates?.Count ?? 0;
            data.metadata.characterCount  = data.characters?.Count ?? 0;
            if (data.characters != null)
            {
                // The name list is rebuilt in character order, reusing an existing list; a null
                // character adds a null name so indexes stay aligned. If characters is null, the
                // old names are left as they were.
                if (data.metadata.characterNames == null)
                    data.metadata.characterNames = new List<string>(data.characters.Count);
                else
                    data.metadata.characterNames.Clear();
                foreach (var c in data.characters)
                    data.metadata.characterNames.Add(c != null ? c.playerName : null);
            }

            storage.Write(data);
        }

        public void Delete(string gamePackId, string slotId)
        {
            if (string.IsNullOrEmpty(gamePackId) || string.IsNullOrEmpty(slotId)) return;
            storage.Delete(gamePackId, slotId);
        }

        public void DeleteAll(string gamePackId)
        {
            if (string.IsNullOrEmpty(gamePackId)) return;
            storage.DeleteAll(gamePackId);
        }

        public static string CreateNewSlotId()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }
    }
}
