/*
 * Builds a DlcSaveData snapshot from a caller-filled CaptureInput and hands a loaded snapshot back
 * through a caller-supplied callback. CaptureFromState copies each non-null collection into new
 * lists and dictionaries, so the save no longer shares containers with live game state. It turns
 * most null inputs into empty collections and lays the current room's live object states over the
 * saved room snapshots. Metadata counts are filled in after the copies, from the copied data.
 * RestoreToState maps no fields itself; all applying is left to the applyAll delegate.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    public static class DlcSaveCapture
    {
        /// <summary>
        /// Raw game state gathered by the caller. Only layoutJson is required. Null collections
        /// become empty ones, except customItems and customEnemies, which stay null.
        /// </summary>
        public struct CaptureInput
        {
            public string slotId;
            public string gamePackId;
            public string gameVersion;
            public string displayName;
            public DateTime nowUtc;                                                 // CaptureFromState doesn't read the clock — caller supplies.
            public string currentSectionId;
            public string layoutJson;
            /// <summary>
            /// Per-section snapshots keyed by section id, then by object id. A null inner map
            /// becomes an empty room in the save.
            /// </summary>
            public IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> savedRoomObjectStates;
            public IReadOnlyDictionary<string, RoomObjectState> currentRoomLiveObjects;   // null OK.
            public IReadOnlyCollection<string> resolvedSkillCheckKeys;              // null OK.
            public IReadOnlyList<DlcSavedCharacter> characters;
            public IReadOnlyList<DlcSavedCompanion> companions;                     // null OK.
            public int napsRemaining;
            public int campsRemaining;
            public int campsConsumed;                                               // -1 → derive 3 - remaining.
            public long partyXp;
            public IReadOnlyCollection<string> xpGrantedSources;                    // null OK.
            public int partyKarma;
            public IReadOnlyDictionary<string, int> partyInventory;                 // null OK.
            public IReadOnlyDictionary<string, Dictionary<string, int>> playerInventories;  // null OK.
            public IReadOnlyCollection<CustomItemDefinition> customItems;           // null OK.
            public IReadOnlyCollection<CustomEnemyDefinition> customEnemies;        // null OK.
        }

        /// <summary>
        /// Holds the single callback that applies a loaded save to game state.
        /// </summary>
        public struct RestoreOutput
        {
            public Action<DlcSaveData> applyAll;
        }

        public static DlcSaveData CaptureFromState(CaptureInput input)
        {
            // This is the only input that throws; every other field tolerates null.
            if (input.layoutJson == null) throw new ArgumentException("layoutJson required", nameof(input));

            var data = new DlcSaveData
            {
                metadata = new DlcSaveMetadata
                {
                    slotId = input.slotId,
                    gamePackId = input.gamePackId,
                    gameVersion = input.gameVersion,
                    savedAtUtc = input.nowUtc,
                    displayName = input.displayName,
                },

                currentSectionId = input.currentSectionId,
                dungeonLayoutJson = input.layoutJson,

                savedRoomObjectStates = MergeRoomObjectStates(
                    input.savedRoomObjectStates, input.currentSectionId, input.currentRoomLiveObjects),

                resolvedSkillCheckKeys = input.resolvedSkillCheckKeys != null
                    ? new List<string>(input.resolvedSkillCheckKeys)
                    : new List<string>(),

                characters = CopyList(input.characters),
                companions = CopyList(input.companions),
                napsRemaining = input.napsRemaining,
                campsRemaining = input.campsRemaining,
                campsConsumed = input.campsConsumed,

                partyXp = input.partyXp,
                xpGrantedSources = input.xpGrantedSources != null
                    ? new List<string>(input.xpGrantedSources)
                    : new List<string>(),
                partyKarma = input.partyKarma,
                partyInventory = input.partyInventory != null
                    ? new Dictionary<string, int>(input.partyInventory)
                    : new Dictionary<string, int>(),
                playerInventories = CopyPlayerInventories(input.playerInventories),
                customItems = input.customItems != null
                    ? new List<CustomItemDefinition>(input.customItems)
                    : null,
                customEnemies = input.customEnemies != null
                    ? new List<CustomEnemyDefinition>(input.customEnemies)
                    : null,
            };

            // sectionsVisited counts rooms in the merged map. With snapshots for A and B and live
            // objects for current section C it is 3. If the current section is A it is 2, because
            // A's snapshot is replaced.
            data.metadata.sectionsVisited = data.savedRoomObjectStates.Count;
            data.metadata.characterCount = data.characters.Count;
            // Names are taken from the copied characters, in list order.
            data.metadata.characterNames = new List<string>(data.characters.Count);
            foreach (var c in data.characters) data.metadata.characterNames.Add(c.playerName);

            return data;
        }

        public static void RestoreToState(DlcSaveData data, RestoreOutput output)
        {
            // A null save or a missing callback is ignored without error.
            if (data == null || output.applyAll == null) return;
            output.applyAll(data);
        }

        // ---------- helpers ----------

        private static Dictionary<string, Dictionary<string, int>> CopyPlayerInventories(
            IReadOnlyDictionary<string, Dictionary<string, int>> source)
        {
            var result = new Dictionary<string, Dictionary<string, int>>();
            // A null source gives an empty map rather than null.
            if (source == null)
            {
                return result;
            }

            foreach (var player in source)
            {
                // Entries with a null or empty player id, or a null bag, are dropped. Each kept
                // bag is copied into a new dictionary.
                if (string.IsNullOrEmpty(player.Key) || player.Value == null)
                {
                    continue;
                }

                result[player.Key] = new Dictionary<string, int>(player.Value);
            }

            return result;
        }

        private static Dictionary<string, Dictionary<string, RoomObjectState>> MergeRoomObjectStates(
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> snapshots,
            string currentSectionId,
            IReadOnlyDictionary<string, RoomObjectState> currentRoomLive)
        {
            var result = new Dictionary<string, Dictionary<string, RoomObjectState>>();

            // Each room gets a new dictionary, so later changes to the caller's room maps don't
            // reach the save.
            if (snapshots != null)
            {
                foreach (var room in snapshots)
                {
                    var copy = new Dictionary<string, RoomObjectState>();
                    if (room.Value != null)
                    {
                        foreach (var entry in room.Value) copy[entry.Key] = entry.Value;
                    }
                    result[room.Key] = copy;
                }
            }

            // Live objects replace the whole snapshot for the current section, not object by
            // object, so an object present only in the old snapshot is dropped. Both a section id
            // and a live map are needed for this step.
            if (!string.IsNullOrEmpty(currentSectionId) && currentRoomLive != null)
            {
                var liveCopy = new Dictionary<string, RoomObjectState>(currentRoomLive.Count);
                foreach (var entry in currentRoomLive) liveCopy[entry.Key] = entry.Value;
                result[currentSectionId] = liveCopy;   // overwrite stale snapshot.
            }

            return result;
        }

        /// <summary>
        /// Null becomes an empty list. Otherwise the result is a new list with the same elements in
        /// the same order.
        /// </summary>
        private static List<T> CopyList<T>(IReadOnlyList<T> source)
        {
            if (source == null) return new List<T>();
            return new List<T>(source);
        }
    }
}
