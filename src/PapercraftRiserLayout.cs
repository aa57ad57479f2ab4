using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The printed wallpaper faces on the exposed sides of raised floor panels:
/// one face per cell edge that drops to a lower neighbour or to nothing,
/// cut from the wall print's cards and tiled in masonry sheets.
/// </summary>
public static class PapercraftRiserLayout
{
    enum Side
    {
        South,
        East,
        North,
        West,
    }

    /// <summary>The wall print's module length, in grid cells.</summary>
    public const int PrintModuleLength = 2;

    /// <summary>How far the print stands off the face it is laid over, in
    /// cells.</summary>
    public const float Standoff = 0.002f;

    /// <summary>How far a face stops below the deck it belongs to, as a
    /// fraction of a grid cell.</summary>
    public const float TuckUnderFold = 0.1f;

    /// <summary>The stock's bottom edge in card coordinates.</summary>
    internal const float FaceBottom = 0.002f;
    /// <summary>The stock's top edge in card coordinates.</summary>
    internal const float FaceTop = 3.486f;
    /// <summary>One masonry sheet's bottom and top on a face, in cells.</summary>
    internal const float MasonryBottom = 0.31f;
    internal const float MasonryTop = 3.44f;

    /// <summary>
    /// The print's cards on the long part of a side: two alternating panels.
    /// </summary>
    internal static readonly Rect[] LongCards =
    {
        Rect.MinMaxRect(0.0082f, 0.0041f, 0.3824f, 0.3307f),
        Rect.MinMaxRect(0.0082f, 0.3361f, 0.3824f, 0.6628f),
    };

    /// <summary>
    /// The print's cards for the last cell of an odd-length side.
    /// </summary>
    internal static readonly Rect[] EndCards =
    {
        Rect.MinMaxRect(0.391f, 0.3361f, 0.5778f, 0.6628f),
        Rect.MinMaxRect(0.391f, 0.0041f, 0.5778f, 0.3307f),
    };

    /// <summary>
    /// Builds the print mesh for every raised panel: each cell along each side
    /// whose outward neighbour is lower (or absent) gets a face from the
    /// neighbour's floor (or bottomY) up to just below the panel's deck.
    /// </summary>
    /// <param name="panels">The layout's floor panels.</param>
    /// <param name="floorLevel">The floor level of a cell, or null where there is none.</param>
    public static (Vector3[] vertices, Vector3[] normals, Vector2[] uvs, int[] triangles) BuildMeshData(
        IReadOnlyList<PapercraftFloorLayout.Panel> panels,
        Func<int, int, int?> floorLevel,
        float cellSize,
        Vector2Int cellOriginOffset,
        float deckY,
        float bottomY)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();

        if (panels != null && floorLevel != null)
        {
            foreach (var panel in panels)
            {
                // Level 0 and below sit on the base floor, so they have no exposed sides to print.
                if (panel.Level <= 0)
                {
                    continue;
                }

                // The face stops a tenth of a cell under the deck, so its top edge tucks under the
                // deck's fold rather than showing above it.
                var top = deckY + GridElevation.WorldHeight(panel.Level) - TuckUnderFold * cellSize;
                foreach (Side side in Enum.GetValues(typeof(Side)))
                {
                    // South and north run along the panel's width, east and west along its height.
                    var length = side == Side.South || side == Side.North ? panel.Width : panel.Height;
                    for (var index = 0; index < length; index++)
                    {
                        var (x, y) = CellAlong(panel, side, index);
                        var (dx, dy) = Outward(side);
                        var neighbour = floorLevel(x + dx, y + dy);
                        // A neighbour at the same level or higher hides this edge, so it gets no
                        // face; a missing neighbour always gets one.
                        if (neighbour.HasValue && neighbour.Value >= panel.Level)
                        {
                            continue;
                        }

                        // With no neighbour the face drops to bottomY, the same base the masonry
                        // tiling is measured from.
                        var bottom = neighbour.HasValue ? deckY + GridElevation.WorldHeight(neighbour.Value) : bottomY;
                        var (card, from, to) = CardSpan(panel, side, length, index);
                        AppendFace(vertices, normals, uvs, triangles, side, x, y, bottom, top, card, from, to,
                            cellSize, cellOriginOffset, bottomY);
                    }
                }
            }
        }

