/// <summary>
/// One enemy named by a combat check: its catalog id, its display name and, for a quest or unique
/// enemy, the quest character it stands for.
/// </summary>
public class EnemyCombatant
{
    public string Id;
    public string Name;

    /// <summary>The quest character this enemy is, when known; otherwise the roster builder
    /// matches it by id against the living scene cast.</summary>
    public string QuestCharacterId;
}
