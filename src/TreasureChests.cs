using System.Collections.Generic;
using Syretec;

// Makes room objects smashable: flagged destructible, given a Health stat and
// an attack action.
public static class TreasureChests
{
    // Enough for the player to break one with a few basic strikes, not a
    // trivially free open.
    public const int SmashHealth = 5;

    // Flags the object destructible and gives it the Health-bar shape: the
    // Health entry in baseStats and an "attack" action. Idempotent — existing
    // values aren't overwritten.
    public static void MakeSmashable(RoomObject chest)
    {
        if (chest == null)
        {
            return;
        }

        // This is set every call, even on chests that were already set up.
        chest.destructible = true;

        if (chest.baseStats == null)
        {
            chest.baseStats = new Dictionary<CharacterStat, int>();
        }
        // An existing Health value, including a designed one, is kept rather than reset to
        // SmashHealth.
        if (!chest.baseStats.ContainsKey(CharacterStat.Health))
        {
            chest.baseStats[CharacterStat.Health] = SmashHealth;
        }

        if (chest.actions == null)
        {
            chest.actions = new List<RoomObjectAction>();
        }
        // The check by id avoids adding a second attack action on repeated calls. Null entries in
        // the list are tolerated.
        bool hasAttack = chest.actions.Exists(a => a != null && a.id == "attack");
        if (!hasAttack)
        {
            chest.actions.Add(new RoomObjectAction { id = "attack", focus = false });
        }
    }
}
