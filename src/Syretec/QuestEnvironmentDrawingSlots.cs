/*
 * Registers drawing slots by string id and puts a player's drawing into each one, either as the
 * sprite of a UI Image or as a texture on a Spine character's mesh attachment. Awake copies the
 * serialized list into a dictionary, and TrySetDrawing, HasSlot, GetSlotIds and SlotCount all read
 * that dictionary, so they need Awake to have run first. TrySetDrawing routes a sprite by the
 * entry's slot type. A null sprite instead goes to HandleNullSprite, which either hides the slot
 * or keeps its default, as that entry is set up to do. ClearAllSlots works from the serialized
 * list rather than the dictionary.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    public class QuestEnvironmentDrawingSlots : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Maps drawing slot IDs to Image components where drawings will be displayed")]
        private List<DrawingSlotEntry> drawingSlotEntries = new List<DrawingSlotEntry>();

        /// <summary>
        /// Null until Awake runs; it holds only the entries that Awake accepted.
        /// </summary>
        private Dictionary<string, DrawingSlotEntry> drawingSlotDict;

        public enum ActionOnNullDrawingSprite
        {
            SetHidden = 0,
            KeepDefaultSprite = 1,
        }

        /// <summary>
        /// A struct, so lookups hand out copies. Writes still reach the scene because image and
        /// spineSlot are references to components.
        /// </summary>
        [System.Serializable]
        private struct DrawingSlotEntry
        {
            public string slotId;
            public DrawingSlotType slotType;
            public ActionOnNullDrawingSprite actionOnNullDrawingSprite;
            public Image image;       // For StaticImage
            public CharacterRepresentationSlot spineSlot; // For SpineCharacter
            [Tooltip("Fallback sprite applied via ReplaceMeshAttachment when no player drawing is available")]
            public Sprite spineFallbackSprite;
        }

        public enum DrawingSlotType
        {
            StaticImage = 0,
            SpineCharacter = 1,
        }

        private void Awake()
        {
            this.drawingSlotDict = new Dictionary<string, DrawingSlotEntry>();
            
            // Build dictionary from serialized list
            foreach (var entry in this.drawingSlotEntries)
            {
                // Entries with an empty id are skipped, so TrySetDrawing can never reach them.
                if (!string.IsNullOrEmpty(entry.slotId))
                {
                    // Validate the appropriate component is set based on slot type
                    bool isValid = entry.slotType switch
                    {
                        DrawingSlotType.StaticImage => entry.image != null,
                        DrawingSlotType.SpineCharacter => entry.spineSlot != null,
                        _ => false
                    };
                    
                    // An entry lacking the component for its type is dropped, and so is an unknown
                    // slotType. With duplicate ids the later entry wins: if two entries both use
                    // "roof", the second one is kept.
                    if (isValid)
                    {
                        this.drawingSlotDict[entry.slotId] = entry;
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets a drawing sprite into the specified slot.
        /// </summary>
        /// <param name="slotId">The ID of the slot as defined in drawingSlotEntries</param>
        /// <param name="sprite">The sprite to display, or null to hide the slot</param>
        /// <returns>True if the sprite was set successfully, false if the slot wasn't found</returns>
        public bool TrySetDrawing(string slotId, Sprite sprite)
        {
            if (string.IsNullOrEmpty(slotId))
            {
                Debug.LogWarning("[QuestEnvironmentDrawingSlots] Cannot set drawing with null/empty slot ID");
                return false;
            }
            
            // A registered slot always resolves here, whether or not the sprite is null.
            if (this.drawingSlotDict.TryGetValue(slotId, out DrawingSlotEntry slotEntry))
            {
                if (sprite != null)
                {
                    bool success = slotEntry.slotType switch
                    {
                        DrawingSlotType.StaticImage => ApplyToStaticImage(slotEntry, sprite, slotId),
                        DrawingSlotType.SpineCharacter => ApplyToSpineCharacter(slotEntry, sprite, slotId),
                        _ => false
                    };
                    
                    return success;
                }
                else
                {
                    HandleNullSprite(slotEntry, slotId);
                    // False means no drawing was applied, even though the slot's null-sprite
                    // action has already run.
                    return false;
                }
            }
            
            Debug.LogWarning($"[QuestEnvironmentDrawingSlots] No slot found with ID: {slotId}");
            return false;
        }

        private bool ApplyToStaticImage(DrawingSlotEntry slotEntry, Sprite sprite, string slotId)
        {
            if (slotEntry.image == null)
            {
                Debug.LogWarning($"[QuestEnvironmentDrawingSlots] Slot '{slotId}' has null Image reference");
                return false;
            }

            slotEntry.image.sprite = sprite;
            // Re-enables an Image that was hidden by SetHidden or by ClearAllSlots.
            slotEntry.image.enabled = true; // Ensure visible when setting drawing
            Debug.Log($"[QuestEnvironmentDrawingSlots] Set drawing in slot: {slotId}");
            return true;
        }

        private bool ApplyToSpineCharacter(DrawingSlotEntry slotEntry, Sprite sprite, string slotId)
        {
            // The Spine path needs a loaded character; without one nothing is replaced and the
            // call reports false.
            if (slotEntry.spineSlot == null || !slotEntry.spineSlot.HasValidLoadedCharacter())
            {
                Debug.LogWarning($"[QuestEnvironmentDrawingSlots] Slot '{slotId}' has no valid CharacterRepresentationSlot");
                return false;
            }

            Texture2D texture = sprite.texture;
            if (texture == null)
            {
                Debug.LogWarning($"[QuestEnvironmentDrawingSlots] Slot '{slotId}' sprite has null texture");
                return false;
            }

            // Only the sprite's texture is passed on; the sprite's rect within that texture is not
            // used.
            slotEntry.spineSlot.Spine()?.spineUIAnimationController.ReplaceMeshAttachment(texture);
            Debug.Log($"[QuestEnvironmentDrawingSlots] Applied drawing to SpineCharacter slot: {slotId}");
            return true;
        }

        private void HandleNullSprite(DrawingSlotEntry slotEntry, string slotId)
        {
            switch (slotEntry.actionOnNullDrawingSprite)
            {
                // For a StaticImage nothing changes, so the Image keeps whatever sprite it already
                // shows. For a SpineCharacter the optional fallback is applied.
                case ActionOnNullDrawingSprite.KeepDefaultSprite:
                    // Apply spine fallback sprite if available
                    if (slotEntry.slotType == DrawingSlotType.SpineCharacter)
                    {
                        TryApplySpineFallbackSprite(slotEntry, slotId);
                    }
                    Debug.Log($"[QuestEnvironmentDrawingSlots] Keeping default sprite in slot: {slotId}");
                    break;

                case ActionOnNullDrawingSprite.SetHidden:
                // Any action value not listed above is treated as SetHidden.
                default:
                    if (slotEntry.slotType == DrawingSlotType.StaticImage && slotEntry.image != null)
                    {
                        slotEntry.image.sprite = null;
                        slotEntry.image.enabled = false;
                    }
                    else if (slotEntry.slotType == DrawingSlotType.SpineCharacter
                        && slotEntry.spineSlot != null && slotEntry.spineSlot.HasValidLoadedCharacter())
                    {
                        // A Spine slot is hidden by turning off the loaded character's visuals
                        // container, not by clearing its attachment.
                        slotEntry.spineSlot.loadedCharacterRepresentation
                            .SetVisualsContainerActive(false);
                    }
                    Debug.Log($"[QuestEnvironmentDrawingSlots] Hid slot due to null drawing: {slotId}");
                    break;
            }
        }

        private void TryApplySpineFallbackSprite(DrawingSlotEntry slotEntry, string slotId)
        {
            var fallbackSprite = slotEntry.spineFallbackSprite;
            // The fallback is optional; with none set, the character keeps its current attachment
            // and no warning is logged.
            if (fallbackSprite == null) { return; }

            var slot = slotEntry.spineSlot;
            if (slot == null || !slot.HasValidLoadedCharacter())
            {
                Debug.LogWarning($"[QuestEnvironmentDrawingSlots] Cannot apply fallback sprite — slot '{slotId}' has no valid CharacterRepresentationSlot");
                return;
            }

            Texture2D texture = fallbackSprite.texture;
            // A fallback sprite with no texture is skipped silently.
            if (texture == null) { return; }

            slot.Spine()?.spineUIAnimationController.ReplaceMeshAttachment(texture);
            Debug.Log($"[QuestEnvironmentDrawingSlots] Applied fallback sprite to SpineCharacter slot: {slotId}");
        }
        
        /// <summary>
        /// Clears all static-image drawing slots by removing their sprite and hiding them
        /// </summary>
        public void ClearAllSlots()
        {
            // Walks the serialized list, so entries Awake rejected for an empty id are cleared
            // too. Spine slots are left untouched here.
            foreach (var slotEntry in this.drawingSlotEntries)
            {
                if (slotEntry.slotType == DrawingSlotType.StaticImage && slotEntry.image != null)
                {
                    slotEntry.image.sprite = null;
                    slotEntry.image.enabled = false;
                }
            }
            
            Debug.Log("[QuestEnvironmentDrawingSlots] Cleared all drawing slots");
        }
        
        /// <summary>
        /// Gets a list of all registered slot IDs
        /// </summary>
        /// <returns>IEnumerable of slot ID strings</returns>
        public IEnumerable<string> GetSlotIds()
        {
            // Returns the dictionary's live key collection, so it reflects later changes to the
            // dictionary; one id appears per distinct registered slot.
            return this.drawingSlotDict.Keys;
        }
        
        /// <summary>
        /// Checks if a specific slot ID is registered
        /// </summary>
        /// <param name="slotId">The slot ID to check</param>
        /// <returns>True if the slot is registered</returns>
        public bool HasSlot(string slotId)
        {
            // slotId must not be null, because Dictionary.ContainsKey throws on a null key.
            return this.drawingSlotDict.ContainsKey(slotId);
        }
        
        /// <summary>
        /// Gets the total number of registered slots
        /// </summary>
        public int SlotCount => this.drawingSlotDict.Count;
    }
}
