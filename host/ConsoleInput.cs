// Console input for the running game: a typed line clicks the visible button or seat whose object name or label is
// that text (only what a pointer could click: interactable, under no hidden or ray-passing CanvasGroup), taps the
// keyboard key of that name (Escape), or presses the input action of that name through the Rewired stand-in ("-"
// before an axis action presses its negative side).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace Host
{
    public static class ConsoleInput
    {
        public static void Apply(string line)
        {
            // The selected one when it matches, else the newest (instance ids count down): a menu made from a prefab is newer than the prefab.
            // A click reaches buttons and whatever else takes one (a seat, IPointerClickHandler).
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            MonoBehaviour target = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(c => c is IPointerClickHandler && c.isActiveAndEnabled && (!(c is Selectable s) || s.IsInteractable()) && PointerReaches(c.transform))
                .OrderBy(c => c.gameObject == selected ? 0 : 1).ThenBy(c => c.GetInstanceID())
                .FirstOrDefault(c => Matches(c.gameObject.name, line)
                    || c.GetComponentsInChildren<TMP_Text>().Any(t => Matches(t.text, line)));
            if (target != null)
            {
                Debug.Log($"[Host] click {target.gameObject.name}");
                if (target is Button button) button.onClick.Invoke();
                else EventSystem.current.SendClick(target.gameObject);
                return;
            }
            // A key the game reads from the keyboard is tapped: down and up again within this frame.
            if (!int.TryParse(line, out _) && Enum.TryParse(line, true, out KeyCode key))
            {
                Debug.Log($"[Host] key {key}");
                EngineLoop.SetKey(key, true);
                EngineLoop.SetKey(key, false);
                return;
            }
            Debug.Log($"[Host] press {line}");
            Rewired.ReInput.Press(line);
        }

        // A pointer reaches what no CanvasGroup above hides (alpha 0) or lets rays through (up to one that ignores its parents).
        static bool PointerReaches(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.blocksRaycasts || group.alpha <= 0f) return false;
                if (group.ignoreParentGroups) return true;
            }
            return true;
        }

        static bool Matches(string text, string line) => text != null && string.Equals(Bare(text), Bare(line), StringComparison.OrdinalIgnoreCase);

        // "playButton" and "Play" name the same button.
        static string Bare(string name)
        {
            name = name.Trim();
            return name.EndsWith("Button", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - "Button".Length) : name;
        }
    }
}
