/*
 * Serializable dialogue tree pieces. A node holds a line and its choices. A choice names the next
 * node and may carry a skill check with separate success and fail nodes and outcomes. An outcome
 * lists effects plus combat and despawn flags. A literal line or text is used when set; otherwise
 * the localized key is used.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class DialogueNode
{
    public string id;
    public string lineKey;
    public string line;
    public List<DialogueChoice> choices;

    public bool HasChoices => choices != null && choices.Count > 0;
    public bool HasLine => !string.IsNullOrEmpty(line) || !string.IsNullOrEmpty(lineKey);

    public string ResolveLine()
    {
        // An empty literal line, not just a null one, falls back to the localized key.
        return string.IsNullOrEmpty(line)
            ? Syretec.Localization.T(lineKey)
            : line;
    }

    public DialogueChoice FindChoice(string choiceId)
    {
        // An empty id or a missing list gives null, the same as no match; null entries in the list
        // are skipped.
        if (string.IsNullOrEmpty(choiceId) || choices == null)
            return null;

        for (int i = 0; i < choices.Count; i++)
        {
            DialogueChoice choice = choices[i];
            if (choice != null && choice.id == choiceId)
                return choice;
        }

        return null;
    }
}

[Serializable]
public class DialogueChoice
{
    public string id;
    public string textKey;
    public string text;
    public string nextNodeId;
    public int goldCost;
    public bool opensShop;
    public bool opensItemGive;
    public string giveItemId;
    public SkillCheckData skillCheck;
    public string successNodeId;
    public string failNodeId;
    public DialogueChoiceOutcome outcome;
    public DialogueChoiceOutcome successOutcome;
    public DialogueChoiceOutcome failOutcome;
    public bool oncePerParty;
    public bool oncePerPlayer;

    public string ResolveText()
    {
        return string.IsNullOrEmpty(text)
            ? Syretec.Localization.T(textKey)
            : text;
    }
}

[Serializable]
public class DialogueChoiceOutcome
{
    public List<EventEffect> effects;
    public bool startsCombat;
    public bool despawnsNpc;
}
