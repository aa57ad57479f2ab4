/*
 * Holds the saved state of one placed room object: its identity, grid position and size, hit
 * points, lock, door and visibility flags, actions and item counts. ToFirebaseDict turns that
 * state into a string-keyed dictionary for storage.
 */
using System.Collections.Generic;
using System.ComponentModel;

public class RoomObjectState
{
    public string Id;
    public string Type;
    public int[] Pos;
    public int[] Size;
    /// <summary>
    /// Each DefaultValue attribute records the value that field has when it is never set.
    /// </summary>
    [DefaultValue(0)] public int Hp;
    [DefaultValue(0)] public int MaxHp;
    [DefaultValue(false)] public bool Locked;
    [DefaultValue(false)] public bool SealLocked;
    [DefaultValue(false)] public bool IsOpen;
    [DefaultValue(false)] public bool Destructible;
    public string DoorColor;
    public string Facing;
    [DefaultValue(false)] public bool Enterable;
    [DefaultValue(false)] public bool Hidden;
    /// <summary>
    /// Actions persisted with the object; a null or empty list is not serialized.
    /// </summary>
    public List<GridAction> Actions;
    [DefaultValue(false)] public bool Merchant;
    [DefaultValue(false)] public bool Container;
    public string ContainerKind;
    public string OwnerId;
    public string DestroyActionId;
    /// <summary>Persisted {resource id:count} backing. A null or empty map is not serialized.</summary>
    public Dictionary<string, int> Items;

    public RoomObjectState()
    {

    }

    /// <summary>
    /// Hp is not taken from maxHp, so passing maxHp 10 without hp leaves Hp at 0. Merchant,
    /// Container, ContainerKind, OwnerId, DestroyActionId and Items are never set here and must be
    /// assigned after construction.
    /// </summary>
    public RoomObjectState(string id, string type, int[] pos, int[] size, List<GridAction> actions,
        int maxHp = 0, int hp = 0, bool locked = false, string doorColor = null, bool hidden = false,
        bool isOpen = false, string facing = null, bool sealLocked = false, bool destructible = false,
        bool enterable = false)
    {
        this.Id = id;
        this.Type = type;
        this.Pos = pos;
        this.Size = size;
        this.Actions = actions;
        this.MaxHp = maxHp;
        this.Hp = hp;
        this.Locked = locked;
        this.DoorColor = doorColor;
        this.Hidden = hidden;
        this.IsOpen = isOpen;
        this.Facing = facing;
        this.SealLocked = sealLocked;
        this.Destructible = destructible;
        this.Enterable = enterable;
    }

    /// <summary>
    /// Because of these checks, a null list and an empty one are stored the same way.
    /// </summary>
    public bool ShouldSerializeActions() => Actions != null && Actions.Count > 0;

    public bool ShouldSerializeItems() => Items != null && Items.Count > 0;

    public static Dictionary<string, object> ToFirebaseDict(RoomObjectState state)
    {
        // There is no null check here, so a null state is passed straight to ToDictionary.
        return FirebaseDictSerializer.ToDictionary(state, FirebaseDictSerializer.CamelCaseMinimalSerializer);
    }
}
