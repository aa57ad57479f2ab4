/*
 * Three scopes a modifier can belong to, implicitly numbered 0 to 2 in declaration order.
 */
namespace Syretec
{
    public enum ModifierScope
    {
        Permanent,
        Equipment,
        CombatTransient,
    }
}
