/*
 * Serializable holder for one AI dialogue reply: narration, next state, actor, check, enemies,
 * screening.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class DialogueAIResponse
{
    public string narration;
    public string nextState;
    public string actor;
    public SkillCheckData skillCheck;
    public List<DialogueCombatEnemy> combatEnemies;
    public AIScreeningSummary screening;
}
