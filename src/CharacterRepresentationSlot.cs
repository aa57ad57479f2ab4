using Syretec;
using UnityEngine;

/// <summary>
/// Manages the character representation of a character at runtime.
/// </summary>
public class CharacterRepresentationSlot : MonoBehaviour
{
    /// <summary>
    /// The currently loaded representation. Can be null.
    /// </summary>
    public CharacterRepresentation loadedCharacterRepresentation;

    // ===== Pre-cast interaction accessors =====

    public SpineUICharacterRepresentation Spine() => loadedCharacterRepresentation as SpineUICharacterRepresentation;

    /// <summary>
    /// Loads visuals for this slot keyed by <see cref="Syretec.CharacterId"/>.
    /// </summary>
    /// <param name="canvasParent">Mount for representations that instantiate under a canvas.</param>
    /// <param name="worldspaceParent">Mount for world-transform representations.</param>
    public void LoadViaCharacterId(Syretec.CharacterId characterId, Transform canvasParent = null, Transform worldspaceParent = null)
    {
        // The outline is cleared after loading so a freshly instantiated Spine representation
        // starts without one; other representation types skip it.
        loadedCharacterRepresentation = InstantiateCharacterRepresentationFromCharacterId(characterId, canvasParent, worldspaceParent);
        Spine()?.Outline.Clear();
    }

    /// <summary>
    /// Load visual on this slot from survivor profile.
    /// </summary>
    public void LoadViaPlayerData(Syretec.CharacterId characterId, System.Collections.Generic.List<string> skinConfiguration)
    {
        // Always loads with no mount parents, so the prefab goes under this slot's transform.
        LoadViaCharacterId(characterId);
        Spine()?.UpdateSpineSkin(skinConfiguration);
    }

    /// <summary>
    /// Instantiates the prefab mapped to the given <see cref="Syretec.CharacterId"/> as the active representation.
    /// </summary>
    private CharacterRepresentation InstantiateCharacterRepresentationFromCharacterId(Syretec.CharacterId characterId, Transform canvasParent, Transform worldspaceParent)
    {
        // The previous character is destroyed even if the new prefab turns out to be missing,
        // which leaves the slot empty.
        UnloadAndDestroyCurrentCharacter();

        var template = Syretec.CharacterPrefabAddressableService.Instance.GetPrefab(characterId);
        if (template == null)
        {
            return null;
        }

        // The mount is chosen from the prefab asset's component before instantiation, so the
        // instance is created directly under the right parent.
        var instance = Instantiate(template, MountFor(template, canvasParent, worldspaceParent));
        var representation = instance.GetComponent<CharacterRepresentation>();
        if (representation == null)
        {
            Debug.LogWarning($"[CharacterRepresentationSlot] Prefab for characterId '{characterId}' has no CharacterRepresentation component; destroying instance.");
            Destroy(instance);
            return null;
        }

        return representation;
    }

    /// <summary>
    /// Picks the parent for a prefab: the canvas parent for canvas-based (or unknown) representations, the
    /// worldspace parent otherwise, falling back to this slot's transform.
    /// </summary>
    private Transform MountFor(GameObject prefab, Transform canvasParent, Transform worldspaceParent)
    {
        var representation = prefab.GetComponent<CharacterRepresentation>();
        // A prefab without the component defaults to the canvas parent; the instantiation step
        // then destroys it anyway.
        var mount = representation == null || representation.InstantiatesUnderCanvas ? canvasParent : worldspaceParent;
        return mount != null ? mount : transform;
    }

    public void UnloadAndDestroyCurrentCharacter()
    {
        if (loadedCharacterRepresentation == null)
        {
            return;
        }

        // Destroy is deferred to the end of the frame, but the reference is cleared now so
        // HasValidLoadedCharacter reports false at once.
        Destroy(loadedCharacterRepresentation.gameObject);
        loadedCharacterRepresentation = null;
    }

    public bool HasValidLoadedCharacter()
    {
        return loadedCharacterRepresentation != null;
    }
}
