using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Choreography for extra displayed bodies, which are cosmetic only.
    /// </summary>
    public interface IStageCastDecorator
    {
        /// <summary>
        /// There are two overloads: one for a scene slot and one for a grid combatant.
        /// </summary>
        void Decorate(CharacterRepresentationSlot slot, StageCastPlacement placement);
        void Decorate(GridCharacterVisual combatant);

        /// <summary>
        /// Returns the name to display for an extra body.
        /// </summary>
        string NameFor(string name);

        /// <summary>
        /// True when the character is fixed in place and should not be moved by the decorator.
        /// </summary>
        bool IsPinned(string characterId);
    }
}
