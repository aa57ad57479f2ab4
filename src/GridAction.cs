using UnityEngine;

/// <summary>
/// A data action choice: its id, whether it asks for focus, an optional
/// requirement, and whether it may be taken more than once.
/// </summary>
public class GridAction
{
    public string id;
    public bool focus;
    public ActionRequirement requires;
    public bool repeatable;

    /// <summary>
    /// The parameterless constructor leaves every field at its default: no requirement, not
    /// repeatable.
    /// </summary>
    public GridAction()
    {
    }

    public GridAction(string id, bool focus)
    {
        this.id = id;
        this.focus = focus;
    }

    /// <summary>
    /// repeatable defaults to false, so a choice may be taken only once unless the caller says
    /// otherwise.
    /// </summary>
    public GridAction(string id, bool focus, ActionRequirement requires, bool repeatable = false)
    {
        this.id = id;
        this.focus = focus;
        this.requires = requires;
        this.repeatable = repeatable;
    }
}
