/// <summary>
/// The pause overlay's prompt entries: which actions the rail offers depends on
/// whether the seats pane has the cursor.
/// </summary>
public static class PausePrompts
{
    public const string Select = "Select";
    public const string Adventurers = "Adventurers";
    public const string Resume = "Resume";
    public const string Back = "Back";

    /// <summary>The entries for the pane the cursor works.</summary>
    public static string[] For(bool seatsFocused) => seatsFocused
        ? new[] { Select, Back } : new[] { Select, Adventurers, Resume };

    /// <summary>Whether an action's prompt shows for the focused pane.</summary>
    public static bool Shows(string entry, bool seatsFocused)
    {
        switch (entry)
        {
            case Adventurers:
            case Resume: return !seatsFocused;
            case Back: return seatsFocused;
            // Any entry not named here, Select included, always shows.
            default: return true;
        }
    }
}
