using System;
using System.Collections.Generic;
using Syretec;

[Serializable]
public class RoomObject
{
    public string id;
    public string type;
    public string template;
    public string prefab;
    public List<string> visualVariants;
    // Character object only: a Syretec.CharacterId name (e.g. "YoungCarrik").
    public string characterId;
    // Character object only: slot → inventory item key.
    public Dictionary<string, string> equipment;
    // Character object only: an authored character look.
    public AuthoredCharacterLook authoredLook;
    public int[] pos;
    public int[] size;
    public string facing;
    public string dialogueId;
    public bool locked;
    public bool sealLocked;
    public string leadsTo;
    /// <summary>
    /// Field initializers supply these defaults when an object is created by the constructor.
    /// </summary>
    public bool enterable = false;
    public string doorColor; // optional key color name, e.g. "Gold", "Red"
    // Explicit destructible flag; rooms opt in by setting destructible = true.
    public bool destructible = false;
    public bool hidden;
    public bool hostile;
    public RevealCheck revealCheck;
    public int perceptionRadius;
    public VisionConfig vision;
    public List<RoomObjectAction> actions;
    public Dictionary<CharacterStat, int> baseStats;
    public List<RoomObjectDrop> drops;
    public string destroyActionId;
    public List<EventEffect> onStep;
    // Container object only: opens / closes contents interactions.
    public bool hasInventory;
    public bool merchant;
    public bool container;
    public string containerKind;
    public string guardedBy;
    public string ownerId;
    public List<ItemEntry> items;

    /// <summary>True when the object has both a character id and its own prefab.</summary>
    public bool IsDisguisedCreature => !string.IsNullOrEmpty(characterId) && !string.IsNullOrEmpty(prefab);

    /// <summary>
    /// This defaults to true, so an unlocked object opens unless it is explicitly set to false.
    /// </summary>
    public bool opensOnUnlock = true;
}

[Serializable]
public class VisionConfig
{
    public int range;
    public int perceptionBonus;
}
