using System;

/// <summary>
/// A single roster entry from a dialogue combat outcome (<c>combatEnemies</c>):
/// the enemy's id plus its display name.
/// </summary>
[Serializable]
public class DialogueCombatEnemy
{
    public string id;
    /// <summary>
    /// Display name paired with the id for this roster entry.
    /// </summary>
    public string name;
}
