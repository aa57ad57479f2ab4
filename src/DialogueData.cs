using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DialogueData
{
    public string dialogueId;

    public string npcId;
    public string npcNameKey;
    public InworldVoiceSettings voiceSettings;

    /// <summary>
    /// Resolved display name. Prefers the literal field; otherwise falls back
    /// to a localized lookup of <see cref="npcCharacterId"/>, and last to
    /// <see cref="npcNameKey"/>.
    /// </summary>
    public string ResolveNpcName() {
        // Order matters: a literal npcName overrides both lookups, and the key lookup runs only
        // when neither name field is set.
        if (!string.IsNullOrEmpty(npcName))
            return npcName;
        if (!string.IsNullOrEmpty(npcCharacterId))
            return Syretec.Localization.TVoteCombatEnemyName(npcCharacterId);
        return Syretec.Localization.T(npcNameKey);
    }
    public string npcName;
    public string npcCharacterId;
    public string personality;

    /// <summary>
    /// Localization key of the generic greeting carried by the single-line
    /// dialogue built for an AI-placed NPC (see <see cref="ForAiPlacedNpc"/>).
    /// </summary>
    public const string AiNpcFallbackLineKey = "dialogues.common.aiNpcGreeting";
    public string tongue;
    public bool isPrivate;
    public bool focused;
    public bool allowsMultiple;
    public string initialLineKey;
    public bool allowCustomResponse;
    public List<PresetResponse> presetResponses;
    public string initialNodeId;
    public List<DialogueNode> nodes;

    public bool autoEndTerminalNodes;

    /// <summary>
    /// Builds a one-node dialogue for an AI-placed NPC: the node carries the
    /// given line, with the generic greeting key alongside it.
    /// </summary>
    public static DialogueData ForAiPlacedNpc(string dialogueId, string npcId, string characterId, string line)
    {
        // The literal line wins over the key in ResolveLine, so the greeting key is only read if
        // the line is null or empty.
        return new DialogueData
        {
            dialogueId = dialogueId,
            npcId = npcId,
            npcCharacterId = characterId,
            initialNodeId = "line",
            nodes = new List<DialogueNode>
            {
                new DialogueNode
                {
                    id = "line",
                    line = line,
                    lineKey = AiNpcFallbackLineKey
                }
            }
        };
    }

    /// <summary>
    /// True for the one-node AI dialogue too, so a tree does not imply any choices.
    /// </summary>
    public bool HasChoiceTree => nodes != null && nodes.Count > 0;

    /// <summary>
    /// Linear scan returning the first node whose id matches, so a duplicate id shadows later
    /// nodes; null and empty ids never match.
    /// </summary>
    public DialogueNode FindNode(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId) || nodes == null)
            return null;

        foreach (DialogueNode node in nodes)
        {
            if (node != null && node.id == nodeId)
                return node;
        }

        return null;
    }

    /// <summary>
    /// Falls back to the first node when initialNodeId is missing or matches nothing; null only
    /// when the dialogue has no nodes at all.
    /// </summary>
    public DialogueNode GetInitialNode()
    {
        DialogueNode node = FindNode(initialNodeId);
        if (node != null)
            return node;

        return HasChoiceTree ? nodes[0] : null;
    }
}
