using System.Collections.Generic;

/// <summary>
/// The structured answer the conjurer's model returns for one summoned item / ability,
/// deserialized from the model's JSON message body.
/// </summary>
[System.Serializable]
public class CustomItemAIResponse
{
    /// <summary>"consumable", "equippable" or "trinket".</summary>
    public string itemKind;
    /// <summary>Equip slot for an equippable; null for the other kinds.</summary>
    public string placement;
    /// <summary>Up to two effect entries. An empty / missing list is a legitimate trinket answer.</summary>
    public List<EventEffect> effects;
    /// <summary>
    /// One of the ItemRarity names, as the schema's enum allows.
    /// </summary>
    public string rarity;
    /// <summary>Destination of an <c>OpenPortal</c> effect; null for every other item.</summary>
    public CustomItemAIPortal portal;
}

/// <summary>The made-up destination a summoned item transports the party to.</summary>
[System.Serializable]
public class CustomItemAIPortal
{
    /// <summary>Short name of the made-up destination.</summary>
    public string roomName;
    /// <summary>Inhabitants found there — one line per NPC, in character.</summary>
    public List<CustomItemAIPortalNpc> npcs;
}

/// <summary>
/// One inhabitant at a portal destination.
/// </summary>
[System.Serializable]
public class CustomItemAIPortalNpc
{
    /// <summary>Exact <see cref="Syretec.CharacterId"/> name from the provided character list.</summary>
    public string characterId;
    /// <summary>The line the inhabitant speaks, in the players' language.</summary>
    public string line;
}
