using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using Syretec;
using Syretec.Dungeon.Save;

/// <summary>
/// Manages player join/leave detection, character assignment,
/// and player removal (ban/kick). Owns its cached player state.
/// </summary>
public class PlayerRosterManager : IPlayerRemovalHandler
{
public event Action<Player> OnPlayerJoined;

public event Action<Player> OnPlayerLeft;

readonly RoomService roomService;

Dictionary<string, Player> knownPlayers = new Dictionary<string, Player>();

public CharacterRosterManager CharacterRoster { get; set; }

public bool IsDlcRun { get; set; }

public System.Action<string, string> OnLateCharacterAssigned { get; set; }

public Func<Dictionary<string, object>, Task> PatchWriter { get; set; }

public PlayerRosterManager(RoomService roomService)
{
this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
}

public static bool CountsTowardRoundCompletion(Player player)
{
if (player == null)
{
return false;
}

// Character 0 means no character yet. Such players are left out of round-completion checks.
return (int)player.Character != 0;
}

public static bool IsGameMaster(Player player)
{
if (player == null)
{
return false;
}

return player.Character == CharacterId.GameMaster;
}

public static string KeptCharacterIdOf(Player player)
{
// CPU players, the game master and unassigned players have no character to keep. Each of these
// returns null.
if (player == null || CpuPlayers.IsCpu(player) || IsGameMaster(player))
{
return null;
}

if ((int)player.Character == 0)
{
return null;
}

return player.Character.ToString();
}

public static string FindGameMasterId(IReadOnlyDictionary<string, Player> roomPlayers)
{
if (roomPlayers == null)
{
return null;
}

foreach (KeyValuePair<string, Player> item in roomPlayers)
{
if (IsGameMaster(item.Value))
{
return item.Key;
}
}

return null;
}

public static IReadOnlyDictionary<string, Player> PartyOf(IReadOnlyDictionary<string, Player> roomPlayers)
{
// When every member is already in the party, the input is returned as-is with no copy.
if (roomPlayers == null || roomPlayers.All(InParty))
{
return roomPlayers;
}

Dictionary<string, Player> partyPlayers = new Dictionary<string, Player>(roomPlayers.Count);
foreach (KeyValuePair<string, Player> item in roomPlayers)
{
if (InParty(item))
{
partyPlayers[item.Key] = item.Value;
}
}

return partyPlayers;
}

static bool InParty(KeyValuePair<string, Player> member)
{
if (!IsGameMaster(member.Value))
{
// CPU status is judged by key here, not by the player object.
return !CpuPlayers.IsCpu(member.Key);
}

return false;
}

public static bool GameMasterHasGridSlot(GameState state)
{
return state == GameState.Lobby;
}

public static IReadOnlyDictionary<string, Player> WithGameMasterSeat(IReadOnlyDictionary<string, Player> seated, IReadOnlyDictionary<string, Player> roomPlayers, GameState state)
{
if (!GameMasterHasGridSlot(state))
{
return seated;
}

string gameMasterId = FindGameMasterId(roomPlayers);
// With no game master, or one already seated, the seated map is returned unchanged.
if (gameMasterId == null || (seated != null && seated.ContainsKey(gameMasterId)))
{
return seated;
}

Dictionary<string, Player> withGameMaster = new Dictionary<string, Player>();
if (seated != null)
{
foreach (KeyValuePair<string, Player> item in seated)
{
withGameMaster[item.Key] = item.Value;
}
}

withGameMaster[gameMasterId] = roomPlayers[gameMasterId];
return withGameMaster;
}

public static int OffGridSeats(IReadOnlyDictionary<string, Player> roomPlayers, GameState state)
{
// In the lobby the game master holds a grid slot, so no seats are off-grid.
if (GameMasterHasGridSlot(state))
{
return 0;
}

if (roomPlayers == null)
{
return 0;
}

return roomPlayers.Values.Count(IsGameMaster);
}

public static int CountedPlayerCount(IEnumerable<Player> players)
{
int count = 0;
if (players == null)
{
return count;
}

foreach (Player player in players)
{
if (CountsTowardRoundCompletion(player))
{
count++;
}
}

return count;
}

public static bool AllCountedPlayersSatisfy(IEnumerable<Player> players, Func<Player, bool> condition)
{
if (players == null || condition == null)
{
return false;
}

// This is true only if at least one counted player exists and all of them pass. An empty or
// all-uncounted list gives false.
bool result = false;
foreach (Player player in players)
{
if (CountsTowardRoundCompletion(player))
{
result = true;
if (!condition(player))
{
return false;
}
}
}

return result;
}

/// <summary>
/// Compares current room data against cached state to detect players
/// who joined or left. Returns the delta lists for the coordinator to fire.
/// Also assigns characters to new joiners.
/// </summary>
public (List<Player> newJoiners, List<Player> leavers) ReconcilePlayers(Dictionary<string, Player> currentPlayers, GameState currentState)
{
List<Player> newJoiners = new List<Player>();
List<Player> leavers = new List<Player>();
// A null or empty snapshot counts as everyone leaving. Every cached player is reported as a leaver
// and the cache is emptied.
if (currentPlayers == null || currentPlayers.Count == 0)
{
foreach (KeyValuePair<string, Player> knownPlayer in knownPlayers)
{
leavers.Add(knownPlayer.Value);
}

knownPlayers.Clear();
return (newJoiners: newJoiners, leavers: leavers);
}

HashSet<string> currentIds = new HashSet<string>(currentPlayers.Keys);
// Outside the lobby, or in a DLC run, a newcomer is treated as a late joiner and may get their
// saved character back. In the lobby they pick their own.
bool isLateJoin = currentState != GameState.Lobby || IsDlcRun;
foreach (KeyValuePair<string, Player> knownPlayer in knownPlayers)
{
if (!currentIds.Contains(knownPlayer.Key))
{
leavers.Add(knownPlayer.Value);
}
}

foreach (string playerId in currentIds)
{
if (!knownPlayers.ContainsKey(playerId))
{
// Any new arrival clears their kick flag, so a kicked player who rejoins is not kicked again. This
// sends one patch per joiner, even for players who were never kicked.
ClearKickedFlag(playerId);
if (isLateJoin)
{
HandleLateJoin(currentPlayers[playerId], currentPlayers);
}

newJoiners.Add(currentPlayers[playerId]);
}
}

// The cache is replaced by a copy. Later edits to the caller's dictionary are not mistaken for
// joins or leaves on the next reconcile.
knownPlayers = new Dictionary<string, Player>(currentPlayers);
return (newJoiners: newJoiners, leavers: leavers);
}

/// <summary>
/// Rewrites the known-player entry across the OfflineGuest→persistent
/// identity swap, so the Firebase removal of the old id is not
/// mistaken for a departure.
/// </summary>
public void RekeyKnownPlayer(string oldPlayerId, string newPlayerId)
{
// A missing or empty id, or an old id not in the cache, leaves the cache unchanged.
if (!string.IsNullOrEmpty(oldPlayerId) && !string.IsNullOrEmpty(newPlayerId) && knownPlayers.TryGetValue(oldPlayerId, out var value))
{
knownPlayers.Remove(oldPlayerId);
knownPlayers[newPlayerId] = value;
}
}

/// <summary>
/// Fires the OnPlayerJoined event for each new joiner.
/// </summary>
public void FirePlayerJoinedEvents(List<Player> newJoiners)
{
if (newJoiners == null)
{
return;
}

foreach (Player newJoiner in newJoiners)
{
this.OnPlayerJoined?.Invoke(newJoiner);
}
}

/// <summary>
/// Fires the OnPlayerLeft event for each leaver.
/// </summary>
public void FirePlayerLeftEvents(List<Player> leavers)
{
if (leavers == null)
{
return;
}

foreach (Player leaver in leavers)
{
this.OnPlayerLeft?.Invoke(leaver);
}
}

/// <summary>
/// Handles character assignment for a player who joined mid-game.
/// Restores the player's saved character from the persistent roster,
/// unless another player in the room already holds it.
/// </summary>
void HandleLateJoin(Player newPlayer, Dictionary<string, Player> allPlayers)
{
// Players who already have a character keep it. Only character 0 (unassigned) is restored.
if ((int)newPlayer.Character != 0)
{
return;
}

if (CharacterRoster != null)
{
DlcSavedCharacter dlcSavedCharacter = CharacterRoster.TryClaimByPlayerId(newPlayer.Id);
if (dlcSavedCharacter != null && Enum.TryParse<CharacterId>(dlcSavedCharacter.characterId, out var result))
{
// The saved character is restored only if no other player in the room holds it. Otherwise the
// joiner is left unassigned here.
bool heldByAnother = false;
foreach (KeyValuePair<string, Player> other in allPlayers)
{
if (!(other.Key == newPlayer.Id) && other.Value != null && other.Value.Character == result)
{
heldByAnother = true;
break;
}
}

if (!heldByAnother)
{
newPlayer.Character = result;
// Any players holding this character's roster slot are displaced, and their mostRecentPlayerId
// entries are nulled in the same patch below.
CharacterRoster.ClaimByCharacterId(newPlayer.Id, result.ToString(), allPlayers, out var displacedPlayerIds);
Dictionary<string, object> updates = new Dictionary<string, object>
{
{ $"players/{newPlayer.Id}/characterId", result.ToString() },
{ $"characterRoster/{result}/mostRecentPlayerId", newPlayer.Id }
};
RoomSessionReset.AppendCharacterClaim(updates, newPlayer.Id, result.ToString());
foreach (string displacedId in displacedPlayerIds)
{
updates[$"characterRoster/{displacedId}/mostRecentPlayerId"] = null;
}

ApplyFirebasePatchAsync(updates);
this.OnLateCharacterAssigned?.Invoke(newPlayer.Id, result.ToString());
return;
}
}

return;
}
}

/// <summary>
/// Assigns a character to every unassigned player in the room.
/// </summary>
public void AssignCharactersToUnassignedPlayers(Dictionary<string, Player> allPlayers)
{
Dictionary<string, object> updates = new Dictionary<string, object>();
foreach (KeyValuePair<string, Player> player in allPlayers)
{
// Each assignment writes into its player object before the next loop pass. Later players then see
// earlier picks as taken and get different characters.
if ((int)player.Value.Character == 0)
{
foreach (KeyValuePair<string, object> item in AssignAvailableCharacterToPlayer(player.Value, allPlayers))
{
updates[item.Key] = item.Value;
}
}
}

// No write is made when everyone already has a character.
if (updates.Count > 0)
{
ApplyFirebasePatchAsync(updates);
}
}

/// <summary>
/// Assigns an available party character to a single player, preferring unused characters.
/// If all party characters are taken, assigns a duplicate as a last resort. Pure logic —
/// no Firebase calls or events.
/// </summary>
public static Dictionary<string, object> AssignAvailableCharacterToPlayer(Player player, Dictionary<string, Player> allPlayers)
{
Dictionary<string, object> dictionary = new Dictionary<string, object>();
// Unassigned players (character 0) are ignored, so they do not block any offered character.
HashSet<CharacterId> takenCharacters = new HashSet<CharacterId>(from p in allPlayers.Values
where (int)p.Character != 0
select p.Character);
// The first offered character nobody holds is chosen. FirstOrDefault returns 0 when all are taken,
// which triggers the duplicate fallback below.
CharacterId characterId = PlayerCharacterRegistry.Offered.FirstOrDefault((CharacterId c) => !takenCharacters.Contains(c));
if ((int)characterId == 0)
{
characterId = CharacterId.Ranger;
GameLogger.LogWarning("PlayerRosterManager", $"All player characters taken; assigning duplicate {characterId} to late joiner {player.Id}");
}

player.Character = characterId;
dictionary[$"players/{player.Id}/characterId"] = characterId.ToString();
return dictionary;
}

/// <summary>
/// Applies snapshot updates that are already persisted off-queue.
/// </summary>
async void ApplyFirebasePatchAsync(Dictionary<string, object> updates)
{
try
{
// An injected PatchWriter replaces the direct room write. Without one, the patch goes out
// best-effort.
if (PatchWriter != null)
{
await PatchWriter(updates);
}
else
{
await roomService.ApplyPatch(updates, WriteDelivery.BestEffort);
}
}
catch (Exception ex)
{
GameLogger.LogError("PlayerRosterManager", "Failed to apply Firebase patch: " + ex.Message);
}
}

public System.Action<string> OnPlayerRemovalCleanup { get; set; }

/// <summary>
/// Single source of truth for "what disappears when a player leaves this
/// session." The room itself releases the leaver's claimed Firebase
/// characters — every client keeps syncing the room node's own listener,
/// so there is no second listener to miss the departure.
/// </summary>
public void AppendRemovalPatch(string playerId, Dictionary<string, object> patch)
{
patch[$"players/{playerId}"] = null;
patch[$"intentResults/{playerId}"] = null;
patch[$"statCustomization/{playerId}"] = null;
string[] clearedOnRemoval = PlayerSubmissionTypes.ClearedOnRemoval;
foreach (string text in clearedOnRemoval)
{
patch[$"submissions/{text}/{playerId}"] = null;
}

AppendClaimReleases(roomService.Characters, playerId, patch);
}

/// <summary>
/// Releases every party character the leaver has claimed, appending a null
/// to each claim not already nulled by the same patch (kick+ban, list
/// updates). Returns the released character ids. Without this, the claim
/// lived for the whole session and every late joiner found the roster full.
/// </summary>
public static List<string> AppendClaimReleases(IReadOnlyDictionary<string, CharacterClaim> characters, string playerId, Dictionary<string, object> patch)
{
List<string> released = new List<string>();
foreach (KeyValuePair<string, CharacterClaim> character in characters)
{
// This matches claims held by playerId. Null claims are skipped.
if (character.Value != null && !(character.Value.ClaimedBy != playerId))
{
string key = "characters/" + character.Key;
// A claim already nulled at either its node or its claimedBy child by this same patch is skipped.
// Writing both would clash in one multi-path update, and the id would be reported twice.
if (!patch.ContainsKey(key) && !patch.ContainsKey(key + "/claimedBy"))
{
patch[key] = null;
released.Add(character.Key);
}
}
}

return released;
}

public void RunCleanup(string playerId)
{
this.OnPlayerRemovalCleanup?.Invoke(playerId);
}

/// <summary>
/// Removes a player from the room without banning - they can rejoin.
/// </summary>
public void KickPlayer(string playerId)
{
// The kick flag goes out in the same patch as the removal data, so both apply together.
Dictionary<string, object> dictionary = new Dictionary<string, object> { 
{
$"kickedPlayers/{playerId}",
true
} };
AppendRemovalPatch(playerId, dictionary);
ApplyFirebasePatchAsync(dictionary);
// Local cleanup runs straight away and does not wait for the patch to land.
RunCleanup(playerId);
}

/// <summary>
/// Clears the kick flag so the kicked player can rejoin later.
/// </summary>
void ClearKickedFlag(string playerId)
{
ApplyFirebasePatchAsync(new Dictionary<string, object> { 
{
$"kickedPlayers/{playerId}",
null
} });
}

/// <summary>
/// Bans a player permanently from the room.
/// </summary>
public void BanPlayer(string playerId)
{
// The ban flag is never cleared on rejoin, unlike the kick flag.
Dictionary<string, object> dictionary = new Dictionary<string, object> { 
{
$"bannedPlayers/{playerId}",
true
} };
AppendRemovalPatch(playerId, dictionary);
ApplyFirebasePatchAsync(dictionary);
RunCleanup(playerId);
}
}
