using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;
using UnityEngine;
/// <summary>
/// Decides which wall pieces of an incoming floor are held back because the outgoing floor
/// already supports the same cells.
/// </summary>
public static class GridWallTransitionOwnership
{
    /// <summary>
    /// Visible incoming pieces whose support cells, shifted by <paramref name="incomingToOutgoing"/>
    /// into the outgoing frame, touch a cell supported by the outgoing floor's visible pieces.
    /// Camera-suppressed pieces on either side are ignored.
    /// </summary>
    public static List<GridWallBuilder.Piece> HeldBack(
        IEnumerable<GridWallBuilder.Piece> outgoing, IEnumerable<GridWallBuilder.Piece> incoming,
        Vector2Int incomingToOutgoing)
    {
        // Outgoing ownership is a union of cell sets; an incoming piece is held back if any one of
        // its support cells overlaps it.
        var owned = PapercraftWallLayout.SupportCells(
            outgoing.Where(piece => !piece.CameraSuppressed).Select(piece => piece.Segment));
        return incoming
            .Where(piece => !piece.CameraSuppressed &&
                PapercraftWallLayout.SupportCells(new[] { piece.Segment })
                .Any(cell => owned.Contains(
                    (cell.X + incomingToOutgoing.x, cell.Y + incomingToOutgoing.y))))
            .ToList();
    }
}
