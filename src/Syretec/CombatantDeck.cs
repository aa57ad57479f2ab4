using System;
using System.Collections.Generic;

namespace Syretec
{
  /// <summary>
  /// Object-oriented wrapper around a character's action deck.
  /// Encapsulates deck operations instead of exposing raw lists.
  /// </summary>
  [Serializable]
  public class CombatantDeck
  {
    public List<string> actions;

    public CombatantDeck()
    {
      actions = new List<string>();
    }

    /// <summary>
    /// Copies the list, so later changes to the caller's list do not reach the deck.
    /// </summary>
    public CombatantDeck(List<string> actions)
    {
      this.actions = new List<string>(actions);
    }

    /// <summary>Get all unique action IDs in this deck</summary>
    public HashSet<string> GetUniqueActions()
    {
      return new HashSet<string>(actions);
    }

    /// <summary>Count how many times an action appears</summary>
    public int CountAction(string actionId)
    {
      int count = 0;
      foreach (var action in actions)
      {
        if (action == actionId)
          count++;
      }
      return count;
    }

    /// <summary>Check if deck contains an action</summary>
    public bool HasAction(string actionId)
    {
      return actions.Contains(actionId);
    }

    /// <summary>Add multiple actions (duplicates are kept)</summary>
    public void AddActions(List<string> actionIds)
    {
      actions.AddRange(actionIds);
    }

    /// <summary>Remove a single action instance</summary>
    public bool RemoveAction(string actionId)
    {
      return actions.Remove(actionId);
    }

    /// <summary>Allow implicit conversion from a string list for backward compatibility.</summary>
    public static implicit operator CombatantDeck(List<string> actions) => new CombatantDeck(actions);

    /// <summary>Provide implicit conversion back to list for controlled places still referencing actions.</summary>
    public static implicit operator List<string>(CombatantDeck deck) => deck.actions;
  }
}
