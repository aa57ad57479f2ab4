/*
 * Declares save storage keyed by game pack and slot id, with listing, reading, writing and
 * per-slot or whole-pack deletion.
 */
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    public interface ISaveStorage
    {
        IReadOnlyList<DlcSaveMetadata> ListSlots(string gamePackId);
        DlcSaveData Read(string gamePackId, string slotId);
        void Write(DlcSaveData data);
        void Delete(string gamePackId, string slotId);
        void DeleteAll(string gamePackId);
    }
}
