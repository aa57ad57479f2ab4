/*
 * Handles players who claim a character after the lobby. It takes over callbacks on the session's
 * submission resolver and roster manager and keeps a set of players still awaiting customization.
 * When a customization is accepted it bootstraps stats, restores saved roster progress, grants
 * starting items and attaches the player to the active room. On removal it saves the player back
 * into the character roster and drops per-player state, and on an id change it carries the pending
 * flag over. BindToSession clears the pending set, so it belongs at the start of each session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon.Save;
using MelsaVik.FirebaseRest;
using UnityEngine;

public sealed class LateJoinPlayerCoordinator {
    private readonly RoomService roomService;
    private readonly ILateJoinPlayerHost host;
    private readonly StatsService stats;
    private readonly PlayerStatsBinder playerStatsBinder;
    private readonly IPlayerStatsPersistence playerStatsPersistence;
    private readonly PlayerInventoryService playerInventory;
    private readonly AccountStartingItems accountStartingItems;
    /// <summary>
    /// A player is added when a late character claim lands, and leaves the set after a successful
    /// accept, on removal, or under a new id after Rekey.
    /// </summary>
    private readonly HashSet<string> pendingLateCustomization = new HashSet<string>();

    public LateJoinPlayerCoordinator(
        RoomService roomService,
        ILateJoinPlayerHost host,
        StatsService stats,
        PlayerStatsBinder playerStatsBinder,
        IPlayerStatsPersistence playerStatsPersistence,
        PlayerInventoryService playerInventory,
        PlayerStatCustomizationWriter statCustomizationWriter,
        AccountStartingItems accountStartingItems) {
        // Every dependency is required; a null one throws ArgumentNullException.
        this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        this.playerStatsBinder = playerStatsBinder ?? throw new ArgumentNullException(nameof(playerStatsBinder));
        this.playerStatsPersistence = playerStatsPersistence ?? throw new ArgumentNullException(nameof(playerStatsPersistence));
        this.playerInventory = playerInventory ?? throw new ArgumentNullException(nameof(playerInventory));
        StatCustomizationWriter = statCustomizationWriter ?? throw new ArgumentNullException(nameof(statCustomizationWriter));
        this.accountStartingItems = accountStartingItems ?? throw new ArgumentNullException(nameof(accountStartingItems));
    }

    public PlayerStatCustomizationWriter StatCustomizationWriter { get; }

    public bool IsAwaitingCustomization(string playerId) {
        return !string.IsNullOrEmpty(playerId) && pendingLateCustomization.Contains(playerId);
    }

    public void BindToSession(SubmissionResolver submissionResolver, PlayerRosterManager playerRosterManager) {
        if (submissionResolver == null) {
            throw new ArgumentNullException(nameof(submissionResolver));
        }
        if (playerRosterManager == null) {
            throw new ArgumentNullException(nameof(playerRosterManager));
        }

        pendingLateCustomization.Clear();
        // In the lobby, or while the state still has its default value, the resolver gets no
        // roster; the same check gates late claims in HandleLateCharacterClaim.
        submissionResolver.LateJoinCharacterRoster = () => host.CurrentState == GameState.Lobby || host.CurrentState == default(GameState)
            ? null
            : host.CharacterRoster;
        submissionResolver.CharacterClaimProjected = HandleLateCharacterClaim;
        submissionResolver.CustomizationAccepted += HandleLateCustomizationAccepted;
        playerRosterManager.OnLateCharacterAssigned = HandleLateCharacterClaim;
        playerRosterManager.OnPlayerRemovalCleanup = HandlePlayerRemoved;
        // Roster patches from the roster manager are written through the resolver.
        playerRosterManager.PatchWriter = payload => submissionResolver.WriteRosterPatch(payload);
    }

    public void HandlePlayerRemoved(string playerId) {
        if (string.IsNullOrEmpty(playerId)) {
            return;
        }

        // The roster snapshot is taken before the inventory and per-player state are cleared.
        CaptureRosterSnapshotForRemoval(playerId);
        playerInventory.ClearPlayer(playerId);
        pendingLateCustomization.Remove(playerId);
        StatCustomizationWriter.Forget(playerId);
        // Release the account's loadout grants with the player.
        accountStartingItems.Forget(playerId);
    }

    public void Rekey(string oldPlayerId, string newPlayerId) {
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId) {
            return;
        }

        // The pending flag moves to the new id only if the old id had it.
        if (pendingLateCustomization.Remove(oldPlayerId)) {
            pendingLateCustomization.Add(newPlayerId);
        }

        StatCustomizationWriter.Rekey(oldPlayerId, newPlayerId);
    }

    internal void CaptureRosterSnapshotForRemoval(string playerId) {
        CharacterRosterManager roster = host.CharacterRoster;
        if (roster == null) {
            return;
        }
        // Nothing is captured without a roster, a known player or a chosen character.
        if (!host.TryGetPlayer(playerId, out Player player) || player == null) {
            return;
        }
        if (player.Character == CharacterId.None) {
            return;
        }
        // A player whose stats were never bootstrapped has nothing worth keeping in the roster.
        if (PlayerStatsBootstrap.NeedsBootstrap(player)) {
            return;
        }

        DlcSavedCharacter entry = roster.FindByCharacterId(player.Character.ToString());
        // Only the player who last held this entry may write it, so a departing player cannot
        // overwrite an entry someone else now holds.
        if (entry == null || entry.mostRecentPlayerId != playerId) {
            return;
        }

        host.CapturePlayerIntoRosterEntry(playerId, player);
        // Mirrored to the room as one best-effort patch under characterRoster/ and the entry's
        // character id, only while connected.
        if (roomService.IsConnected) {
            roomService.ApplyPatch(new Dictionary<string, object> {
                ["characterRoster/" + entry.characterId] = CharacterRosterPublisher.BuildEntryPayload(entry),
            }, WriteDelivery.BestEffort);
        }
    }

    private void HandleLateCharacterClaim(string playerId, string characterIdString) {
        if (host.CurrentState == GameState.Lobby || host.CurrentState == default(GameState)) {
            return;
        }
        if (string.IsNullOrEmpty(playerId)) {
            return;
        }
        // A name that does not parse as a CharacterId, or parses to None, is ignored.
        if (!Enum.TryParse(characterIdString, out CharacterId characterId) || characterId == CharacterId.None) {
            return;
        }

        // The pending flag is set before the writer runs, so a later accept for this player is
        // processed.
        pendingLateCustomization.Add(playerId);
        StatCustomizationWriter.EnsureWritten(playerId, characterId);
    }

    /// <summary>
    /// Runs as async void from the resolver's event, so the caller never waits; every failure is
    /// caught and logged here.
    /// </summary>
    private async void HandleLateCustomizationAccepted(string playerId, Dictionary<string, object> submittedBase) {
        if (!pendingLateCustomization.Contains(playerId)) {
            return;
        }
        // Accepts for players who were never marked pending, or who cannot be found or have no
        // character, are dropped without changes.
        if (!host.TryGetPlayer(playerId, out Player player) || player.Character == CharacterId.None) {
            return;
        }

        try {
            await PlayerStatsBootstrap.ApplyLateJoinAcceptedAsync(stats, playerStatsBinder, playerStatsPersistence, host.CharacterRoster, playerId, player, submittedBase);

            DlcSavedCharacter entry = host.CharacterRoster?.FindByCharacterId(player.Character.ToString());
            // A player returning to this character gets its saved progress back.
            if (entry != null && entry.HasSavedStats && entry.mostRecentPlayerId == playerId) {
                RestoreRosterCharacterState(playerId, entry);
            }

            // The account's loadout grants go on last.
            accountStartingItems.GrantAtCustomization(playerId);

            // Equipment is set up when a grid room is active or when the game is not a DLC pack.
            if (host.GridRoomActive || !host.IsDlcPack) {
                host.Equipment?.EnsureInitialized(playerId, player.Character.ToString());
            }

            host.AttachLateJoinerToActiveRoom(playerId);
            // The flag is cleared only after every step succeeds; if a step throws, the player is
            // logged and stays pending.
            pendingLateCustomization.Remove(playerId);
        } catch (Exception ex) {
            GameLogger.LogError(nameof(LateJoinPlayerCoordinator), $"Late join customization accept failed for {playerId}: {ex.Message}");
        }
    }

    internal void RestoreRosterCharacterState(string playerId, DlcSavedCharacter entry) {
        if (entry == null || string.IsNullOrEmpty(playerId)) {
            return;
        }
        if (!host.TryGetPlayer(playerId, out Player player) || player == null) {
            return;
        }

        // The saved score replaces the current one rather than adding to it.
        player.Score = entry.score;

        // The current inventory is removed item by item without notifications, and then the saved
        // counts are added back; entries with an empty id or a count of zero or less are skipped.
        foreach (KeyValuePair<string, int> counted in playerInventory.ToDict(playerId)) {
            playerInventory.Remove(playerId, counted.Key, counted.Value, notify: false);
        }
        if (entry.inventory != null) {
            foreach (KeyValuePair<string, int> counted in entry.inventory) {
                if (string.IsNullOrEmpty(counted.Key) || counted.Value <= 0) {
                    continue;
                }
                playerInventory.Add(playerId, counted.Key, counted.Value, notify: false);
            }
        }

        // Score and inventory are mirrored together as one best-effort patch, only while
        // connected.
        if (roomService.IsConnected) {
            roomService.ApplyPatch(new Dictionary<string, object> {
                ["players/" + playerId + "/score"]         = entry.score,
                ["playerInventories/" + playerId]          = BuildInventoryMirrorPayload(playerId),
            }, WriteDelivery.BestEffort);
        }
    }

    private Dictionary<string, object> BuildInventoryMirrorPayload(string playerId) {
        Dictionary<string, int> counted = playerInventory.ToDict(playerId);
        // An empty inventory yields null instead of an empty map, so the patch carries null for
        // that player's inventory.
        if (counted.Count == 0) {
            return null;
        }

        var payload = new Dictionary<string, object>(counted.Count);
        foreach (KeyValuePair<string, int> pair in counted) {
            payload[pair.Key] = pair.Value;
        }
        return payload;
    }
}
