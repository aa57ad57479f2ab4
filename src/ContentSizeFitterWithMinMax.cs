/*
 * After the base fitter sizes the RectTransform on each axis, the resulting width and height are
 * clamped into sizeMin to sizeMax and written back, so fitted content cannot shrink or grow past
 * those bounds.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContentSizeFitterWithMinMax : ContentSizeFitter
{
    public Vector2 sizeMin = new Vector2(0f, 0f);
    public Vector2 sizeMax = new Vector2(1920f, 1080f);

    public override void SetLayoutHorizontal()
    {
        base.SetLayoutHorizontal();

        var rt = transform as RectTransform;
        Vector2 size = rt.sizeDelta;
        // With the default bounds, a fitted width of 2400 is clamped to 1920, and a width of 300
        // stays 300.
        size.x = Mathf.Clamp(size.x, sizeMin.x, sizeMax.x);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
    }

    public override void SetLayoutVertical()
    {
        base.SetLayoutVertical();

        var rt = transform as RectTransform;
        Vector2 size = rt.sizeDelta;
        size.y = Mathf.Clamp(size.y, sizeMin.y, sizeMax.y);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
    }
}
