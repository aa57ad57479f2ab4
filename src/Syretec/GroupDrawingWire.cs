/*
 * Names the keys and status values of the shared group drawing node, and fixes the limits of the
 * stroke encoding. Each stroke's fields use one-letter keys: c, w, e and p.
 */
namespace Syretec
{
    public static class GroupDrawingWire
    {
        public const string SharedNode = "groupDrawing";
        public const string Id = "id";
        public const string Purpose = "purpose";
        public const string Status = "status";
        public const string Drawers = "drawers";
        public const string StatusPending = "pending";
        public const string StatusOpen = "open";
        public const string StatusClosed = "closed";
        public const string PurposePartySigil = "partySigil";
        public const string RoundId = "roundId";
        public const string Strokes = "strokes";
        public const string Done = "done";
        public const string StrokeColor = "c";
        public const string StrokeWidth = "w";
        public const string StrokeEraser = "e";
        public const string StrokePoints = "p";
        public const int CanvasUnits = 4096;
        public const int CharsPerPoint = 4;
        /// <summary>
        /// The alphabet has 64 symbols, worth 6 bits each, so the 4 characters per point hold 24
        /// bits, enough for two coordinates in 0..4095 under CanvasUnits.
        /// </summary>
        public const string PointAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        public const int MaxPointsPerChunk = 256;
        public const int StrokeKeyDigits = 4;
        public const int MaxStrokesPerPlayer = 400;
        /// <summary>
        /// A stroke of 2048 points split into 256-point chunks gives 8 chunks.
        /// </summary>
        public const int MaxPointsPerStroke = 2048;
        /// <summary>
        /// 40000 is far below 400 strokes × 2048 points (819200), so with long strokes the
        /// per-player point cap is reached first.
        /// </summary>
        public const int MaxPointsPerPlayer = 40000;
        public const int MinStrokeWidth = 8;
        public const int MaxStrokeWidth = 512;
    }
}
