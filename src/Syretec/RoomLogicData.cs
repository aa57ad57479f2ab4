/*
 * Serializable data shapes for a room's declarative logic: named integer counters, rules that pair
 * a trigger with conditions and actions, and dialogues keyed by id. The classes hold only public
 * fields and no behavior, and RoomValidator reads them to check authored rooms. A single
 * RoomRuleAction type carries the fields for every action kind, and its kind decides which fields
 * count.
 */
using System;
using System.Collections.Generic;

namespace Syretec
{
    [Serializable]
    public class RoomLogicData
    {
        public Dictionary<string, int> vars;
        public List<RoomRule> rules;
        public Dictionary<string, DialogueData> dialogues;

        /// <summary>
        /// HasRules and HasDialogues treat a null collection like an empty one, so HasContent is
        /// false when neither part is present.
        /// </summary>
        public bool HasRules => rules != null && rules.Count > 0;
        public bool HasDialogues => dialogues != null && dialogues.Count > 0;
        public bool HasContent => HasRules || HasDialogues;
    }

    [Serializable]
    public class RoomRule
    {
        public string id;
        public RoomRuleTrigger when;
        public List<RoomRuleCondition> conditions;
        public List<RoomRuleAction> actions;
    }

    [Serializable]
    public class RoomRuleTrigger
    {
        public RoomTriggerKind kind;
        public string objectId;
        public string actionId;
        public bool consume;
        public string dialogueId;
        public string choiceId;
        public bool once;
    }

    [Serializable]
    public class RoomRuleCondition
    {
        public RoomConditionKind kind;
        public string name;
        public int value;
    }

    [Serializable]
    public class RoomRuleAction
    {
        public RoomActionKind kind;
        public string objectId;
        public string text;
        public string speakerObjectId;
        public string name;
        public int amount;
        public string itemId;
        public List<EventEffect> effects;
        public string prompt;
        public List<RoomChoiceOption> choices;
    }

    [Serializable]
    public class RoomChoiceOption
    {
        public string id;
        public string text;
    }
}
