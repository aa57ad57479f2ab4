using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Test/preview-friendly storage that keeps everything in RAM, so
    /// DlcSaveService behaviours (slot id allocation, latest-slot ordering)
    /// can be validated without touching disk.
    /// </summary>
    public class InMemorySaveStorage : ISaveStorage
    {
        // Keyed by (gamePackId, slotId). We store JSON strings rather than raw
        // object references so callers see deserialized copies.
        private readonly Dictionary<(string, string), string> store = new Dictionary<(string, string), string>();

        public IReadOnlyList<DlcSaveMetadata> ListSlots(string gamePackId)
        {
            var rows = new List<DlcSaveMetadata>();
            foreach (var kvp in store)
            {
                if (kvp.Key.Item1 != gamePackId) continue;
                // ListSlots parses every slot of the pack on each call; the pack has no separate
                // index here.
                var data = DlcSaveSerializer.FromJson(kvp.Value);
                if (data?.metadata != null) rows.Add(data.metadata);
            }
            rows.Sort((a, b) => b.savedAtUtc.CompareTo(a.savedAtUtc));
            return rows;
        }

        public DlcSaveData Read(string gamePackId, string slotId)
        {
            if (!store.TryGetValue((gamePackId, slotId), out var json)) return null;
            return DlcSaveSerializer.FromJson(json);
        }

        public void Write(DlcSaveData data)
        {
            if (data?.metadata == null) return;
            var json = DlcSaveSerializer.ToJson(data, true);
            // Writes are synchronous and overwrite by key, so a second save to the same slot
            // replaces the first with no flush needed.
            store[(data.metadata.gamePackId, data.metadata.slotId)] = json;
        }

        public void Delete(string gamePackId, string slotId)
        {
            store.Remove((gamePackId, slotId));
        }

        public void DeleteAll(string gamePackId)
        {
            // ToList first because we mutate `store` while iterating it, which C#
            // collection enumerators don't allow.
            var toRemove = store.Keys.Where(k => k.Item1 == gamePackId).ToList();
            foreach (var key in toRemove) store.Remove(key);
        }
    }
}
