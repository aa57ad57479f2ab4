using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>One participant's slice of a group check answer: the writer, the row,
    /// the first cell and the number of cells it covers, and whether it is the first piece.
    /// </summary>
    public readonly struct GroupAnswerPiece
    {
        /// <summary>
        /// StartCell and Cells give the range of cells this writer covers within Row.
        /// </summary>
        public readonly int Writer, Row, StartCell, Cells;
        public readonly bool IsFirst;

        public GroupAnswerPiece( int writer, int row, int startCell, int cells, bool isFirst )
        {
            Writer = writer;
            Row = row;
            StartCell = startCell;
            Cells = cells;
            IsFirst = isFirst;
        }
    }
}
