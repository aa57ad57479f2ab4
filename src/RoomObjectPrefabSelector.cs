using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Picks which artwork instance to spawn for a placed object.
/// When a grid object declares `visualVariants`, one prefab is chosen from the list;
/// otherwise the object's single `prefab` is used.
///
/// The pick is a deterministic selection salted with the object id, so one object always
/// resolves to the same variant while different objects in the same room decorrelate.
/// </summary>
public static class RoomObjectPrefabSelector
{
    /// <summary>The art instance to spawn for this object; null when neither pool nor prefab is set.</summary>
    public static string Resolve(RoomObject obj)
    {
        if (obj == null)
        {
            return null;
        }

        var variants = obj.visualVariants;
        if (variants != null && variants.Count > 0)
        {
            // The index depends only on the variant count and the id's salt. Reordering or
            // resizing the list can therefore change which variant an existing object gets.
            var index = GridDeterministicSelection.Index(variants.Count, GridDecorationSeed.Salt(obj.id));
            // The chosen entry may be empty or null; CandidatePrefabs filters those out, but
            // Resolve does not.
            return variants[index];
        }

        // Declared variants take precedence: prefab is ignored whenever the list is non-empty.
        return obj.prefab;
    }

    /// <summary>Every prefab id the object may resolve to: each variant if declared, else the single prefab.</summary>
    public static IEnumerable<string> CandidatePrefabs(RoomObject obj)
    {
        if (obj == null)
        {
            yield break;
        }

        var variants = obj.visualVariants;
        if (variants != null && variants.Count > 0)
        {
            foreach (var variant in variants)
            {
                if (!string.IsNullOrEmpty(variant))
                {
                    yield return variant;
                }
            }
        }
        else if (!string.IsNullOrEmpty(obj.prefab))
        {
            yield return obj.prefab;
        }
    }
}
