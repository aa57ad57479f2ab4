/// <summary>
/// The settings book's text-only row (a static informational line): <see cref="SettingsRow"/>'s label and
/// lines, with no control of its own.
/// </summary>
public class SettingsTextRow : SettingsRow
{
}
