using System;

namespace Syretec
{
    /// <summary>
    /// <para>
    /// The day's changes to who the party is, put on the character representations: the looks first of all,
    /// then the name.
    /// </para>
    /// <para>
    /// The looks are <see cref="CharacterLookEffect"/>'s business, on the scene's cast and the battle's grid alike.
    /// This file only says how everyone's name is given while a rename stands.
    /// </para>
    /// </summary>
    public sealed class RandomEventStageCast : IStageCastDecorator, IRandomEventRunParticipant
    {
        private readonly CharacterLookEffect looks;
        private readonly QuestManager questManager;
        private readonly Action namesChanged;
        private string everyonesName;

        public RandomEventStageCast(CharacterLookEffect looks, QuestManager questManager, Action namesChanged)
        {
            this.looks = looks;
            this.questManager = questManager;
            this.namesChanged = namesChanged;
        }

        public void Decorate(CharacterRepresentationSlot slot, StageCastPlacement placement) => looks.Decorate(slot, placement);
        public void Decorate(GridCharacterVisual combatant) => looks.Decorate(combatant);

        /// <summary>The replacement for everyone's name while the day stands, the name given otherwise.</summary>
        public string NameFor(string name) => everyonesName ?? name;

        /// <summary>Whether the scene's runtime state pins the character.</summary>
        public bool IsPinned(string characterId) => questManager?.SceneRuntimeState?.IsPinned(characterId) == true;

        public void Activate(RandomEventRoll roll)
        {
            // Only a roll with RenameEveryone sets a name; any other roll leaves a standing rename
            // in place.
            if (!roll.Definition.HasEffect(RandomEventEffectType.RenameEveryone))
                return;
            everyonesName = roll.Lexicon.Replacement;
            // Tells the cast and grid to redraw now, as names already shown would otherwise keep
            // the old text.
            namesChanged();
        }

        public void CompleteStandardRound(Answer winner)
        {
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
        }

        /// <summary>Ends the day's renaming.</summary>
        public void Reset() => everyonesName = null;
    }
}
