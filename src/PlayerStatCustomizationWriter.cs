using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using Syretec;
using Syretec.Dungeon.Save;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Syretec host-side bridge for character selection.
///
/// When a player picks a character, the host writes `statCustomization/{playerId}` with the
/// TRUE stats for that character — the saved roster's sheet when the player has one, else the
/// grid-pick base sheet — plus the point caps the phone's dialog uses to bound its increment
/// input. The phone writes back the (possibly-bumped) stats with `accepted=true`.
///
/// On character removal, Forget drops the dedupe entry so a re-pick gets a fresh dialog.
/// </summary>
public class PlayerStatCustomizationWriter
{
    private readonly RoomService roomService;
    private readonly Func<CharacterRosterManager> rosterProvider;
    private readonly Func<int> partyLevelProvider;
    private readonly Func<bool> gridPickEconomy;

    // Per-player dedupe: only write once per character-pick event.
    private readonly Dictionary<string, CharacterId> sheetWrittenFor = new();

    public PlayerStatCustomizationWriter(
        RoomService roomService,
        Func<CharacterRosterManager> rosterProvider,
        Func<int> partyLevelProvider = null,
        Func<bool> gridPickEconomy = null)
    {
        this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        this.rosterProvider = rosterProvider;
        // Level and economy are read when the sheet is written, not captured here - the party can
        // be built after this writer, and the toggle can change between games. A null provider
        // falls back to level 1 and the grid-pick economy.
        this.partyLevelProvider = partyLevelProvider;
        this.gridPickEconomy = gridPickEconomy;
    }

    /// <summary>
    /// Drive-by: caller can call this on every shared-state mirror tick. We dedupe per
    /// (playerId, characterId) so fan-out re-deliveries don't double-write.
    /// </summary>
    public bool EnsureWritten(string playerId, CharacterId characterId)
    {
        if (string.IsNullOrEmpty(playerId)) return false;
        // None and GameMaster get no sheet; the phone is never asked to confirm stats for them.
        if (characterId == CharacterId.None || characterId == CharacterId.GameMaster) return false;
        // CPUs have no client: a stat-customization dialog written here sits on the grid as a
        // phantom prompt no device will ever answer.
        if (CpuPlayers.IsCpu(playerId)) return false;

        // Only a repeat of the same character is skipped; picking a different character overwrites
        // the entry and writes a new sheet.
        if (sheetWrittenFor.TryGetValue(playerId, out var lastCharacterId) &&
            lastCharacterId == characterId)
        {
            return false;
        }

        // The entry is set before the write is started, so mirror ticks arriving while the write
        // is pending do not start a second write.
        sheetWrittenFor[playerId] = characterId;
        // Fire-and-forget: failures are handled inside the write, which clears this entry so the
        // next tick retries.
        _ = WriteStatCustomizationAsync(playerId, characterId);
        return true;
    }

    public void Forget(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return;
        sheetWrittenFor.Remove(playerId);
    }

    /// <summary>
    /// Move a sheet's write-dedupe memory from one identity key to another.
    /// </summary>
    public void Rekey(string oldPlayerId, string newPlayerId)
    {
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId)
            || oldPlayerId == newPlayerId)
            return;
        // Nothing moves when the old key had no entry, and an existing entry under the new key is
        // overwritten.
        if (!sheetWrittenFor.Remove(oldPlayerId, out var characterId)) return;
        sheetWrittenFor[newPlayerId] = characterId;
    }

    private async Task WriteStatCustomizationAsync(string playerId, CharacterId characterId)
    {
        var rosterEntry = rosterProvider?.Invoke()?.FindByCharacterId(characterId.ToString());
        // Complete saves only: a legacy/partial sheet falls back to the fresh-enlist math rather
        // than readying an 0-strength character.
        bool fromSave = rosterEntry != null && rosterEntry.HasSavedStats;

        // Clamped to at least 1, so a party level of 0 or below still produces a level-1 budget.
        int level = Math.Max(1, partyLevelProvider?.Invoke() ?? 1);

        CharacterStats trueStats;
        int availablePoints;
        int abilityPoints;

        if (fromSave)
        {
            // Syretec's saved convention: the sheet holds TRUE stats, so a saved sheet gets no
            // points to spend and keeps its own saved level.
            trueStats = rosterEntry.ToCharacterStats();
            availablePoints = 0;
            abilityPoints = 0;
            // The saved level replaces the party level, and is also clamped to at least 1.
            level = Math.Max(1, rosterEntry.level);
        }
        else
        {
            var baseStats = CombatantCatalog.GetBaseStats(characterId);
            if (baseStats == null)
            {
                Debug.LogWarning($"[PlayerStatCustomizationWriter] No base stats for character {characterId}");
                // The entry stays in the dedupe map, so this character is not retried for this
                // player until Forget or a different pick.
                return;
            }

            trueStats = new CharacterStats(
                baseStats.GetStat(CharacterStat.Health),
                baseStats.GetStat(CharacterStat.Strength),
                baseStats.GetStat(CharacterStat.Speed),
                baseStats.GetStat(CharacterStat.Wisdom),
                baseStats.GetStat(CharacterStat.Charisma));
            availablePoints = ProgressionConfig.StatBudgetForLevel(level);
            abilityPoints = PickPools.EffectiveBudget(
                characterId, level, gridPickEconomy?.Invoke() ?? true);
        }

        var baseDict = new Dictionary<string, object>();
        // One key per CharacterStat value, named by the enum name, so the phone reads the same
        // names the host uses.
        foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
        {
            baseDict[stat.ToString()] = trueStats.GetStat(stat);
        }

        var dialog = new Dictionary<string, object>
        {
            ["characterId"] = characterId.ToString(),
            ["baseStats"] = baseDict,
            ["availablePoints"] = availablePoints,
            // The increment dialog's per-action step cap: the character's per-ability budget. Set
            // on every state (fresh or saved-sheet) and accepted:false, so the phone always shows
            // the dialog.
            ["abilityPoints"] = abilityPoints,
            ["level"] = level,
            ["accepted"] = false,
        };

        var patch = new Dictionary<string, object>
        {
            [$"statCustomization/{playerId}"] = dialog,
        };

        try
        {
            // The whole dialog is written under one key, replacing any earlier dialog for this
            // player, including an accepted one.
            await roomService.ApplyPatch(patch, WriteDelivery.Durable);
            Debug.Log($"[PlayerStatCustomizationWriter] Wrote stat customization for {playerId} ({characterId}, {availablePoints} points"
                + (fromSave ? ", from saved roster" : "") + ")");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[PlayerStatCustomizationWriter] Failed to write stat customization for {playerId}: {ex.Message}");
            // Remove dedupe entry so a subsequent retry isn't blocked.
            if (sheetWrittenFor.TryGetValue(playerId, out var li) && li == characterId)
            {
                sheetWrittenFor.Remove(playerId);
            }
        }
    }
}
