using TMPro;
using UnityEngine;

namespace Syretec
{
    // Marks a TMP text component as locale-managed: its text is resolved from its dotted UI key
    // instead of a literal string, so switching locale at runtime re-populates every registered
    // element (see Localization.OnLocaleChanged). Text that doesn't flow through here keeps its
    // baked-in prefab string and will NOT update on a language change.
    // Usage: add via Syretec/i18n/LocalizedText, set Key to e.g. "common.okay".
    [RequireComponent(typeof(TMP_Text))]
    [AddComponentMenu("Syretec/i18n/LocalizedText")]
    public class LocalizedText : MonoBehaviour
    {
        [SerializeField] string key;

        /// <summary>
        /// Each enable subscribes and each disable unsubscribes, so a disabled component keeps no
        /// handler and refreshes when it is enabled again.
        /// </summary>
        void OnEnable()
        {
            Localization.OnLocaleChanged += Apply;
            Apply();
        }

        void OnDisable()
        {
            Localization.OnLocaleChanged -= Apply;
        }

        void Apply()
        {
            // An empty key leaves the text from the prefab in place.
            if (!string.IsNullOrEmpty(key))
                GetComponent<TMP_Text>().text = Localization.T(key);
        }
    }
}
