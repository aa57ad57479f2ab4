using TMPro;
using UnityEngine;

namespace Syretec {
	/// <summary>
	/// Swaps a label's string for its Steam Demo counterpart on
	/// <see cref="BuildFlavor.SteamDemo"/>. The pick itself is static, so
	/// it can be tested without a scene.
	/// </summary>
	[RequireComponent(typeof(TMP_Text))]
	public class BuildFlavorText : MonoBehaviour {
		[SerializeField] string fullTextKey;
		[SerializeField] string steamDemoTextKey;

		void Awake() {
			// Both keys may be empty; then the label keeps its authored text instead of being
			// localized from nothing.
			string key = ResolveKey(BuildFlavors.Current, fullTextKey, steamDemoTextKey);
			if (!string.IsNullOrEmpty(key))
				GetComponent<TMP_Text>().text = Localization.T(key);
		}

		/// <summary>
		/// The pick, on its own. Null or empty steam key falls back to the
		/// full-version one; scenes that don't set a Steam Demo string
		/// therefore behave exactly as before.
		/// </summary>
		public static string ResolveKey(BuildFlavor flavor, string fullTextKey,
				string steamDemoTextKey) =>
			flavor == BuildFlavor.SteamDemo && !string.IsNullOrEmpty(steamDemoTextKey)
				? steamDemoTextKey : fullTextKey;
	}
}
