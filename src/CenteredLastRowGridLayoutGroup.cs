using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid layout that centres an incomplete last row horizontally.
/// Only applies when the grid fills horizontally first.
/// </summary>
[AddComponentMenu("Layout/Centered Last Row Grid Layout Group")]
public class CenteredLastRowGridLayoutGroup : GridLayoutGroup
{
    public override void SetLayoutVertical()
    {
        base.SetLayoutVertical();

        if (startAxis != Axis.Horizontal)
        {
            return;
        }

        int count = rectChildren.Count;
        if (count == 0)
        {
            return;
        }

        // Count the cells in the first row by their shared y position
        float firstRowY = rectChildren[0].anchoredPosition.y;
        // perRow starts at 1 because child 0 always counts, and it stops at count when every child
        // shares one row.
        int perRow = 1;
        while (perRow < count && Mathf.Approximately(rectChildren[perRow].anchoredPosition.y, firstRowY))
        {
            perRow++;
        }

        // Example: 7 children, 3 per row gives 1 in the last row; a full last row needs no shift.
        int lastRowCount = count % perRow;
        if (lastRowCount == 0)
        {
            return;
        }

        // Half the missing cells' width; for 3 per row, 1 in the last row, 100 wide cells and 10
        // spacing, that is (3-1)*110*0.5 = 110.
        float offset = (perRow - lastRowCount) * (cellSize.x + spacing.x) * 0.5f;
        // UpperRight and LowerRight have odd enum values, and those rows fill leftwards, so the
        // shift is reversed.
        bool startsRight = (int)startCorner % 2 == 1;
        Vector2 shift = new Vector2(startsRight ? -offset : offset, 0f);

        for (int i = count - lastRowCount; i < count; i++)
        {
            rectChildren[i].anchoredPosition += shift;
        }
    }
}
