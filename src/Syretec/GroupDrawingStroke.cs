using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    // One round's strokes, per drawer, rebuilt from the slices they publish. Each read decodes only
    // the chunks not read before and reports the new points as inks; it returns true when strokes
    // were removed or started over, so the board has to be repainted.
    public sealed class GroupDrawingStrokeLedger
    {
        private readonly Dictionary<string, DrawerInk> drawers = new Dictionary<string, DrawerInk>(StringComparer.Ordinal);
        private int nextOrder;

        public GroupDrawingStrokeLedger(string roundId)
        {
            RoundId = roundId;
        }

        public string RoundId { get; }
        public bool IsDone(string playerId) => drawers.TryGetValue(playerId, out DrawerInk drawer) && drawer.Done;

        // Whether any drawer holds points.
        public bool HasInk => drawers.Values.Any(drawer => drawer.Points > 0);

        // Every stroke still held, in the order they were started: the redraw order for a fresh
        // raster.
        public List<GroupDrawingStroke> StrokesInOrder() =>
            drawers.Values.SelectMany(drawer => drawer.Strokes.Values).OrderBy(stroke => stroke.Order).ToList();

        // Folds one slice into the strokes of the drawer it was published under, returning whether
        // the raster has to be repainted rather than just given the points gained.
        public bool Read(string playerId, Dictionary<string, object> slice, List<GroupDrawingInk> inks)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                return false;
            }
            if (!drawers.TryGetValue(playerId, out DrawerInk drawer))
            {
                drawer = new DrawerInk();
                drawers[playerId] = drawer;
            }
            return Read(playerId, drawer, slice, inks);
        }

        private bool Read(string playerId, DrawerInk drawer, Dictionary<string, object> slice, List<GroupDrawingInk> inks)
        {
            // Comparing with the round id keeps a drawer's slice from a previous round off this
            // board.
            if (slice == null || !string.Equals(slice.GetValueOrDefault("roundId").AsString(), RoundId, StringComparison.Ordinal))
            {
                // Absent because drawing has not begun, or belonging to a round that is gone.
                drawer.Done = false;
                return Clear(drawer);
            }
            drawer.Done = slice.GetValueOrDefault("done").AsBool();
            Dictionary<string, object> raw = slice.GetDict("strokes");
            List<string> keys = StrokeKeys(raw);
            bool changed = false;
            // Strokes whose keys vanished from the slice are removed; removal always forces a
            // repaint.
            foreach (string key in drawer.Strokes.Keys.Where(key => !keys.Contains(key)).ToList())
            {
                Remove(drawer, key);
                changed = true;
            }
            foreach (string key in keys)
            {
                if (!(raw[key] is Dictionary<string, object> node))
                {
                    continue;
                }
                List<string> chunks = Chunks(node.GetValueOrDefault("p"));
                if (chunks.Count == 0)
                {
                    continue;
                }
                // A different first chunk means the stroke was started over under the same key.
                if (drawer.Strokes.TryGetValue(key, out GroupDrawingStroke existing) &&
                    !string.Equals(existing.FirstChunk, chunks[0], StringComparison.Ordinal))
                {
                    Remove(drawer, key);
                    changed = true;
                }
                if (!drawer.Strokes.TryGetValue(key, out GroupDrawingStroke stroke))
                {
                    // A stroke whose header cannot be read is skipped without taking an order
                    // number, and is tried again on the next read.
                    if (!TryReadHeader(node, out Color32 color, out int width, out bool eraser))
                    {
                        continue;
                    }
                    // Order numbers only grow, so a stroke started over is drawn above everything
                    // begun before it.
                    stroke = new GroupDrawingStroke(playerId, key, nextOrder++, color, width, eraser) { FirstChunk = chunks[0] };
                    drawer.Strokes[key] = stroke;
                }
                int painted = stroke.Points.Count;
                ReadNewChunks(drawer, stroke, chunks);
                // No ink is reported when nothing was decoded, for example when a cap is reached.
                if (stroke.Points.Count == painted)
                {
                    continue;
                }
                // painted is the first index new this read, so the raster joins it to the previous
                // point.
                inks.Add(new GroupDrawingInk(stroke, painted));
            }
            return changed;
        }

        public bool Forget(string playerId)
        {
            if (!drawers.TryGetValue(playerId, out DrawerInk drawer))
            {
                return false;
            }
            drawers.Remove(playerId);
            // Repaint is only needed if the drawer had points on the board.
            return drawer.Points > 0;
        }

        // Four-digit keys only, in ordinal order, at most 400 of them. No strokes is no ink at all.
        private static List<string> StrokeKeys(Dictionary<string, object> strokes) =>
            strokes == null
                ? new List<string>()
                : strokes.Keys.Where(IsStrokeKey).OrderBy(key => key, StringComparer.Ordinal).Take(400).ToList();

        // Canonical decimal, so every reader classifies a pen identically.
        private static bool IsStrokeKey(string key) => key != null && key.Length == 4 && key.All(c => c >= '0' && c <= '9');

        // A stroke's encoded chunks, in order. Reading stops at the first entry that is not a
        // string.
        private static List<string> Chunks(object raw)
        {
            List<string> chunks = new List<string>();
            if (raw is List<object> list)
            {
                foreach (object entry in list)
                {
                    if (!(entry is string text))
                    {
                        break;
                    }
                    chunks.Add(text);
                }
            }
            else if (raw is Dictionary<string, object> map)
            {
                // A list stored as a map with keys "0", "1", ... is read until the first missing
                // index.
                for (int index = 0; map.TryGetValue(index.ToString(), out object entry); index++)
                {
                    if (!(entry is string text))
                    {
                        break;
                    }
                    chunks.Add(text);
                }
            }
            return chunks;
        }

        private static bool TryReadHeader(Dictionary<string, object> node, out Color32 color, out int width, out bool eraser)
        {
            eraser = node.GetValueOrDefault("e").AsBool();
            color = new Color32(0, 0, 0, 255);
            // Erasers need no colour; for ink, a bad colour rejects the stroke.
            if (!eraser && !TryParseColor(node.GetValueOrDefault("c").AsString(), out color))
            {
                width = 0;
                return false;
            }
            int declared = node.GetValueOrDefault("w").AsInt(-1);
            // Width is clamped to 8..512 units, but a missing or non-positive width rejects the
            // stroke.
            width = Mathf.Clamp(declared, 8, 512);
            return declared > 0;
        }

        // Exactly "#RRGGBB", always opaque.
        internal static bool TryParseColor(string text, out Color32 color)
        {
            color = default;
            if (text == null || text.Length != 7 || text[0] != '#')
            {
                return false;
            }
            if (!int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                return false;
            }
            // Only the low 24 bits are used; the casts keep one byte per channel.
            color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            return true;
        }

        // Decodes the chunks not read yet, within 2048 points per stroke and 40,000 per drawer;
        // once either cap is reached the remaining chunks stay unread.
        private static void ReadNewChunks(DrawerInk drawer, GroupDrawingStroke stroke, List<string> chunks)
        {
            for (int index = stroke.ChunksRead; index < chunks.Count; index++)
            {
                // The smaller of the per-stroke and per-drawer budget left; with 2000 points in
                // the stroke and 39,990 for the drawer, the cap is 10.
                int ceiling = Mathf.Min(2048 - stroke.Points.Count, 40000 - drawer.Points);
                if (ceiling <= 0)
                {
                    return;
                }
                int before = stroke.Points.Count;
                GroupDrawingPoints.TryDecode(chunks[index], stroke.Points, ceiling);
                drawer.Points += stroke.Points.Count - before;
                // The chunk counts as read even if the cap cut it short, so its remaining points
                // are never decoded later.
                stroke.ChunksRead = index + 1;
            }
        }

        // A removed stroke gives its points back to the drawer's budget.
        private static void Remove(DrawerInk drawer, string key)
        {
            if (!drawer.Strokes.TryGetValue(key, out GroupDrawingStroke stroke))
            {
                return;
            }
            // Returns these points to the 40,000-point budget of the drawer.
            drawer.Points -= stroke.Points.Count;
            drawer.Strokes.Remove(key);
        }

        private static bool Clear(DrawerInk drawer)
        {
            bool changed = drawer.Points > 0;
            drawer.Strokes.Clear();
            drawer.Points = 0;
            return changed;
        }

        private sealed class DrawerInk
        {
            public readonly Dictionary<string, GroupDrawingStroke> Strokes = new Dictionary<string, GroupDrawingStroke>(StringComparer.Ordinal);
            public int Points;
            public bool Done;
        }
    }

    // One stroke: who drew it, under which key, when it started relative to the others, and its
    // colour, width and whether it erases.
    public sealed class GroupDrawingStroke
    {
        public List<Vector2Int> Points { get; } = new List<Vector2Int>();
        /// <summary>
        /// How many of the stroke's chunks have been decoded; reading resumes from here.
        /// </summary>
        internal int ChunksRead;
        /// <summary>
        /// The first chunk, kept to tell a stroke started over under the same key.
        /// </summary>
        internal string FirstChunk;

        public GroupDrawingStroke(string playerId, string key, int order, Color32 color, int width, bool eraser)
        {
            PlayerId = playerId;
            Key = key;
            Order = order;
            Color = color;
            Width = width;
            Eraser = eraser;
        }

        public string PlayerId { get; }
        public string Key { get; }
        public int Order { get; }
        public Color32 Color { get; }
        public int Width { get; }
        public bool Eraser { get; }
    }

    // One fold's output: the same stroke, from the point this fold appended.
    public readonly struct GroupDrawingInk
    {
        public readonly GroupDrawingStroke Stroke;
        public readonly int FromPoint;

        public GroupDrawingInk(GroupDrawingStroke stroke, int fromPoint)
        {
            Stroke = stroke;
            FromPoint = fromPoint;
        }
    }
}
