using System;
using System.Collections.Generic;

/// <summary>
/// Per-encounter reaction bookkeeping: one reaction per reactor (spent once,
/// refilled when that reactor's turn starts) and the no-provoke flag applied
/// to an entity until its next turn. Reset() clears both.
/// </summary>
public class GridReactionTracker
{
	private readonly HashSet<string> spentReactions = new HashSet<string>(StringComparer.Ordinal);
	private readonly HashSet<string> noProvoke = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>Spends the reactor's reaction; false if it already spent one.</summary>
	public bool TryConsume(string reactorId)
	{
		if (string.IsNullOrEmpty(reactorId))
		{
			return false;
		}

		// HashSet.Add returns false on a duplicate, which is what reports an already spent
		// reaction.
		return spentReactions.Add(reactorId);
	}

	public bool HasReaction(string reactorId)
	{
		if (string.IsNullOrEmpty(reactorId))
		{
			return false;
		}

		return !spentReactions.Contains(reactorId);
	}

	public bool IsNoProvoke(string entityId)
	{
		if (string.IsNullOrEmpty(entityId))
		{
			return false;
		}

		return noProvoke.Contains(entityId);
	}

	public void MarkNoProvoke(string entityId)
	{
		if (string.IsNullOrEmpty(entityId))
		{
			return;
		}

		noProvoke.Add(entityId);
	}

	/// <summary>
	/// Turn boundary for the active combatant: its no-provoke flag ends here
	/// and its spent reaction refills.
	/// </summary>
	public void OnTurnStarted(string activeId)
	{
		if (string.IsNullOrEmpty(activeId))
		{
			return;
		}

		// Only the active combatant is refreshed; other reactors keep their spent state until
		// their own turn.
		spentReactions.Remove(activeId);
		noProvoke.Remove(activeId);
	}

	public void Reset()
	{
		spentReactions.Clear();
		noProvoke.Clear();
	}
}
