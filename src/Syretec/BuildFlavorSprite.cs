using UnityEngine;
using UnityEngine.UI;

namespace Syretec {
	/// <summary>
	/// Swaps a sprite for its Steam Demo counterpart on <see cref="BuildFlavor.SteamDemo"/>.
	/// The pick itself is static, so it can be tested without a scene.
	/// </summary>
	[RequireComponent(typeof(Image))]
	public class BuildFlavorSprite : MonoBehaviour {
		[SerializeField] Sprite steamDemoSprite;

		void Awake() {
			var image = GetComponent<Image>();
			// Runs once in Awake, so a flavor change after the scene loads does not swap the
			// sprite again.
			image.sprite = Resolve(BuildFlavors.Current, image.sprite, steamDemoSprite);
		}

		/// <summary>
		/// The pick, on its own. Null steam sprite falls back to the
		/// authored one; scenes not yet reskinned therefore behave exactly
		/// as before.
		/// </summary>
		public static Sprite Resolve(BuildFlavor flavor, Sprite fullSprite, Sprite steamDemoSprite) =>
			flavor == BuildFlavor.SteamDemo && steamDemoSprite != null ? steamDemoSprite : fullSprite;
	}
}
