// Console input for the running game: a typed line presses the input action of that name through the Rewired
// stand-in, or clicks the visible button whose object name or label is that text.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Host
{
    public static class ConsoleInput
    {
        public static void Apply(string line)
        {
            Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Where(b => b.isActiveAndEnabled && b.interactable)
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

        static bool Matches(string text, string line) => text != null && string.Equals(text.Trim(), line, StringComparison.OrdinalIgnoreCase);
    }
}