        return (vertices.ToArray(), normals.ToArray(), uvs.ToArray(), triangles.ToArray());
    }

    /// <summary>
    /// The cell at an index along a panel's side, walking the panel's outline
    /// counter-clockwise.
    /// </summary>
    static (int x, int y) CellAlong(PapercraftFloorLayout.Panel panel, Side side, int index)
    {
        switch (side)
        {
            case Side.South: return (panel.X + index, panel.Y);
            case Side.East: return (panel.X + panel.Width - 1, panel.Y + index);
            // North and west walk backwards, so the index runs counter-clockwise round the panel
            // and each side starts where the last one ended.
            case Side.North: return (panel.X + panel.Width - 1 - index, panel.Y + panel.Height - 1);
            default: return (panel.X, panel.Y + panel.Height - 1 - index);
        }
    }

    static (int x, int y) Outward(Side side)
    {
        switch (side)
        {
            case Side.South: return (0, -1);
            case Side.East: return (1, 0);
            case Side.North: return (0, 1);
            default: return (-1, 0);
        }
    }

    /// <summary>
    /// The card and its horizontal span for a cell along a side: pairs of
    /// cells share a long card half by half, alternating cards, and the last
    /// cell of an odd-length side takes a whole end card.
    /// </summary>
    static (Rect card, float from, float to) CardSpan(
        PapercraftFloorLayout.Panel panel, Side side, int length, int index)
    {
        // Alternates the two long cards every two cells; adding the side and the panel's corner
        // shifts the pattern so neighbouring sides and panels don't start on the same card. E.g.
        // index 3 on East (1) of a panel at (2, 5): (1 + 1 + 2 + 5) & 1 = 1.
        var card = (index / 2 + (int)side + panel.X + panel.Y) & 1;
        // Only the last cell of an odd-length side gets an end card; a length-3 side gives long
        // halves 0-0.5 and 0.5-1, then one whole end card.
        if (length % 2 == 1 && index == length - 1)
        {
            return (EndCards[card], 0f, 1f);
        }

        // Even cells take the card's left half, odd cells its right half.
        var from = (index % 2) * 0.5f;
        return (LongCards[card], from, from + 0.5f);
    }

    /// <summary>
    /// One cell's face from bottom to top, split into quads at the masonry
    /// sheets' repeat so the print tiles from bottomY upwards.
    /// </summary>
    static void AppendFace(
        List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles,
        Side side, int x, int y, float bottom, float top, Rect card, float from, float to,
        float cellSize, Vector2Int cellOriginOffset, float bottomY)
    {
        // A neighbour only a little lower can leave top at or under bottom once the tuck is taken
        // off; such a cell gets no face.
        if (top <= bottom)
        {
            return;
        }

        var a = (x - cellOriginOffset.x) * cellSize;
        var b = (y - cellOriginOffset.y) * cellSize;
        var standoff = Standoff * cellSize;
        Vector3 start, end, normal;
        switch (side)
        {
            case Side.South:
                normal = Vector3.back;
                // Each edge is pushed out by the standoff along its normal and stretched by it at
                // both ends, so faces meet at the corners and stand clear of the deck's own sides.
                start = new Vector3(a - standoff, 0f, b - standoff);
                end = new Vector3(a + cellSize + standoff, 0f, b - standoff);
                break;
            case Side.East:
                normal = Vector3.right;
                start = new Vector3(a + cellSize + standoff, 0f, b - standoff);
                end = new Vector3(a + cellSize + standoff, 0f, b + cellSize + standoff);
                break;
            case Side.North:
                normal = Vector3.forward;
                start = new Vector3(a + cellSize + standoff, 0f, b + cellSize + standoff);
                end = new Vector3(a - standoff, 0f, b + cellSize + standoff);
                break;
            default:
                normal = Vector3.left;
                start = new Vector3(a - standoff, 0f, b + cellSize + standoff);
                end = new Vector3(a - standoff, 0f, b - standoff);
                break;
        }

        var u0 = card.xMin + from * card.width;
        var u1 = card.xMin + to * card.width;
        const float sheetHeight = 3.13f;
        const float faceHeight = 3.484f;

        var floor = bottom;
        // The tolerance stops float drift from leaving a hair-thin quad just under top.
        while (floor < top - 1e-05f)
        {
            // Position within one masonry repeat, in cells, measured from bottomY so faces at
            // every height line up. E.g. a floor 4 cells above bottomY gives 4 mod 3.13 = 0.87.
            var along = Mathf.Repeat((floor - bottomY) / cellSize, sheetHeight);
            // Snaps a remainder just under a whole repeat back to 0, so the loop never emits a
            // near-zero-height quad.
            if (sheetHeight - along < 0.0001f)
            {
                along = 0f;
            }

            var sheetBottom = MasonryBottom + along;
            // A quad runs to the sheet's top or to the face's top, whichever is lower; the next
            // pass starts a new sheet from there.
            var next = Mathf.Min(top, floor + (MasonryTop - sheetBottom) * cellSize);
            var sheetTop = sheetBottom + (next - floor) / cellSize;
            var first = vertices.Count;
            // Maps sheet heights onto the card's V range, with FaceBottom and the 3.484 stock
            // height giving the card's 0-1 span.
            var v0 = card.yMin + (sheetBottom - FaceBottom) / faceHeight * card.height;
            var v1 = card.yMin + (sheetTop - FaceBottom) / faceHeight * card.height;

            vertices.Add(start + Vector3.up * floor);
            uvs.Add(new Vector2(u0, v0));
            vertices.Add(start + Vector3.up * next);
            uvs.Add(new Vector2(u0, v1));
            vertices.Add(end + Vector3.up * next);
            uvs.Add(new Vector2(u1, v1));
            vertices.Add(end + Vector3.up * floor);
            uvs.Add(new Vector2(u1, v0));
            for (var i = 0; i < 4; i++)
            {
                normals.Add(normal);
            }

            // Wound start, up, across so the front faces along the normal.
            triangles.Add(first);
            triangles.Add(first + 1);
            triangles.Add(first + 2);
            triangles.Add(first);
            triangles.Add(first + 2);
            triangles.Add(first + 3);

            floor = next;
        }
    }
}
