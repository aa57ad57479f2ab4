using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Central cache for narrative and enemy drawings.
    /// Handles multiple drawing collections: named drawings (Necromancer, Leviathan) and enemy drawings (per base enemy type).
    /// </summary>
    public class QuestDrawingCache
    {
        // Named drawings (unique, stored by ID)
        private readonly Dictionary<string, Sprite> namedDrawings = new Dictionary<string, Sprite>();
        
        // Enemy drawings (multiple per enemy type - for random selection)
        private readonly Dictionary<string, List<Sprite>> enemyDrawings = new Dictionary<string, List<Sprite>>();
        
        /// <summary>
        /// Cache a drawing by ID and type.
        /// For Named drawings, stores by ID (must be unique).
        /// For Enemy drawings, adds to list for that enemy type.
        /// </summary>
        public void CacheDrawing(string id, Sprite sprite, DrawingOptionType type)
        {
            if (string.IsNullOrEmpty(id) || sprite == null)
            {
                Debug.LogWarning("[QuestDrawingCache] Cannot cache drawing with null/empty id or null sprite");
                return;
            }
            
            // Create a copy of the sprite to avoid keeping the UI render texture
            Sprite copiedSprite = CopySprite(sprite);
            if (copiedSprite == null)
            {
                Debug.LogWarning("[QuestDrawingCache] Failed to copy sprite for: " + id);
                return;
            }
            
            switch (type)
            {
                case DrawingOptionType.Named:
                    // Named drawings are unique - overwrite if exists
                    if (namedDrawings.TryGetValue(id, out Sprite existingNamed))
                    {
                        DestroySprite(existingNamed);
                    }
                    namedDrawings[id] = copiedSprite;
                    Debug.Log("[QuestDrawingCache] Cached named drawing: " + id);
                    break;
                    
                case DrawingOptionType.Enemy:
                    // Enemy drawings accumulate - add to list
                    if (!enemyDrawings.TryGetValue(id, out List<Sprite> list))
                    {
                        list = new List<Sprite>();
                        enemyDrawings[id] = list;
                    }
                    // Enemy lists never replace or deduplicate; caching the same sprite twice
                    // gives two independent copies.
                    list.Add(copiedSprite);
                    Debug.Log($"[QuestDrawingCache] Cached enemy drawing: {id} (total: {list.Count})");
                    break;
            }
        }
        
        /// <summary>
        /// Cache a drawing from a quest drawing option (handles enemy variant fan-out).
        /// </summary>
        public void CacheDrawingFromQuestOption(QuestDrawingOption option, Sprite sprite)
        {
            if (option == null || sprite == null)
                return;

            // For Enemy drawings with combatant IDs, cache under each combatant ID
            // This allows random retrieval via TryGetRandomEnemyDrawing(enemyId)
            if (option.Type == DrawingOptionType.Enemy && option.CombatantIds != null && option.CombatantIds.Count > 0)
            {
                foreach (var enemyId in option.CombatantIds)
                {
                    CacheDrawing(enemyId, sprite, DrawingOptionType.Enemy);
                }
                // Also cache the specific drawing ID for direct lookup
                if (!string.IsNullOrEmpty(option.Id))
                {
                    CacheDrawing(option.Id, sprite, DrawingOptionType.Named);
                }
            }
            else
            {
                // For Named drawings, just cache by ID
                CacheDrawing(option.Id, sprite, option.Type);
            }
        }
        
        /// <summary>
        /// Copy a sprite by creating a duplicate (breaks render texture reference)
        /// </summary>
        private static Sprite CopySprite(Sprite source)
        {
            if (source == null || source.texture == null)
                return null;
            
            // Create a new texture that owns its pixel data
            Texture2D newTexture = new Texture2D(source.texture.width, source.texture.height, source.texture.format, source.texture.mipmapCount > 1);
            // Copies on the GPU, so the new texture's pixels are not readable from the CPU unless
            // copied again separately.
            Graphics.CopyTexture(source.texture, newTexture);
            
            // Create new sprite from the new texture
            return Sprite.Create(newTexture, source.rect, new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height), source.pixelsPerUnit);
        }
        
        /// <summary>
        /// Destroy a sprite and its texture (if not shared)
        /// </summary>
        private static void DestroySprite(Sprite sprite)
        {
            if (sprite == null)
                return;
            
            Texture2D texture = sprite.texture;
            SyretecObjectUtil.DestroySafely(sprite);
            
            // Avoid destroying shared/white textures
            if (texture != null && texture != Texture2D.whiteTexture)
            {
                SyretecObjectUtil.DestroySafely(texture);
            }
        }
        
        /// <summary>
        /// Get a named drawing (Necromancer, Leviathan)
        /// </summary>
        public bool TryGetNamedDrawing(string id, out Sprite sprite)
        {
            return namedDrawings.TryGetValue(id, out sprite);
        }
        
        /// <summary>
        /// Get a random enemy drawing for a specific enemy type (e.g., "enemy_onyker", "enemy_brutalis")
        /// </summary>
        public bool TryGetRandomEnemyDrawing(string catalogId, out Sprite sprite)
        {
            sprite = null;
            
            if (string.IsNullOrEmpty(catalogId))
                return false;
            
            if (!enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings) || drawings.Count == 0)
                return false;
            
            // Random selection
            int index = UnityEngine.Random.Range(0, drawings.Count);
            // The sprite stays in the cache, so repeated calls can return the same drawing.
            sprite = drawings[index];
            
            return sprite != null;
        }

        /// <summary>
        /// Get a specific sprite by index from the enemy drawing list.
        /// Useful for synchronizing spine variations with drawing variations.
        /// </summary>
        public bool TryGetEnemyDrawingAt(string catalogId, int index, out Sprite sprite)
        {
            sprite = null;
            
            if (string.IsNullOrEmpty(catalogId) || index < 0)
                return false;
            
            if (!enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings) || index >= drawings.Count)
                return false;
            
            sprite = drawings[index];
            
            return sprite != null;
        }
        
        /// <summary>
        /// Adds the sprite directly without copying, unlike CacheDrawing.
        /// </summary>
        internal void AddEnemyDrawingForTests(string catalogId, Sprite sprite)
        {
            if (!enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings))
            {
                drawings = new List<Sprite>();
                enemyDrawings[catalogId] = drawings;
            }
            drawings.Add(sprite);
        }

        /// <summary>
        /// Consume (remove) an enemy drawing from the cache for a given enemy type.
        /// This prevents multiple variations from using the same sprite.
        /// Returns false if no drawings available for that type.
        /// </summary>
        public bool TryConsumeEnemyDrawing(string catalogId, out Sprite sprite)
        {
            sprite = null;

            if (string.IsNullOrEmpty(catalogId))
                return false;

            if (!enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings) || drawings.Count == 0)
                return false;

            // Random selection
            int index = UnityEngine.Random.Range(0, drawings.Count);
            sprite = drawings[index];

            // Remove from cache to prevent reuse
            drawings.RemoveAt(index);

            Debug.Log($"[QuestDrawingCache] Consumed enemy drawing: {catalogId} (remaining: {drawings.Count})");

            return sprite != null;
        }
        
        /// <summary>
        /// Check if cache has drawings for a specific enemy type
        /// </summary>
        public bool HasEnemyDrawings(string catalogId)
        {
            return !string.IsNullOrEmpty(catalogId) &&
                   enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings) &&
                   drawings.Count > 0;
        }
        
        /// <summary>
        /// Get count of available drawings for a specific enemy type
        /// </summary>
        public int GetEnemyDrawingCount(string catalogId)
        {
            if (string.IsNullOrEmpty(catalogId))
                return 0;
            
            return enemyDrawings.TryGetValue(catalogId, out List<Sprite> drawings) ? drawings.Count : 0;
        }
        
        /// <summary>
        /// Get all cached enemy drawing IDs (for diagnostics/debugging)
        /// </summary>
        public IEnumerable<string> GetEnemyDrawingIds()
        {
            // Returns the live key collection; caching or clearing while enumerating throws.
            return enemyDrawings.Keys;
        }
        
        /// <summary>
        /// Get all cached named drawing IDs
        /// </summary>
        public IEnumerable<string> GetNamedDrawingIds()
        {
            return namedDrawings.Keys;
        }
        
        /// <summary>
        /// Clear all cached drawings and release sprite/texture references.
        /// </summary>
        public void Clear()
        {
            // Destroys every sprite still held, including ones handed out by TryGet methods;
            // consumed sprites are no longer held.
            foreach (var sprite in namedDrawings.Values)
            {
                DestroySprite(sprite);
            }

            foreach (var list in enemyDrawings.Values)
            {
                foreach (var sprite in list)
                {
                    DestroySprite(sprite);
                }
            }

            namedDrawings.Clear();
            enemyDrawings.Clear();

            Debug.Log("[QuestDrawingCache] Cache cleared");
        }
        
        /// <summary>
        /// Get total count of cached named drawings
        /// </summary>
        public int NamedDrawingCount => namedDrawings.Count;
        
        /// <summary>
        /// Get total count of all cached enemy drawings across all enemy types
        /// </summary>
        public int TotalEnemyDrawingCount
        {
            get
            {
                int count = 0;
                foreach (var list in enemyDrawings.Values)
                {
                    count += list.Count;
                }
                return count;
            }
        }
    }
}
