/*
 * Changes a combatant by entity id: damage, kill, heal, add or remove a status, and clear
 * injuries.
 */
namespace Syretec
{
    public interface ICombatantMutator
    {
        void Damage(string entityId, int amount);
        void Kill(string entityId);
        void Heal(string entityId, int amount);
        void AddStatus(string entityId, StatusEffect effect);
        void RemoveStatus(string entityId, StatusAilmentType type);
        void ClearInjuries(string entityId);
    }
}
