using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// Manages instantiating and removing status ailment icon UI elements for a given combatant data object,
    /// so the <see cref="CombatantStatusAilmentGrid"/> stays synced to the <see cref="CombatantModel"/>.
    /// </summary>
    public class CombatantStatusAilmentGridPresenter
    {
        private readonly MonoBehaviour owner;
        private readonly GridLayoutGroup statusAilmentGrid;
        private readonly CombatantStatusAilmentUI statusAilmentPrefab;
        private readonly bool hideGridWhenEmpty;
        /// <summary>
        /// At most one icon per status type; a second effect of the same type is ignored.
        /// </summary>
        private readonly Dictionary<StatusAilmentType, CombatantStatusAilmentUI> activeStatusUIByType = new();

        public CombatantStatusAilmentGridPresenter(
            MonoBehaviour owner,
            GridLayoutGroup statusAilmentGrid,
            CombatantStatusAilmentUI statusAilmentPrefab,
            bool hideGridWhenEmpty = false)
        {
            this.owner = owner;
            this.statusAilmentGrid = statusAilmentGrid;
            this.statusAilmentPrefab = statusAilmentPrefab;
            this.hideGridWhenEmpty = hideGridWhenEmpty;
        }

        public void HideGrid()
        {
            if (statusAilmentGrid != null)
                statusAilmentGrid.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tears down the currently displayed icons and rebuilds from the model so the grid matches the engine exactly.
        /// </summary>
        public void RebuildFromModel(CombatantModel model)
        {
            Clear();
            if (model == null) return;

            foreach (var kv in model.StatusEffects)
            {
                TryAddIcon(kv.Value);
            }
        }

        /// <summary>
        /// Adds an icon for a status effect.
        /// </summary>
        public bool TryAddIcon(StatusEffect effect)
        {
            if (effect == null || effect.Type == StatusAilmentType.None)
                return false;

            if (statusAilmentGrid == null || statusAilmentPrefab == null || owner == null)
                return false;

            // Does not refresh an existing icon; callers must remove it first to show a new effect
            // of that type.
            if (activeStatusUIByType.ContainsKey(effect.Type))
                return false;

            statusAilmentGrid.gameObject.SetActive(true);
            var ailmentUI = Object.Instantiate(statusAilmentPrefab, statusAilmentGrid.transform);
            ailmentUI.Initialize(effect.Type, effect, true);
            ailmentUI.gameObject.name = $"{ailmentUI.gameObject.name} - {effect.Type}";
            activeStatusUIByType[effect.Type] = ailmentUI;
            return true;
        }

        /// <summary>
        /// Removes the icon for a status effect.
        /// </summary>
        public void RemoveIcon(StatusEffect effect)
        {
            if (effect == null)
                return;

            if (!activeStatusUIByType.TryGetValue(effect.Type, out var ailmentUI))
                return;

            if (ailmentUI != null)
            {
                // A destroyed icon compares equal to null in Unity, so only live objects are
                // destroyed, but its entry is still removed.
                Object.Destroy(ailmentUI.gameObject);
            }
            
            activeStatusUIByType.Remove(effect.Type);

            if (hideGridWhenEmpty && activeStatusUIByType.Count == 0 && statusAilmentGrid != null)
            {
                statusAilmentGrid.gameObject.SetActive(false);
            }
        }

        public void Clear()
        {
            // Destroys every grid child, not just tracked ones, so virtual icons are removed too.
            // Unity destroys at end of frame, so the children remain until then.
            activeStatusUIByType.Clear();

            if (statusAilmentGrid == null) return;

            // Iterates backwards so the index stays valid while children are destroyed.
            for (int i = statusAilmentGrid.transform.childCount - 1; i >= 0; i--)
            {
                var child = statusAilmentGrid.transform.GetChild(i);
                if (child != null)
                {
                    Object.Destroy(child.gameObject);
                }
            }

            if (hideGridWhenEmpty)
            {
                statusAilmentGrid.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Instantiates a status ailment icon UI element for a temporary virtual simulation.
        /// The icon is parented to the status ailment grid and will be cleaned-up automatically upon Clear() or rebuild.
        /// </summary>
        public CombatantStatusAilmentUI InstantiateVirtualIcon(StatusAilmentType type)
        {
            // Virtual icons are not tracked by type, so they never block TryAddIcon and are
            // removed only by Clear.
            if (type == StatusAilmentType.None) return null;
            if (statusAilmentGrid == null || statusAilmentPrefab == null || owner == null)
                return null;

            statusAilmentGrid.gameObject.SetActive(true);
            var ailmentUI = Object.Instantiate(statusAilmentPrefab, statusAilmentGrid.transform);
            ailmentUI.Initialize(type, null, true);
            ailmentUI.gameObject.name = $"{ailmentUI.gameObject.name} - {type} (Virtual)";
            return ailmentUI;
        }
    }
}
