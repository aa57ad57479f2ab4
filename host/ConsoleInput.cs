// Console input for the running game: a typed line presses the input action of that name through the Rewired
// stand-in, or clicks the visible button whose object name or label is that text.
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
            // The selected button when it matches, else the newest (instance ids count down): a menu made from a prefab is newer than the prefab.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Where(b => b.isActiveAndEnabled && b.interactable)
                .OrderBy(b => b.gameObject == selected ? 0 : 1).ThenBy(b => b.GetInstanceID())
                .FirstOrDefault(b => Matches(b.gameObject.name, line)
                    || b.GetComponentsInChildren<TMP_Text>().Any(t => Matches(t.text, line)));
            if (button != null)
            {
                Debug.Log($"[Host] click {button.gameObject.name}");
                button.onClick.Invoke();
                return;
            }
            Debug.Log($"[Host] press {line}");
            Rewired.ReInput.Press(line);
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
