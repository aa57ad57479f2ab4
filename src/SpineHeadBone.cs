using System;
using Spine.Unity;

/// <summary>
/// Locates a skeleton's head bone. Prefers the conventional "Head" (and legacy "head")
/// bone name, then falls back to any bone whose name starts with "head" that isn't a
/// "back-*" bone.
/// </summary>
public static class SpineHeadBone
{
    /// <summary>
    /// Exact names are tried first, so a "Head" bone wins over other head-prefixed bones. Without
    /// either, the first bone in skeleton order whose name starts with "head" and contains "back"
    /// nowhere in the name is returned.
    /// </summary>
    public static Spine.Bone Find(Spine.Skeleton skeleton)
    {
        if (skeleton == null) return null;

        Spine.Bone byName = skeleton.FindBone("Head") ?? skeleton.FindBone("head");
        if (byName != null) return byName;

        foreach (Spine.Bone bone in skeleton.Bones) {
            string name = bone.Data.Name;
            if (name.StartsWith("head", StringComparison.OrdinalIgnoreCase)
                && name.IndexOf("back", StringComparison.OrdinalIgnoreCase) < 0)
                return bone;
        }
        return null;
    }

    /// <summary>
    /// A bone whose 2x2 world matrix is all zero has not had world transforms computed yet, so it
    /// counts as unposed.
    /// </summary>
    public static bool IsPosed(Spine.Bone bone)
    {
        return bone != null && (bone.A != 0f || bone.B != 0f || bone.C != 0f || bone.D != 0f);
    }
}
