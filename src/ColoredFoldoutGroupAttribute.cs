/*
 * Odin inspector group attribute that carries a color-condition name and an RGBA color for a
 * foldout group.
 */
using Sirenix.OdinInspector;
using UnityEngine;

public class ColoredFoldoutGroupAttribute : PropertyGroupAttribute
{
    public string useColorCondition;
    public float R;
    public float G;
    public float B;
    public float A;
    
    public ColoredFoldoutGroupAttribute(string path)
        : base(path)
    {

    }

    public ColoredFoldoutGroupAttribute(string path, string useColorCondition, float r, float g, float b, float a = 1f)
        : base(path)
    {
        this.useColorCondition = useColorCondition;
        R = r;
        G = g;
        B = b;
        A = a;
    }

    protected override void CombineValuesWith(PropertyGroupAttribute other)
    {
        var attr = (ColoredFoldoutGroupAttribute) other;
        // When group attributes are merged, each channel takes the larger value, so red (1,0,0,1)
        // combined with blue (0,0,1,1) gives (1,0,1,1); the path-only constructor leaves channels
        // at 0 and never lowers another's color.
        R = Mathf.Max(attr.R, R);
        G = Mathf.Max(attr.G, G);
        B = Mathf.Max(attr.B, B);
        A = Mathf.Max(attr.A, A);
    }
}
