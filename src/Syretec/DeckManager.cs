using System.Collections.Generic;

using UnityEngine;

namespace Syretec
{
    public class DeckManager
    {
        /// <summary>
        /// Builds the deck as catalog starting deck plus any chosen abilities stored for this
        /// combatant, replacing an existing deck under the same id.
        /// </summary>
        private void InitializeFromCatalog(string combatantId, CharacterId characterId)
        {
            if (string.IsNullOrEmpty(combatantId))
            {
                Debug.LogWarning("[DeckManager] InitializeFromCatalog: combatantId is null or empty");
                return;
            }

            // A combatant with no character gets no deck at all, so GetCombatantDeck returns null
            // for it.
            if (characterId == CharacterId.None)
            {
                Debug.Log($"[DeckManager] Skipping deck init for {combatantId} - no character selected");
                return;
            }

            List<string> startingDeck = CombatantCatalog.GetStartingDeck(characterId);

            if (startingDeck == null || startingDeck.Count == 0)
            {
                Debug.LogWarning($"[DeckManager] No starting deck found for character: {characterId}");
                // A missing or empty starting deck still yields a deck, so chosen abilities can be
                // appended to an empty base.
                startingDeck = new List<string>();
            }

            CombatantDeck deck = new CombatantDeck(startingDeck);
            combatantDecks[combatantId] = deck;

            // Append chosen-set abilities (set by the active-abilities selection)
            // for this combatant, if any. The base kit comes first; chosen
            // abilities sit at the end so kit-building order is preserved.
            if (chosenAbilities.TryGetValue(combatantId, out var chosen)
                && chosen.character == characterId)
            {
                deck.actions.AddRange(chosen.abilityIds);
            }

            Debug.Log($"[DeckManager] Initialized deck for {combatantId} ({characterId}): {deck.actions.Count} cards");
        }

        /// <summary>
        /// Returns null when no deck exists; a null id throws from the dictionary lookup, unlike
        /// HasCombatantDeck.
        /// </summary>
        public CombatantDeck GetCombatantDeck(string combatantId)
        {
            return combatantDecks.TryGetValue(combatantId, out CombatantDeck deck) ? deck : null;
        }

        public bool HasCombatantDeck(string combatantId)
        {
            return !string.IsNullOrEmpty(combatantId) && combatantDecks.ContainsKey(combatantId);
        }

        /// <summary>
        /// Sets the active-abilities chosen at party setup for a combatant.
        /// Combat-start init will then build the kit as base catalog +
        /// chosen IDs (in chosen order). Rebuilds the deck right away,
        /// so calling this between battles works.
        /// </summary>
        public void SetChosenAbilities(string combatantId, CharacterId characterId, IReadOnlyList<string> abilityIds)
        {
            if (string.IsNullOrEmpty(combatantId) || characterId == CharacterId.None)
                return;

            // The list is copied so later changes to the caller's list don't alter the stored
            // choice or the deck.
            var copy = abilityIds != null ? new List<string>(abilityIds) : new List<string>();
            chosenAbilities[combatantId] = (characterId, copy);

            // Rebuild the deck immediately so cached decks pick up the new
            // chosen IDs without waiting for a fresh combat start.
            var deck = new CombatantDeck(CombatantCatalog.GetStartingDeck(characterId) ?? new List<string>());
            deck.actions.AddRange(copy);
            combatantDecks[combatantId] = deck;

            Debug.Log($"[DeckManager] Set {copy.Count} chosen abilities for {combatantId} ({characterId}): [{string.Join(",", copy)}]");
        }

        public void RestoreDeck(string combatantId, IReadOnlyList<string> actions)
        {
            if (string.IsNullOrEmpty(combatantId) || actions == null)
                return;

            // The saved actions are copied and used as the whole deck; chosen abilities are not
            // appended again, since a saved deck already holds them.
            combatantDecks[combatantId] = new CombatantDeck(new List<string>(actions));
            Debug.Log($"[DeckManager] Restored deck for {combatantId}: {actions.Count} cards");
        }

        public void InitializeOrRestoreDeck(string combatantId, CharacterId characterId, IReadOnlyList<string> savedActions)
        {
            // An empty saved list counts as no save and falls back to a fresh catalog build.
            if (savedActions != null && savedActions.Count > 0)
            {
                RestoreDeck(combatantId, savedActions);
                return;
            }

            InitializeFromCatalog(combatantId, characterId);
        }

        /// <summary>
        /// Only the deck moves; chosen abilities stay under the old id, so a later
        /// InitializeFromCatalog for the new id builds without them.
        /// </summary>
        public void RekeyCombatant(string oldCombatantId, string newCombatantId)
        {
            if (string.IsNullOrEmpty(oldCombatantId) || string.IsNullOrEmpty(newCombatantId))
                return;
            if (oldCombatantId == newCombatantId)
                return;
            if (!combatantDecks.TryGetValue(oldCombatantId, out CombatantDeck deck))
                return;

            combatantDecks.Remove(oldCombatantId);
            combatantDecks[newCombatantId] = deck;
            Debug.Log($"[DeckManager] Re-keyed deck {oldCombatantId} -> {newCombatantId}");
        }

        private readonly Dictionary<string, CombatantDeck> combatantDecks = new Dictionary<string, CombatantDeck>();

        // Combatant ID → (chosen character, chosen ability IDs in chosen order).
        // Persists across battles so the next InitializeFromCatalog call builds
        // the kit from catalog + chosen IDs without needing the UI to re-run.
        private readonly Dictionary<string, (CharacterId character, List<string> abilityIds)>
            chosenAbilities = new Dictionary<string, (CharacterId, List<string>)>();
    }
}
