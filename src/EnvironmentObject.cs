using System;
using System.Collections.Generic;

/// <summary>
/// Types of environment objects that can be interacted with
/// </summary>
public enum EnvironmentObjectType
{
    /// <summary>
    /// The comments list example objects of each kind; for instance a torch counts as a Lever.
    /// </summary>
    Conversational,  // Character speech: idle, doorway, stranger
    Container,       // Chest, nest
    Door,            // Door
    Hazard,          // Magma
    Lever,           // Torch
    NPC,             // Merchant, guard
    Puzzle,          // Rune puzzle
    Sign,            // Arrow, notice
    Special,         // Anything else
    Obstacle,
    Searchable,
    Interactive,
    BusyDesk
}

/// <summary>
/// Represents an interactable object or element in the game environment.
/// </summary>
[Serializable]
public class EnvironmentObject
{
    public string Id;
    public string DisplayName;
    public string Description;
    public EnvironmentObjectType Type;
    public EnvironmentObjectState InitialState;
    /// <summary>
    /// Both lists stay null when omitted from the constructor, so readers must handle null as well
    /// as empty.
    /// </summary>
    public List<ObjectSkillCheck> SkillChecks;
    public List<SearchableItem> SearchableItems;

    public EnvironmentObject() { }

    public EnvironmentObject(string id, string displayName, string description,
                           EnvironmentObjectType type, EnvironmentObjectState initialState,
                           List<ObjectSkillCheck> skillChecks = null,
                           List<SearchableItem> searchableItems = null)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        Type = type;
        InitialState = initialState;
        SkillChecks = skillChecks;
        SearchableItems = searchableItems;
    }
}

/// <summary>
/// Defines a skill check that can be performed on an object
/// </summary>
[Serializable]
public class ObjectSkillCheck
{
    public string Id;
    /// <summary>
    /// Skill is a free-form lowercase string, not a CharacterStat, so it has to be matched to a
    /// stat by name.
    /// </summary>
    public string Skill;             // "strength", "wisdom", etc.
    /// <summary>
    /// DifficultyClass is the target a roll must meet for the check to succeed.
    /// </summary>
    public int DifficultyClass;      // DC number
    public string Description;       // "Pull the chest open"
    /// <summary>
    /// Null means success changes nothing about the object's state.
    /// </summary>
    public EnvironmentObjectState? SuccessStateChange;  // Optional state change on success

    public ObjectSkillCheck() { }

    public ObjectSkillCheck(string id, string skill, int difficultyClass,
                          string description = null, EnvironmentObjectState? successStateChange = null)
    {
        Id = id;
        Skill = skill;
        DifficultyClass = difficultyClass;
        Description = description;
        SuccessStateChange = successStateChange;
    }
}

/// <summary>
/// An item hidden inside a container, treasure chest, or similar object
/// </summary>
[Serializable]
public class SearchableItem
{
    public string ItemId;            // e.g., "healing_potion"
    public string DisplayName;       // e.g., "Healing Potion"
    /// <summary>
    /// Each item has its own DC, so one search can reveal some items in a container and miss
    /// others.
    /// </summary>
    public int PerceptionDC;         // DC to find this item
    public string Description;       // Optional description
    public string Effect;            // Optional description of what it does

    public SearchableItem() { }

    public SearchableItem(string itemId, string displayName, int perceptionDC,
                        string description = null, string effect = null)
    {
        ItemId = itemId;
        DisplayName = displayName;
        PerceptionDC = perceptionDC;
        Description = description;
        Effect = effect;
    }
}
