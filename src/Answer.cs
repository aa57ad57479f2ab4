/*
 * Holds one player's submitted answer, with votes, dice roll, drawing and item-design data, and
 * converts it to and from a dictionary form for Firebase. Parsing fills missing keys with
 * defaults, so a sparse record still yields a usable answer. The answer's ability list comes
 * either from a group list or from the single Ability field, and the group list takes precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class Answer
{
    public string Id;

    public string PlayerId;
    public string Content;
    public string PlayerName;
    public int Votes;
    public int DiceRoll;
    public int Time;
    public bool AudienceFavorite = false;
    public bool ContainsDrawing;
    public string DrawingUrl;
    public string DrawingPath; // Firebase Storage path
    public int SubmissionRound; // which submission window this answer belongs to

    // ItemDesign quest fields. NewItem answers leave Ability blank.
    public string ItemName;         // e.g. "Crow's Eye Necklace"
    public string ItemDescription;  // e.g. "Ability to see all things dark and hidden"
    public string Ability;
    public string Item;

    // Local-only optimistic claim.
    [JsonIgnore]
    public string ClaimedItem;

    /// <summary>
    /// When non-null, this list replaces the single Ability field in AttachedAbilities.
    /// </summary>
    public List<AttachedAnswerAbility> GroupAbilities;
    [JsonIgnore]
    public Dictionary<string, string> GroupDice;
    
    public string AudienceName = null;
    [JsonIgnore]
    public string OriginalContent;
    [JsonIgnore]
    public int AudienceVotes;
    [JsonIgnore]
    public int AudienceGold;

    /// <summary>
    /// Id starts equal to the player id and is replaced only when a caller sets it, as
    /// ParseFromDictionary does. DiceRoll starts at 1, not 0.
    /// </summary>
    public Answer(string playerId, string content)
    {
        Id = playerId;
        PlayerId = playerId;
        Content = content;
        Votes = 0;
        DiceRoll = 1;
        AudienceFavorite = false;
        ContainsDrawing = false;
        DrawingUrl = null;
        DrawingPath = null;
        SubmissionRound = 0;
    }

    /// <summary>
    /// Convert to Firebase dictionary format.
    /// </summary>
    public Dictionary<string, object> ToFirebaseDictionary()
    {
        return FirebaseDictSerializer.ToDictionary(this, null);
    }

    /// <summary>
    /// A non-null GroupAbilities wins even when it is empty, and it is copied into a new list, so
    /// adding to the result leaves the stored list untouched. Otherwise a non-blank Ability yields
    /// one entry tagged with PlayerId: Ability "Fly" gives [(PlayerId, "Fly")], and a blank Ability
    /// gives an empty list.
    /// </summary>
    public List<AttachedAnswerAbility> AttachedAbilities()
    {
        if (GroupAbilities != null)
            return new List<AttachedAnswerAbility>(GroupAbilities);
        var abilities = new List<AttachedAnswerAbility>();
        if (!string.IsNullOrEmpty(Ability))
            abilities.Add(new AttachedAnswerAbility(PlayerId, Ability));
        return abilities;
    }

    /// <summary>
    /// Parse an Answer from Firebase dictionary.
    /// </summary>
    public static Answer ParseFromDictionary(Dictionary<string, object> answerDict, string backupId)
    {
        // Id falls back to backupId when the record lacks "id", and playerId then falls back to
        // that id. A record with neither key ends up with both Id and PlayerId equal to backupId.
        string id = answerDict.GetString("id", backupId);
        return new Answer(
            playerId: answerDict.GetString("playerId", id),
            content: answerDict.GetString("content", ""))
        {
            Id = id,
            PlayerName = answerDict.GetString("playerName"),
            Votes = answerDict.GetInt("votes"),
            DiceRoll = answerDict.GetInt("diceRoll", 1),
            Time = answerDict.GetInt("time", 0),
            AudienceFavorite = answerDict.GetBool("audienceFavorite"),
            ContainsDrawing = answerDict.GetBool("containsDrawing"),
            DrawingUrl = answerDict.GetString("drawingUrl"),
            DrawingPath = answerDict.GetString("drawingPath"),
            SubmissionRound = answerDict.GetInt("submissionRound", 0),
            ItemName = answerDict.GetString("itemName"),
            ItemDescription = answerDict.GetString("itemDescription"),
            Ability = answerDict.GetString("ability"),
            ClaimedItem = answerDict.GetString("item"),
        };
    }
}

[Serializable]
public class AttachedAnswerAbility
{
    public string PlayerId;
    public string Ability;

    public AttachedAnswerAbility(string playerId, string ability)
    {
        PlayerId = playerId;
        Ability = ability;
    }
}
