using UnityEngine;

public partial class ImageSequenceAnimator
{
    // The image's own placement, read the first time a frame is shown. A cropped frame (its Rect
    // less than the full frame) is drawn in that share of this placement.
    private bool placementCaptured;
    private Vector2 placedAnchorMin;
    private Vector2 placedAnchorMax;
    private Vector2 placedOffsetMin;
    private Vector2 placedOffsetMax;

    /// <summary>
    /// Shows the current frame on the image: its sprite, drawn in the frame's crop rect (shares of
    /// the full frame, from the bottom-left) within the image's own placement.
    /// </summary>
    private void ApplyFrame()
    {
        if (image == null || current == null || current.IsEmpty)
        {
            return;
        }

        int index = Mathf.Clamp(frameIndex, 0, current.Frames.Length - 1);
        SpriteSequenceFrame frame = current.Frames[index];
        image.sprite = frame.Sprite;

        RectTransform rect = image.rectTransform;
        if (rect == null)
        {
            return;
        }
        if (!placementCaptured)
        {
            placedAnchorMin = rect.anchorMin;
            placedAnchorMax = rect.anchorMax;
            placedOffsetMin = rect.offsetMin;
            placedOffsetMax = rect.offsetMax;
            placementCaptured = true;
        }

        // A corner at share t of the placement sits at the same share of both its anchors and its
        // offsets, so one lerp of each gives the cropped corner whether the image stretches or not.
        Rect crop = frame.Rect;
        rect.anchorMin = placedAnchorMin + Vector2.Scale(placedAnchorMax - placedAnchorMin, crop.min);
        rect.anchorMax = placedAnchorMin + Vector2.Scale(placedAnchorMax - placedAnchorMin, crop.max);
        rect.offsetMin = placedOffsetMin + Vector2.Scale(placedOffsetMax - placedOffsetMin, crop.min);
        rect.offsetMax = placedOffsetMin + Vector2.Scale(placedOffsetMax - placedOffsetMin, crop.max);
    }
}
