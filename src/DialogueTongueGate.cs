/// <summary>
/// Tongue-gated dialogue: a dialogue that declares a <c>tongue</c>, spoken to a
/// speaker who doesn't know it, starts from a synthesized unintelligible node
/// (the initial node's line, no choices) instead of the tree's initial node.
/// </summary>
public static class DialogueTongueGate
{
	/// <summary>Id of the synthesized entry node (never serialized).</summary>
	public const string UnintelligibleNodeId = "__tongueUnintelligible";

	/// <summary>The synthesized unintelligible entry node, or null to start from the
	/// tree's initial node as usual. It is returned ONLY when the dialogue has a
	/// tongue (<see cref="DialogueData.tongue"/> non-empty), the speaker doesn't
	/// know it (<paramref name="knowsTongue"/> false), the tree has a choice
	/// (<see cref="DialogueData.HasChoiceTree"/>) and its initial node has choices.
	/// Never mutates the tree.</summary>
	public static DialogueNode SelectEntryNode(DialogueData data, bool knowsTongue)
	{
		// A tree without choices is left as is, since there would be nothing to hide.
		if (data == null || string.IsNullOrEmpty(data.tongue) || knowsTongue || !data.HasChoiceTree)
		{
			return null;
		}

		DialogueNode initial = data.GetInitialNode();
		if (initial == null || !initial.HasChoices)
		{
			return null;
		}

		// The node keeps the initial line but carries no choices, so the speaker hears the line
		// and cannot respond.
		return new DialogueNode
		{
			id = UnintelligibleNodeId,
			lineKey = initial.lineKey,
			line = initial.line
		};
	}
}
