/*
 * Stores and reads per-player combat stats under a room's playerGameData node through a REST
 * client. Connect must run first: it fixes the room path, and until then every write returns at
 * once and ReadBaseStats returns null. Stats and statuses are written separately, to the player's
 * stats node and its statusEffects child. Transport failures are logged rather than thrown, so
 * callers always get a completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    /// <summary>
    /// <see cref="IPlayerStatsPersistence"/> over the RTDB REST transport.
    /// </summary>
    public class RestPlayerStatsPersistence : IPlayerStatsPersistence
    {
        // ────────────────────────── Fields ──────────────────────────

        private readonly IFirebaseDatabaseRestClient restClient;
        private string playerGameDataPath;

        // ────────────────────────── Lifecycle ──────────────────────────

        public RestPlayerStatsPersistence(IFirebaseDatabaseRestClient restClient = null)
        {
            // With no client passed in, a new session is created and its client is used.
            this.restClient = restClient
                ?? new FirebaseRestSession().RestClient;
        }

        public bool IsConnected { get; private set; }
        public string RoomCode { get; private set; }

        public void Connect(string roomCode)
        {
            // A second Connect is ignored even with a different room code, so switching rooms
            // needs Disconnect first.
            if (IsConnected) return;
            RoomCode = roomCode;
            // For room code "AB12" this gives games/AB12/playerGameData, the prefix of every path
            // below.
            playerGameDataPath = $"games/{roomCode}/playerGameData";
            IsConnected = true;
            Debug.Log($"[RestPlayerStats] Connected: games/{roomCode}/playerGameData");
        }

        public void Disconnect()
        {
            IsConnected = false;
            playerGameDataPath = null;
        }

        // ────────────────────────── Writes ──────────────────────────

        public async Task WriteStats(string playerId, CombatantModel model)
        {
            // Writes made while disconnected are dropped silently, not queued.
            if (!IsConnected || string.IsNullOrEmpty(playerId) || model == null) return;
            var baseStats = model.GetBaseStatsForPersistence();
            // "base" holds the stored values before modifiers; the "effective" block below holds
            // current values, with Health mapped to maxHp.
            var baseData = new Dictionary<string, object>
            {
                { CharacterStat.Health.ToString(), baseStats.Health },
                { CharacterStat.Strength.ToString(), baseStats.Strength },
                { CharacterStat.Speed.ToString(), baseStats.Speed },
                { CharacterStat.Wisdom.ToString(), baseStats.Wisdom },
                { CharacterStat.Charisma.ToString(), baseStats.Charisma }
            };
            var effectiveData = new Dictionary<string, object>
            {
                { CharacterStat.Health.ToString(), model.maxHp },
                { CharacterStat.Strength.ToString(), model.strength },
                { CharacterStat.Speed.ToString(), model.baseSpeed },
                { CharacterStat.Wisdom.ToString(), model.wisdom },
                { CharacterStat.Charisma.ToString(), model.charisma }
            };
            // The hp and maxHp keys repeat values for direct reads, and injuries is stored as the
            // raw count.
            var stats = new Dictionary<string, object>
            {
                { "hp", model.hp },
                { "maxHp", model.maxHp },
                { "base", baseData },
                { "effective", effectiveData },
                { "injuries", model.injuries }
            };
            try
            {
                // Sent as a patch of these keys to the stats node, while statusEffects under it is
                // written only by WriteStatuses.
                await restClient.PatchAsync(
                    $"{playerGameDataPath}/{playerId}/stats",
                    stats,
                    WriteDelivery.BestEffort);
            }
            catch (Exception e)
            {
                Debug.LogError($"[RestPlayerStats] WriteStats failed for {playerId}: {e}");
            }
        }

        public async Task WriteStatuses(string playerId,
            IReadOnlyDictionary<StatusAilmentType, StatusEffect> statuses)
        {
            if (!IsConnected || string.IsNullOrEmpty(playerId)) return;
            string path = $"{playerGameDataPath}/{playerId}/stats/statusEffects";
            try
            {
                // No statuses means the node is deleted, so cleared effects leave no stale
                // entries.
                if (statuses == null || statuses.Count == 0)
                {
                    await restClient.DeleteAsync(path, WriteDelivery.BestEffort);
                    return;
                }
                var payload = new Dictionary<string, object>();
                foreach (var kvp in statuses)
                {
                    var effect = kvp.Value;
                    // Null entries are skipped, so a map of only nulls puts an empty payload.
                    if (effect == null) continue;
                    // Keys are the enum names, and null source or target ids are stored as empty
                    // strings.
                    payload[kvp.Key.ToString()] = new Dictionary<string, object>
                    {
                        { "duration", effect.GetDuration() },
                        { "sourceId", effect.SourceId ?? "" },
                        { "targetId", effect.TargetId ?? "" }
                    };
                }
                // A put replaces the whole statusEffects node, so statuses absent from this
                // snapshot are removed remotely.
                await restClient.PutAsync(path, payload, WriteDelivery.BestEffort);
            }
            catch (Exception e)
            {
                Debug.LogError(
                    $"[RestPlayerStats] WriteStatuses failed for {playerId}: {e}");
            }
        }

        public async Task<CharacterStats> ReadBaseStats(string playerId)
        {
            if (!IsConnected || string.IsNullOrEmpty(playerId)) return null;
            try
            {
                object snapshot = await restClient.GetAsync(
                    $"{playerGameDataPath}/{playerId}/stats/base");
                // A missing node or any non-dictionary value yields null, which lets callers fall
                // back to other stat sources.
                if (!(snapshot is Dictionary<string, object> value)) return null;
                return CharacterStats.ParseFromDictionary(value);
            }
            catch (Exception e)
            {
                Debug.LogError(
                    $"[RestPlayerStats] ReadBaseStats failed for {playerId}: {e}");
                // Read errors are logged and reported as null, the same as no data.
                return null;
            }
        }
    }
}
