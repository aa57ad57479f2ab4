/*
 * Builds a column of stat rows, one per CharacterStat value, under this panel's own transform, and
 * routes value updates to them by stat. A static prefab, loaded once through Addressables and
 * shared by every panel, must be preloaded before rows can be made. Without it each build logs a
 * warning and leaves the panel empty. Rows take a background chosen by a seeded cycle and a height
 * matched to that sprite's aspect. Visibility goes through a suppression flag that remembers what
 * to show once suppression lifts, and dimming uses a CanvasGroup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// Displays one stat row per CharacterStat for a bound PlayerSlot via prefab instantiation.
    /// The row prefab is preloaded once and cached so Show() can instantiate it synchronously.
    /// </summary>
    public class PlayerSlotStatPanel : MonoBehaviour
    {
        public const float RowWidth = 192f;

        private const string StatRowPrefabAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/PlayerSlotStatRow.prefab";

        [Header("Stat Backgrounds")]
        [SerializeField] private Sprite[] rowBackgrounds;
        [SerializeField] private int backgroundOrderSeed;

        [Header("Layout")]
        [SerializeField] private float rowSpacing = 4f;

        /// <summary>
        /// Shared by all panels. Once ReleaseStatRowPrefab clears it, no rows can be built until
        /// the next preload.
        /// </summary>
        private static GameObject _cachedStatRowPrefab;
        private static AsyncOperationHandle<GameObject> _prefabHandle;

        private readonly Dictionary<CharacterStat, StatRow> rows = new Dictionary<CharacterStat, StatRow>();
        private Transform rowContainer;
        private CanvasGroup canvasGroup;
        private bool suppressed;
        private bool visibleWhenUnsuppressed;

        ///<summary>
        ///Preloads the stat row prefab so Show() can instantiate it synchronously.
        ///</summary>
        public static async Task PreloadStatRowPrefabAsync()
        {
            // A second call after success returns at once. After a failure the cache is still
            // null, so the next call tries the load again.
            if (_cachedStatRowPrefab != null)
            {
                return;
            }

            _prefabHandle = Addressables.LoadAssetAsync<GameObject>(StatRowPrefabAddress);
            await _prefabHandle.Task;

            if (_prefabHandle.Status == AsyncOperationStatus.Succeeded && _prefabHandle.Result != null)
            {
                _cachedStatRowPrefab = _prefabHandle.Result;
                Debug.Log("[PlayerSlotStatPanel] PlayerSlotStatRow prefab preloaded.");
            }
            else
            {
                Debug.LogWarning("[PlayerSlotStatPanel] Failed to preload PlayerSlotStatRow prefab.");
            }
        }

        /// <summary>
        /// Releases the stat row prefab when PlayerSlot scene cleanup is complete.
        /// </summary>
        public static void ReleaseStatRowPrefab()
        {
            if (_prefabHandle.IsValid())
            {
                Addressables.Release(_prefabHandle);
            }

            _cachedStatRowPrefab = null;
        }

        private void EnsureContainer()
        {
            // rowContainer doubles as the marker that the layout has been configured, so the setup
            // below runs once per panel.
            if (rowContainer != null) return;

            var layout = GetComponent<VerticalLayoutGroup>();
            if (layout == null)
            {
                layout = gameObject.AddComponent<VerticalLayoutGroup>();
            }

            layout.childAlignment = TextAnchor.UpperCenter;
            layout.spacing = rowSpacing;
            layout.padding = new RectOffset(4, 4, 4, 4);
            // The layout drives child width and height from their layout elements. Height is not
            // force-expanded, so each row keeps the height ApplyBackground sets.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            rowContainer = transform;
        }

        private StatRow InstantiateStatRow(CharacterStat stat)
        {
            if (_cachedStatRowPrefab == null)
            {
                Debug.LogWarning("[PlayerSlotStatPanel] PlayerSlotStatRow prefab not loaded — call PreloadStatRowPrefabAsync() first.");
                return null;
            }

            // Passing false for world-position-stays lets the row take its placement from the
            // layout.
            var go = Instantiate(_cachedStatRowPrefab, rowContainer, false);
            go.name = $"StatRow_{stat}";
            var row = go.GetComponent<StatRow>();
            if (row == null)
            {
                Debug.LogWarning("[PlayerSlotStatPanel] Instantiated PlayerSlotStatRow prefab is missing StatRow component.");
                Destroy(go);
                return null;
            }

            return row;
        }

        public void BuildRows()
        {
            EnsureContainer();
            ClearRows();

            var rowIndex = 0;

            foreach (CharacterStat stat in System.Enum.GetValues(typeof(CharacterStat)))
            {
                var row = InstantiateStatRow(stat);
                var background = GetBackground(rowIndex);
                // The index advances even when a row fails, so each stat keeps the same background
                // slot whether or not earlier rows were made.
                rowIndex++;
                if (row == null) continue;

                ApplyBackground(row, background);
                Sprite statIcon = StatIconAddressableService.Instance.GetIcon(stat);
                row.Initialize(statIcon);
                rows[stat] = row;
            }
        }

        private Sprite GetBackground(int rowIndex)
        {
            var count = rowBackgrounds?.Length ?? 0;
            if (count == 0)
            {
                return null;
            }

            var seed = Mathf.Max(0, backgroundOrderSeed);
            // An even quotient steps forward by 1, and an odd one steps by count - 1, which walks
            // backwards. With 3 backgrounds and seed 4, 4/3 = 1 is odd, so the step is 2 and the
            // offset 1, giving indices 1, 0, 2, 1. With seed 1 the step is 1 and the offset 1,
            // giving 1, 2, 0. Negative seeds act as 0.
            var empirical = seed / count % 2 == 0 ? 1 : count - 1;
            var offset = seed % count;
            var index = (offset + rowIndex * empirical) % count;
            return rowBackgrounds[index];
        }

        private void ApplyBackground(StatRow row, Sprite backgroundSprite)
        {
            if (!row.TryGetComponent<Image>(out var image))
            {
                return;
            }

            if (backgroundSprite != null)
            {
                image.sprite = backgroundSprite;
            }

            image.type = Image.Type.Simple;
            image.preserveAspect = true;

            // When no background is supplied, the prefab's own sprite is kept. With no usable
            // sprite, the row keeps its prefab size.
            if (image.sprite == null || image.sprite.rect.width <= 0f)
            {
                return;
            }

            // Height follows the sprite's aspect at a fixed width: a 384×96 sprite gives 192 × 96
            // / 384 = 48.
            var rowHeight = RowWidth * image.sprite.rect.height / image.sprite.rect.width;
            if (!row.TryGetComponent<LayoutElement>(out var layoutElement))
            {
                layoutElement = row.gameObject.AddComponent<LayoutElement>();
            }

            layoutElement.minWidth = RowWidth;
            layoutElement.preferredWidth = RowWidth;
            layoutElement.minHeight = rowHeight;
            layoutElement.preferredHeight = rowHeight;
        }

        public void Show()
        {
            BuildRows();
            SetVisible(true);
        }

        public void ShowWithStats(params (CharacterStat stat, int value)[] statValues)
        {
            BuildRows();
            foreach ((CharacterStat stat, int value) in statValues)
            {
                SetStat(stat, value);
            }

            SetVisible(true);
        }

        public void Hide()
        {
            SetVisible(false);
        }

        public void SetSuppressed(bool suppressed)
        {
            if (suppressed == this.suppressed)
            {
                return;
            }

            if (suppressed)
            {
                // Remembers whether the panel was showing, so lifting suppression restores that
                // exact state.
                visibleWhenUnsuppressed = gameObject.activeSelf;
                this.suppressed = true;
                gameObject.SetActive(false);
                return;
            }

            this.suppressed = false;
            gameObject.SetActive(visibleWhenUnsuppressed);
        }

        private void SetVisible(bool visible)
        {
            if (suppressed)
            {
                // While suppressed, show and hide only update the remembered state, and the object
                // stays inactive.
                visibleWhenUnsuppressed = visible;
                return;
            }

            gameObject.SetActive(visible);
        }

        public void SetStat(CharacterStat stat, int value)
        {
            // Rows are built lazily on first use. If the prefab was never loaded the map stays
            // empty, so each call rebuilds and warns again.
            if (rows.Count == 0) BuildRows();
            if (!rows.TryGetValue(stat, out var row)) return;
            row.SetValue(value);
        }

        public void IncrementStat(CharacterStat stat, int delta)
        {
            if (rows.Count == 0) BuildRows();
            if (!rows.TryGetValue(stat, out var row)) return;
            row.IncrementValue(delta);
        }

        public RectTransform GetRowRect(CharacterStat stat)
        {
            if (rows.Count == 0) BuildRows();
            // Returns null for a stat with no row, which includes the case where the prefab isn't
            // loaded.
            return rows.TryGetValue(stat, out var row) && row != null
                ? row.GetComponent<RectTransform>()
                : null;
        }

        public void SetDimmed(bool dimmed)
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Alpha 0.4 on the CanvasGroup fades the whole panel, children included.
            canvasGroup.alpha = dimmed ? 0.4f : 1f;
        }

        private void ClearRows()
        {
            foreach (var kvp in rows)
            {
                // Unity defers Destroy to the end of the frame, so the old rows remain children
                // until then.
                if (kvp.Value != null) Destroy(kvp.Value.gameObject);
            }
            rows.Clear();
        }

        private void OnDestroy()
        {
            ClearRows();
        }
    }
}
