using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec.Dungeon.Save;

#pragma warning disable IDE1006

/// <summary>
/// Builds the patch that moves a player's room state from an old uid to a
/// new uid. RoomService owns the room state and the reads; this class owns
/// the list of uid-keyed nodes and the order they are handled in.
/// </summary>
public class PlayerIdentityMigrator
{
    private readonly RoomService roomService;

    /// <summary>
    /// The room's character roster; may be null or return null, in which
    /// case the roster entry is not re-pointed.
    /// </summary>
    public Func<CharacterRosterManager> CharacterRoster { get; set; }

    /// <summary>
    /// Moves host-side memory of a claim from oldUid to newUid; may be null.
    /// </summary>
    public Action<string, string> RekeyHostMemory { get; set; }

    public PlayerIdentityMigrator(RoomService roomService)
    {
        // Fails at construction so BuildMigrationPatch never reaches a null service.
        this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
    }

    /// <summary>
    /// Builds one multi-location update that re-keys every uid-keyed node
    /// from oldUid to newUid and clears the old uid's entries. Returns null
    /// when the uids are empty or equal, or when no player record exists
    /// for oldUid.
    /// </summary>
    public async Task<Dictionary<string, object>> BuildMigrationPatch(string oldUid, string newUid)
    {
        // Equal uids would write the new path and then null the same path, so they are refused up
        // front.
        if (string.IsNullOrEmpty(oldUid) || string.IsNullOrEmpty(newUid) || oldUid == newUid)
            return null;

        var currentPlayerData = await roomService.GetValue($"players/{oldUid}") as Dictionary<string, object>;
        if (currentPlayerData == null)
            return null;

        var patch = new Dictionary<string, object>();

        // players: move the whole record, stamping playerId.
        if (currentPlayerData.ContainsKey("playerId"))
            currentPlayerData["playerId"] = newUid;
        // Both the new path and a null at the old path go into one update, so the record is moved
        // rather than copied.
        patch[$"players/{newUid}"] = currentPlayerData;
        patch[$"players/{oldUid}"] = null;

        // Uid-keyed subtrees move verbatim.
        foreach (var subtree in PlayerKeyedSubtrees)
        {
            var payload = await roomService.GetValue($"{subtree}/{oldUid}");
            if (payload != null)
            {
                patch[$"{subtree}/{newUid}"] = payload;
                patch[$"{subtree}/{oldUid}"] = null;
            }
        }

        // characters: re-point the claim at the new uid.
        foreach (var entry in roomService.Characters)
        {
            if (entry.Value != null && entry.Value.ClaimedBy == oldUid)
                patch[$"characters/{entry.Key}/claimedBy"] = newUid;
        }

        // grid: character tokens and positions.
        var gridCharacter = await roomService.GetValue($"grid/characters/{oldUid}");
        if (gridCharacter != null)
        {
            patch[$"grid/characters/{newUid}"] = gridCharacter;
            patch[$"grid/characters/{oldUid}"] = null;
        }

        var gridPosition = await roomService.GetValue($"grid/positions/{oldUid}");
        if (gridPosition != null)
        {
            patch[$"grid/positions/{newUid}"] = gridPosition;
            patch[$"grid/positions/{oldUid}"] = null;
        }

        // Per-uid derived state is cleared rather than moved.
        patch[$"grid/exhaustedActions/{oldUid}"] = null;
        patch[$"grid/dialogues/{oldUid}"] = null;
        await AppendVoteCombatMigration(patch, oldUid, newUid);

        var diceRollerPlayer = await roomService.GetValue($"diceRollers/players/{oldUid}");
        if (diceRollerPlayer != null)
        {
            patch[$"diceRollers/players/{newUid}"] = diceRollerPlayer;
            patch[$"diceRollers/players/{oldUid}"] = null;
        }

        await MoveSubmission(patch, "rolls", oldUid, newUid);

        // pairedSubmitters: partner lists that referenced oldUid, plus
        // oldUid's own partner record.
        var pairRoot = await roomService.GetValue("pairedSubmitters");
        if (pairRoot is Dictionary<string, object> pairedSubmittersData)
        {
            foreach (var kv in pairedSubmittersData)
            {
                // Non-list values pass through unchanged, but still move when their key is oldUid.
                object patchedValue = kv.Value;
                bool partnersChanged = false;
                if (kv.Value is List<object> partners)
                {
                    var patchedPartners = new List<object>(partners.Count);
                    foreach (var partnerId in partners)
                    {
                        if (partnerId as string == oldUid)
                        {
                            partnersChanged = true;
                            patchedPartners.Add(newUid);
                        }
                        else
                        {
                            patchedPartners.Add(partnerId);
                        }
                    }
                    patchedValue = patchedPartners;
                }

                // oldUid's own record moves with any self-reference already rewritten to newUid.
                if (kv.Key == oldUid)
                {
                    patch[$"pairedSubmitters/{oldUid}"] = null;
                    patch[$"pairedSubmitters/{newUid}"] = patchedValue;
                }
                else if (partnersChanged)
                {
                    patch[$"pairedSubmitters/{kv.Key}"] = patchedValue;
                }
            }
        }

        // votingAnswers: re-point the answer's playerId at the new uid.
        var votingAnswersData = await roomService.GetValue("votingAnswers") as Dictionary<string, object>;
        if (votingAnswersData != null)
        {
            foreach (var kv in votingAnswersData)
            {
                if (kv.Value is Dictionary<string, object> answerObj
                    && answerObj.TryGetValue("playerId", out var answerPlayerId)
                    && answerPlayerId as string == oldUid)
                {
                    patch[$"votingAnswers/{kv.Key}/playerId"] = newUid;
                }
            }
        }

        // characterRoster: only the character claimed by oldUid is re-pointed.
        if (CharacterRoster != null)
        {
            // TryClaimByPlayerId is called while the patch is built, before the patch is applied.
            var migratedCharacter = CharacterRoster()?.TryClaimByPlayerId(oldUid);
            if (migratedCharacter != null && !string.IsNullOrEmpty(migratedCharacter.characterId))
            {
                patch[$"characterRoster/{migratedCharacter.characterId}/mostRecentPlayerId"] = newUid;
            }
        }

        await MoveSubmission(patch, "characterSelection", oldUid, newUid);
        await MoveSubmission(patch, "answerDrafts", oldUid, newUid);

        // Answer submission flag: cleared when a voting answer is keyed by
        // oldUid, otherwise moved.
        if (votingAnswersData != null && votingAnswersData.ContainsKey(oldUid))
        {
            patch[$"submissions/answers/{oldUid}"] = null;
        }
        else
        {
            await MoveSubmission(patch, "answers", oldUid, newUid);
        }

        // Runs after the moves above and writes only old-uid paths, so the new-uid paths already
        // in the patch are untouched.
        foreach (var type in PlayerSubmissionTypes.ClearedOnMigration)
        {
            patch[$"submissions/{type}/{oldUid}"] = null;
        }

        // Any reclaim request left under the new uid is cleared as part of the same update.
        patch[$"submissions/reclaim/{newUid}"] = null;

        return patch;
    }

    private async Task AppendVoteCombatMigration(Dictionary<string, object> patch, string oldUid, string newUid)
    {
        await MoveSubmission(patch, "voteCombat", oldUid, newUid);
        var recognitionObj = await roomService.GetValue($"voteCombat/voters/{oldUid}");
        if (recognitionObj != null)
        {
            patch[$"voteCombat/voters/{newUid}"] = recognitionObj;
            patch[$"voteCombat/voters/{oldUid}"] = null;
        }
    }

    private async Task MoveSubmission(Dictionary<string, object> patch, string type, string oldUid, string newUid)
    {
        var submission = await roomService.GetValue($"submissions/{type}/{oldUid}");
        if (submission != null)
        {
            patch[$"submissions/{type}/{newUid}"] = submission;
        }

        // The old path is always nulled, even when nothing was there to move.
        patch[$"submissions/{type}/{oldUid}"] = null;
    }

    // The uid-keyed per-player subtrees, moved verbatim.
    internal static readonly string[] PlayerKeyedSubtrees = new string[]
    {
        "statCustomization",
        "playerGameData",
        "playerInventories",
        "intentResults"
    };
}
