/*
 * Two kinds of game-pack setting, Choice and Toggle; Choice is 0 and so the default.
 */
namespace Syretec.GameSelection
{
    public enum PackSettingKind
    {
        Choice,
        Toggle,
    }
}
