using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Service-locator entry point for the DLC save subsystem. Owns a
    /// process-global <see cref="DlcSaveService"/> backed by
    /// <see cref="FileSaveStorage"/> rooted under the save data directory.
    ///
    /// There's no need for an inspector-instantiated GameObject because
    /// nothing about the save system requires a scene anchor. The lazy
    /// static in <see cref="Service"/> means the first caller pays the
    /// filesystem-init cost; subsequent callers get the same instance.
    /// </summary>
    public static class DlcSaveSystem
    {
        /// <summary>
        /// Stays null until EnsureInitialized runs, or is set directly by OverrideService; the
        /// Service getter never rebuilds it once non-null.
        /// </summary>
        private static DlcSaveService cachedService;
        private static FileSaveStorage cachedFileStorage;
        private static bool overridden;
        private static bool quittingHooked;
        /// <summary>
        /// Remembers the last manager whose "saves disabled" notice was logged, so that notice
        /// appears once per manager instance and not on every save request.
        /// </summary>
        private static DlcGameManager lastSavesDisabledManager;

        public static DlcSaveService Service
        {
            get
            {
                if (cachedService == null)
                {
                    EnsureInitialized();
                }
                return cachedService;
            }
        }

        public static void EnsureInitialized()
        {
            if (cachedService != null)
            {
                return;
            }
            // ResolveSaveRoot falls back to the persistent data path when the save system manager
            // throws, so construction here only fails on a null or empty root.
            var storage = new FileSaveStorage(ResolveSaveRoot());
            cachedFileStorage = storage;
            // The file storage is kept in its own field because Flush and Dispose need the
            // concrete FileSaveStorage, which the service does not expose.
            cachedService = new DlcSaveService(storage, null);

            // Subscribe to application quit so the writer thread gets a chance to
            // flush any pending writes and shut down cleanly.
            if (!quittingHooked)
            {
                // The guard keeps repeated initialization after a quit-time dispose from adding
                // the same handler to Application.quitting more than once.
                quittingHooked = true;
                Application.quitting += OnApplicationQuitting;
            }
        }

        /// <summary>
        /// Wait for any pending background save operations to finish.
        /// </summary>
        public static void Flush()
        {
            // This is a no-op after OverrideService or after quit, because both clear
            // cachedFileStorage.
            cachedFileStorage?.Flush();
        }

        public static void OverrideService(DlcSaveService service)
        {
            // The replacement service is used as given. Passing null makes the next Service access
            // build a fresh file-backed instance.
            cachedService = service;
            cachedFileStorage = null;
            overridden = service != null;
        }

        private static void OnApplicationQuitting()
        {
            // Dispose drains every queued write on this thread before returning, so the quit path
            // blocks until pending saves reach disk.
            cachedFileStorage?.Dispose();
            cachedFileStorage = null;
        }

        /// <summary>
        /// Look up the active DLC's current state, capture it via
        /// DlcSaveCapture and persist it via <see cref="Service"/>.
        /// </summary>
        public static void SaveActiveSlot(GameManager gm)
        {
            if (gm == null || !gm.IsDlcPack)
            {
                return;
            }
            if (gm.DlcGameManager == null)
            {
                Debug.LogWarning("[DlcSaveSystem] SaveActiveSlot: no active DlcGameManager");
                return;
            }
            // Runs that don't write save slots are skipped; the notice is logged
            // once per manager instead of on every save request.
            if (!gm.DlcGameManager.SavesEnabled)
            {
                // Reference comparison: a new manager instance logs the notice again even when it
                // equals the previous one.
                if (!ReferenceEquals(lastSavesDisabledManager, gm.DlcGameManager))
                {
                    lastSavesDisabledManager = gm.DlcGameManager;
                    Debug.Log("[DlcSaveSystem] SaveActiveSlot: this run does not write save slots; skipping.");
                }
                return;
            }
            if (gm.DlcGameManager.DungeonLayout == null)
            {
                Debug.LogWarning("[DlcSaveSystem] SaveActiveSlot: no DungeonLayout (run not started?)");
                return;
            }
            try
            {
                string slotId = gm.DlcGameManager.ActiveSaveSlotId;
                if (string.IsNullOrEmpty(slotId))
                {
                    // A run with no slot gets an id on its first save. Storing it back makes later
                    // saves overwrite the same slot instead of creating new ones.
                    slotId = DlcSaveService.CreateNewSlotId();
                    gm.DlcGameManager.ActiveSaveSlotId = slotId;
                }

                bool rosterChanged;
                var input = BuildCaptureInput(gm, slotId, out rosterChanged);
                var data = DlcSaveCapture.CaptureFromState(input);
                // Service.Save is reached before the roster publish, so a failed save throws into
                // the catch below and skips the publish.
                Service.Save(data);
                // Publish the roster only when a captured entry changed, to avoid
                // a write on every save.
                if (rosterChanged)
                {
                    gm.PublishCharacterRosterToFirebase();
                }
            }
            catch (Exception ex)
            {
                // Any capture or save exception is logged and swallowed, so callers never see a
                // save failure.
                Debug.LogError($"[DlcSaveSystem] Save failed: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Pick the most recent slot on disk for the pack and return its data
        /// (or null if no slot exists).
        /// </summary>
        public static DlcSaveData LoadNewestSlot(string gamePackId)
        {
            // The newest slot is chosen by savedAtUtc from the pack index; null means the pack has
            // no listed slots.
            var metadata = Service.GetNewestSlot(gamePackId);
            if (metadata == null) return null;
            return Service.Load(gamePackId, metadata.slotId);
        }

        private static DlcSaveCapture.CaptureInput BuildCaptureInput(GameManager gm, string slotId, out bool rosterChanged)
        {
            var dlc = gm.DlcGameManager;
            var layoutJson = DungeonLayoutSerializer.ToJson(dlc.DungeonLayout, false);
            var saved = new Dictionary<string, IReadOnlyDictionary<string, RoomObjectState>>();
            // The section-boundary snapshots are copied into a fresh dictionary so the capture
            // input does not alias the manager's own collection.
            foreach (var kvp in dlc.SavedRoomObjectStatesSnapshot) saved[kvp.Key] = kvp.Value;

            // Pull the currently-live per-room runtime state from GridLogic so
            // a save fired mid-section preserves what the player has done since
            // the last section-boundary snapshot. Null is handled downstream as
            // "empty current snapshot".
            IReadOnlyDictionary<string, RoomObjectState> currentRoomLiveObjects = null;
            // GridLogicForSave can be null outside exploration. Positions then default to (0,0)
            // facing "S", and the live-room snapshot stays null.
            var gridLogic = gm.gridExplorationPhaseManager?.GridLogicForSave;
            if (gridLogic != null)
            {
                currentRoomLiveObjects = gridLogic.AllObjects;
            }

            // Pull live action-charge counts every save so resuming a
            // session restores the same "uses left this combat" state.
            // Null when there is no exploration manager.
            var chargeTracker = gm.gridExplorationPhaseManager?.ChargeTrackerForSave;

            // One DlcSavedCharacter per character currently in the game, plus
            // unchanged copies of the other roster entries.
            var characters = BuildCharacterRecords(gm, gridLogic, chargeTracker, out rosterChanged);

            // Companions round-trip via their own slot-level list.
            var companions = BuildCompanionRecords(gm, gridLogic, chargeTracker);

            // Rest counters live on the exploration manager; these defaults
            // apply when it isn't available.
            int campsRemaining = 3;
            // Example: with no exploration manager a save records 3 camps left, 2 naps left and 0
            // camps consumed.
            int napsRemaining = 2;
            int campsConsumed = 0;
            var rest = gm.gridExplorationPhaseManager?.RestCountersForSave;
            // RestCountersForSave is a nullable struct. `?.` on a null manager yields a null
            // value, and HasValue covers both cases.
            if (rest.HasValue)
            {
                campsRemaining = rest.Value.campsRemaining;
                napsRemaining = rest.Value.napsRemaining;
                campsConsumed = rest.Value.campsConsumed;
            }

            return new DlcSaveCapture.CaptureInput
            {
                slotId = slotId,
                gamePackId = GameManager.SelectedGamePackId,
                gameVersion = Application.version,
                displayName = BuildDisplayName(GameManager.SelectedGamePackId),
                nowUtc = DateTime.UtcNow,
                currentSectionId = dlc.CurrentSectionId,
                layoutJson = layoutJson,
                savedRoomObjectStates = saved,
                currentRoomLiveObjects = currentRoomLiveObjects,
                resolvedSkillCheckKeys = gm.SkillCheckMemory.Snapshot(),
                characters = characters,
                companions = companions,
                campsRemaining = campsRemaining,
                napsRemaining = napsRemaining,
                campsConsumed = campsConsumed,
                partyXp = gm.Progression?.PartyXp ?? 0L,
                xpGrantedSources = gm.Progression?.SnapshotLedger(),
                partyKarma = gm.Karma?.Karma ?? 0,
                partyInventory = gm.PartyInventory?.ToDict(),
                playerInventories = gm.PlayerInventory?.ToAllDict(),
                customItems = CustomItemRegistry.SnapshotForSave(),
                customEnemies = CustomEnemyRegistry.SnapshotForSave(),
            };
        }

        private static List<DlcSavedCharacter> BuildCharacterRecords(GameManager gm, GridLogic logic, GridActionChargeTracker chargeTracker, out bool rosterChanged)
        {
            // Starts false and is OR-ed across entries, so a single changed or new entry sets it.
            rosterChanged = false;
            var records = new List<DlcSavedCharacter>();
            if (gm.players == null)
            {
                return records;
            }
            var roster = gm.CharacterRoster?.Roster;
            foreach (var kvp in gm.players)
            {
                var player = kvp.Value;
                // Slots with no chosen character are not captured and do not claim a roster entry.
                if (player == null || player.Character == CharacterId.None) continue;
                // Only capture finalized characters; a pending, unaccepted stat
                // set is skipped.
                if (gm.RoomService?.StatCustomization != null
                    && gm.RoomService.StatCustomization.TryGetValue(kvp.Key, out var playerSC)
                    && playerSC != null && !playerSC.Accepted)
                {
                    continue;
                }

                // This also creates or overwrites the matching roster entry as a side effect, so
                // capture mutates the live roster.
                var record = CapturePlayerIntoRosterEntry(gm, logic, chargeTracker, kvp.Key, player, out var entryChanged);
                records.Add(record);
                rosterChanged |= entryChanged;
            }

            // Append non-occupant roster entries so the slot still knows about
            // them even if no one is currently driving them this run.
            if (roster != null)
            {
                // Roster entries are matched by characterId. When two players drive the same
                // character, both records are added and the roster copy is skipped.
                var occupied = new HashSet<string>();
                foreach (var rec in records) occupied.Add(rec.characterId);
                foreach (var entry in roster)
                {
                    if (entry == null || occupied.Contains(entry.characterId)) continue;
                    var copy = new DlcSavedCharacter();
                    // A copy is made so later edits to the roster entry don't change this save's
                    // record.
                    copy.CopyFrom(entry);
                    records.Add(copy);
                }
            }

            return records;
        }

        /// <summary>
        /// Capture a player's grid/stats/facing into a new record, fold it into the
        /// roster entry for that character (creating one if needed) and return the
        /// captured record.
        /// </summary>
        internal static DlcSavedCharacter CapturePlayerIntoRosterEntry(
            GameManager gm, GridLogic logic, GridActionChargeTracker chargeTracker, string playerId, Player player)
        {
            return CapturePlayerIntoRosterEntry(gm, logic, chargeTracker, playerId, player, out _);
        }

        /// <summary>
        /// Same as the overload above but also reports whether the roster entry changed after
        /// folding in the latest live snapshot.
        /// </summary>
        internal static DlcSavedCharacter CapturePlayerIntoRosterEntry(
            GameManager gm, GridLogic logic, GridActionChargeTracker chargeTracker, string playerId, Player player,
            out bool rosterEntryChanged)
        {
            // The character enum name is the roster key, so renaming an enum member orphans
            // existing roster entries.
            string characterId = player.Character.ToString();
            int x = 0, y = 0;
            string facing = "S";
            if (logic != null)
            {
                var pos = logic.GetPlayerPosition(playerId);
                if (pos.HasValue)
                {
                    x = pos.Value.x;
                    y = pos.Value.y;
                    facing = pos.Value.facing;
                }
            }

            // Copy the active statuses into a list for the snapshot.
            IReadOnlyList<StatusEffect> statusesForCapture = null;
            var statuses = gm.Stats?.GetStatuses(playerId);
            // An empty status map is treated like a missing one: both pass null to ListFrom.
            if (statuses != null && statuses.Count > 0)
            {
                var statusList = new List<StatusEffect>(statuses.Count);
                foreach (var s in statuses.Values) statusList.Add(s);
                statusesForCapture = statusList;
            }

            var stats = player.GetBaseStatsForPersistence();
            var capturedRecord = new DlcSavedCharacter
            {
                characterId = characterId,
                mostRecentPlayerId = playerId,
                playerName = player.Name,
                score = player.Score,
                gridX = x,
                gridY = y,
                facing = facing,
                hp = player.hp,
                maxHp = stats.GetStat(CharacterStat.Health),
                strength = stats.GetStat(CharacterStat.Strength),
                speed = stats.GetStat(CharacterStat.Speed),
                wisdom = stats.GetStat(CharacterStat.Wisdom),
                charisma = stats.GetStat(CharacterStat.Charisma),
                injuries = player.injuries,
                statuses = StatusEffectSnapshot.ListFrom(statusesForCapture),
                actionCharges = chargeTracker?.SnapshotCharges(playerId),
                level = gm.Progression?.AppliedLevelFor(characterId) ?? 1,
                personalXp = gm.Progression?.PersonalXpFor(characterId) ?? 0L,
                equippedEquipment = gm.Equipment?.SnapshotFor(characterId),
                // Per-player bag, keyed by playerId.
                inventory = gm.PlayerInventory?.ToDict(playerId),
                // Per-run known-action deck.
                knownActions = SnapshotKnownActions(gm, playerId),
            };

            var existing = gm.CharacterRoster?.FindByCharacterId(characterId);
            bool added = false;
            if (existing == null)
            {
                existing = gm.CharacterRoster?.AddNewCharacter(playerId, characterId, player.Name);
                // AddNewCharacter may return null, or the roster may be missing. The captured
                // record is still returned, but the change is then reported as false.
                added = existing != null;
            }
            // New roster rows always count as changed. Existing rows are compared
            // with the captured record first, then updated from it.
            rosterEntryChanged = added;
            if (existing != null)
            {
                // The comparison must run before CopyFrom; afterwards the entry and record always
                // match.
                rosterEntryChanged = added || !RosterEntryMatches(existing, capturedRecord);
                existing.CopyFrom(capturedRecord);
            }

            return capturedRecord;
        }

        private static bool RosterEntryMatches(DlcSavedCharacter entry, DlcSavedCharacter record)
        {
            // Every persisted field must appear here. A field left out would change without
            // setting rosterChanged, and the roster would not be republished.
            return entry.characterId == record.characterId
                && entry.mostRecentPlayerId == record.mostRecentPlayerId
                && entry.playerName == record.playerName
                && entry.score == record.score
                && entry.gridX == record.gridX
                && entry.gridY == record.gridY
                && entry.facing == record.facing
                && entry.hp == record.hp
                && entry.maxHp == record.maxHp
                && entry.strength == record.strength
                && entry.speed == record.speed
                && entry.wisdom == record.wisdom
                && entry.charisma == record.charisma
                && entry.injuries == record.injuries
                && entry.level == record.level
                && entry.personalXp == record.personalXp
                && StatusesMatch(entry.statuses, record.statuses)
                && MapsMatch(entry.actionCharges, record.actionCharges)
                && MapsMatch(entry.inventory, record.inventory)
                && ListsMatch(entry.knownActions, record.knownActions)
                // nullEqualsEmpty: false keeps a null-vs-populated transition
                // observable as a change.
                && MapsMatch(entry.equippedEquipment, record.equippedEquipment, nullEqualsEmpty: false);
        }

        /// <summary>
        /// Capture the per-run known-action deck for a player. Returns null when
        /// no deck exists; an empty deck stays an empty list.
        /// </summary>
        private static List<string> SnapshotKnownActions(GameManager gm, string playerId)
        {
            var deck = gm.DeckManager?.GetCombatantDeck(playerId);
            var actions = deck?.actions;
            // Null is kept distinct from an empty deck so a restore can tell "no deck" from "deck
            // with no actions".
            if (actions == null) return null;
            return new List<string>(actions);
        }

        private static bool ListsMatch(List<string> a, List<string> b)
        {
            // Null and empty lists compare equal here. Order matters: the same actions in a
            // different order count as a change.
            int aCount = a?.Count ?? 0;
            int bCount = b?.Count ?? 0;
            if (aCount != bCount) return false;
            for (int i = 0; i < aCount; i++)
            {
                // When the counts match, a and b are both non-null or both empty, so indexing is
                // only reached on non-null lists.
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        private static bool StatusesMatch(List<StatusEffectSnapshot> current, List<StatusEffectSnapshot> captured)
        {
            int currentCount = current?.Count ?? 0;
            int capturedCount = captured?.Count ?? 0;
            if (currentCount != capturedCount) return false;

            for (int i = 0; i < currentCount; i++)
            {
                var currentStatus = current[i];
                var capturedStatus = captured[i];
                if (currentStatus == null || capturedStatus == null)
                {
                    // Null matches only null at the same position; a null against a real snapshot
                    // is a change.
                    if (!ReferenceEquals(currentStatus, capturedStatus)) return false;
                    continue;
                }

                // Only type and remaining duration are compared, so differences in other snapshot
                // fields don't mark the entry changed.
                if (currentStatus.type != capturedStatus.type
                    || currentStatus.remainingDuration != capturedStatus.remainingDuration)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool MapsMatch<TValue>(
            Dictionary<string, TValue> current,
            Dictionary<string, TValue> captured,
            bool nullEqualsEmpty = true)
        {
            // With nullEqualsEmpty false, null against an empty map is a mismatch. With the
            // default, they match.
            if (!nullEqualsEmpty && (current == null) != (captured == null)) return false;
            int currentCount = current?.Count ?? 0;
            int capturedCount = captured?.Count ?? 0;
            if (currentCount != capturedCount) return false;
            // Zero counts return here, so `captured` is non-null whenever the loop below
            // dereferences it.
            if (currentCount == 0) return true;

            foreach (var kvp in current)
            {
                if (!captured.TryGetValue(kvp.Key, out var capturedValue)) return false;
                // Values use default equality. Reference-type values that don't override Equals
                // compare by identity.
                if (!EqualityComparer<TValue>.Default.Equals(kvp.Value, capturedValue)) return false;
            }
            return true;
        }

        /// <summary>
        /// Capture every companion in <c>gm.CompanionParty.Companions</c> into a
        /// list of DlcSavedCompanion entries. Position comes from
        /// <c>GridLogic</c> when the companion is in the grid; HP and stats
        /// come from the companion's model.
        /// </summary>
        private static List<DlcSavedCompanion> BuildCompanionRecords(GameManager gm, GridLogic logic, GridActionChargeTracker chargeTracker)
        {
            var records = new List<DlcSavedCompanion>();
            var companions = gm.CompanionParty?.Companions;
            if (companions == null || companions.Count == 0) return records;
            foreach (var kvp in companions)
            {
                var companionId = kvp.Key;
                var model = kvp.Value;
                if (model == null) continue;
                int x = 0, y = 0;
                string facing = "S";
                if (logic != null)
                {
                    // Companions share the player position lookup, keyed by companion id.
                    var pos = logic.GetPlayerPosition(companionId);
                    if (pos.HasValue)
                    {
                        x = pos.Value.x;
                        y = pos.Value.y;
                        facing = pos.Value.facing;
                    }
                }
                // HP is read directly from the companion's model.
                var stats = model.GetBaseStatsForPersistence();
                var statuses = gm.Stats?.GetStatuses(companionId);
                List<StatusEffect> statusesForCapture = null;
                if (statuses != null && statuses.Count > 0)
                {
                    var statusList = new List<StatusEffect>(statuses.Count);
                    foreach (var s in statuses.Values) statusList.Add(s);
                    statusesForCapture = statusList;
                }
                // The companion id comes from the model rather than the dictionary key, so the two
                // are assumed to match.
                records.Add(new DlcSavedCompanion
                {
                    companionId = model.CompanionId,
                    characterId = model.Character.ToString(),
                    displayName = model.Name,
                    gridX = x,
                    gridY = y,
                    facing = facing,
                    hp = model.hp,
                    maxHp = stats.GetStat(CharacterStat.Health),
                    strength = stats.GetStat(CharacterStat.Strength),
                    speed = stats.GetStat(CharacterStat.Speed),
                    wisdom = stats.GetStat(CharacterStat.Wisdom),
                    charisma = stats.GetStat(CharacterStat.Charisma),
                    injuries = model.injuries,
                    statuses = StatusEffectSnapshot.ListFrom(statusesForCapture),
                    actionCharges = chargeTracker?.SnapshotCharges(companionId),
                    level = gm.Progression?.CompanionLevelFor(model.CompanionId) ?? 1,
                });
            }
            return records;
        }

        /// <summary>
        /// "pack id - timestamp" is enough to tell two slots of the same pack apart.
        /// </summary>
        private static string BuildDisplayName(string gamePackId)
        {
            // Local time with minute resolution: two saves of one pack within the same minute get
            // the same display name.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            return $"{gamePackId} - {stamp}";
        }

        private static string ResolveSaveRoot()
        {
            try
            {
                return SaveSystemManager.Instance.GetSaveDataPathIncludingUniqueUserSubdirectory();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DlcSaveSystem] Falling back to persistentDataPath: {ex.Message}");
                // The save root changes when this fallback is taken, so slots written under the
                // other root are not listed.
                return PersistentStorage.RootPath;
            }
        }
    }
}
