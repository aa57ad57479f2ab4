/// <summary>
/// The answer to a combat check: whether the players' last answer starts a fight, the enemies it
/// brings and the narrator's line spoken before the fight begins.
/// </summary>
public class CheckCombatResult
{
    /// <summary>True when combat should begin.</summary>
    public bool StartCombat;

    /// <summary>True when <see cref="EnemyCombatants"/> is the exact roster to fight (no planner
    /// padding or trimming).</summary>
    public bool ExactRoster;

    /// <summary>The enemies the check names; may be null or empty.</summary>
    public EnemyCombatant[] EnemyCombatants;

    /// <summary>Narration shown and spoken before combat starts; may be empty.</summary>
    public string PreCombatMessage;
}
