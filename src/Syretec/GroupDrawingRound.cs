using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    // One group-drawing round's shared board: publishes the round under groupDrawing, follows each
    // drawer under groupDrawing/{playerId}, folds what they send into a ledger, paints it into one
    // texture and remembers where each drawer's pen last was. The injected clock (by default
    // realtimeSinceStartup) stamps the pens and throttles the texture upload.
    public sealed class GroupDrawingRound : IDisposable
    {
        public const int CanvasPixels = 1024;
        private const float UploadIntervalSeconds = 1f / 30f;

        private readonly Dictionary<string, System.Action<Dictionary<string, object>>> handlers =
            new Dictionary<string, System.Action<Dictionary<string, object>>>(StringComparer.Ordinal);
        private readonly Dictionary<string, GroupDrawingPen> pens =
            new Dictionary<string, GroupDrawingPen>(StringComparer.Ordinal);
        private readonly List<GroupDrawingInk> inks = new List<GroupDrawingInk>();
        private readonly List<string> drawers = new List<string>();
        private readonly RoomService room;
        private readonly Func<float> clock;
        private GroupDrawingStrokeLedger ledger;
        private GroupDrawingRaster raster;
        private bool repaint;
        private float lastUpload = float.NegativeInfinity;

        public GroupDrawingRound(RoomService room, Func<float> clock = null)
        {
            this.room = room;
            this.clock = clock ?? (() => Time.realtimeSinceStartup);
        }

        public string Id { get; private set; }
        public string Purpose { get; private set; }
        public string Status { get; private set; }
        public bool IsUp => Id != null;
        public bool IsOpen => Status == "open";
        public IReadOnlyList<string> Drawers => drawers;
        public Texture2D Texture { get; private set; }

        public bool IsBlank => raster == null || raster.IsBlank();
        public bool IsDone(string playerId) => ledger != null && ledger.IsDone(playerId);
        public bool EveryDrawerDone => drawers.Count > 0 && drawers.All(IsDone);

        // Opens a fresh round in the pending state: ends whatever came before, starts an empty board
        // and texture, clears earlier submissions and publishes the new round with its drawers.
        public void Arm(string purpose, IEnumerable<string> drawerIds)
        {
            End();
            // Twelve hex characters from a new GUID; the ledger drops every slice whose roundId
            // differs from this.
            Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            Purpose = purpose;
            Status = "pending";
            ledger = new GroupDrawingStrokeLedger(Id);
            raster = new GroupDrawingRaster(CanvasPixels);
            Texture = new Texture2D(CanvasPixels, CanvasPixels, TextureFormat.RGBA32, false) { name = "GroupDrawing" };
            Texture.wrapMode = TextureWrapMode.Clamp;
            Texture.filterMode = FilterMode.Bilinear;
            // Uploads the cleared board so the new texture starts transparent rather than with
            // undefined contents.
            Upload();
            // Cleared before any drawer is followed, so slices left from an earlier round are not
            // read into the new one.
            room?.ClearSubmissionType("groupDrawing");
            // Not published here because Publish runs right after, once the status is set.
            SetDrawers(drawerIds, publish: false);
            Publish();

            Debug.Log($"[GroupDrawingRound] Round {Id} armed ({purpose}) for {drawers.Count} drawers");
        }

        // Marks the round open and publishes it.
        public void Open() => SetStatus("open");

        // Stops following every drawer and publishes the round as closed; the board keeps what was
        // drawn.
        public void Close()
        {
            if (!IsUp)
            {
                return;
            }
            StopListening();
            SetStatus("closed");
            Debug.Log($"[GroupDrawingRound] Round {Id} closed ({drawers.Count(IsDone)} of {drawers.Count} done)");
        }

        // Replaces the roster: departed drawers are unfollowed and their ink forgotten (which forces a
        // repaint when they had any), and new ones are followed unless the round is closed.
        public void SetDrawers(IEnumerable<string> drawerIds, bool publish = true)
        {
            if (!IsUp)
            {
                return;
            }
            List<string> wanted = (drawerIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Order counts: the same drawers in another order still count as a change, and the
            // roster is republished.
            if (wanted.SequenceEqual(drawers, StringComparer.Ordinal))
            {
                return;
            }
            foreach (string playerId in drawers.Except(wanted, StringComparer.Ordinal).ToList())
            {
                Unfollow(playerId);
                pens.Remove(playerId);
                // Repaint is forced only when the departed drawer left points on the board; the
                // flag accumulates over the loop.
                repaint = ledger.Forget(playerId) || repaint;
            }
            // A closed round keeps its board, so arrivals are recorded in the roster but never
            // followed.
            if (Status != "closed")
            {
                foreach (string playerId in wanted.Except(drawers, StringComparer.Ordinal))
                {
                    Follow(playerId);
                }
            }
            drawers.Clear();
            drawers.AddRange(wanted);
            if (publish)
            {
                Publish();
            }
        }

        // Paints the ink that arrived since the last tick, or repaints everything after a removal,
        // and uploads the texture when it changed, at most 30 times a second. Does nothing while no
        // round is up.
        public void Tick()
        {
            if (!IsUp)
            {
                return;
            }
            if (repaint)
            {
                // A full repaint already contains every pending ink, so those are dropped instead
                // of being painted twice.
                repaint = false;
                inks.Clear();
                raster.Repaint(ledger.StrokesInOrder());
            }
            else
            {
                foreach (GroupDrawingInk ink in inks)
                {
                    raster.Paint(ink);
                }
                inks.Clear();
            }
            float now = clock();
            // Painting runs every tick, but the upload to the texture is limited to one per
            // UploadIntervalSeconds; lastUpload starts at negative infinity so the first upload is
            // never held back.
            if (raster.Dirty && now - lastUpload >= UploadIntervalSeconds)
            {
                Upload();
                lastUpload = now;
            }
        }

        public List<GroupDrawingPen> RecentPens(float withinSeconds)
        {
            float now = clock();
            // The time in At is the injected clock's, so withinSeconds is measured with the same
            // clock.
            return pens.Values.Where(pen => now - pen.At <= withinSeconds).ToList();
        }

        // The canvas as a PNG: pending ink is painted first, then a copy of the pixels is encoded
        // off the main thread.
        public Task<byte[]> EncodePngAsync()
        {
            if (raster == null)
            {
                return Task.FromResult<byte[]>(null);
            }
            // Paints pending ink so the picture matches what was received, even if no tick has run
            // since.
            Tick();
            // Copied so the background encode never sees pixels painted by later ticks.
            Color32[] snapshot = (Color32[])raster.Pixels.Clone();
            return Task.Run(() => ImageConversion.EncodeArrayToPNG(
                snapshot,
                UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                CanvasPixels, CanvasPixels));
        }

        // Stops following, removes the round and its submissions from the room, and drops the board
        // and texture. Safe to call with no round up.
        public void End()
        {
            if (!IsUp)
            {
                return;
            }
            StopListening();
            // Durable delivery for the removal, as for Publish, so the deletion of the round goes
            // through the same write path.
            room?.ApplyPatch(
                new Dictionary<string, object> { ["groupDrawing"] = null },
                MelsaVik.FirebaseRest.WriteDelivery.Durable);
            room?.ClearSubmissionType("groupDrawing");
            Debug.Log($"[GroupDrawingRound] Round {Id} ended");
            Id = null;
            Purpose = null;
            Status = null;
            drawers.Clear();
            pens.Clear();
            inks.Clear();
            ledger = null;
            raster = null;
            repaint = false;
            SyretecObjectUtil.DestroySafely(Texture);
            Texture = null;
        }

        public void Dispose() => End();

        internal void Receive(string playerId, Dictionary<string, object> slice)
        {
            // Slices arriving after close are ignored, which keeps the board as it was when
            // closed.
            if (ledger == null || Status == "closed")
            {
                return;
            }
            int painted = inks.Count;
            // Receiving inks alone does not paint; Tick paints them or repaints everything if this
            // flag is set.
            repaint = ledger.Read(playerId, slice, inks) || repaint;
            if (inks.Count == painted)
            {
                return;
            }
            // Only the last ink added in this read moves the pen; a read that gains no points
            // leaves the pen where it was.
            List<Vector2Int> points = inks[inks.Count - 1].Stroke.Points;
            Vector2 end = points[points.Count - 1];
            // Divided by 4096 so the position is a fraction of the board, from 0 to 1.
            pens[playerId] = new GroupDrawingPen(playerId, end / 4096f, clock());
        }

        private void Follow(string playerId)
        {
            // Follows a drawer at most once, so repeated roster changes never stack subscriptions.
            if (handlers.ContainsKey(playerId))
            {
                return;
            }
            System.Action<Dictionary<string, object>> handler = slice => Receive(playerId, slice);
            handlers[playerId] = handler;
            room?.SubscribeSubmissions("groupDrawing/" + playerId, handler);
        }

        private void Unfollow(string playerId)
        {
            if (!handlers.TryGetValue(playerId, out System.Action<Dictionary<string, object>> handler))
            {
                return;
            }
            handlers.Remove(playerId);
            room?.UnsubscribeSubmissions("groupDrawing/" + playerId, handler);
        }

        private void StopListening()
        {
            // Copied first because Unfollow removes entries from handlers.
            foreach (string playerId in handlers.Keys.ToList())
            {
                Unfollow(playerId);
            }
        }

        private void SetStatus(string status)
        {
            if (!IsUp || Status == status)
            {
                return;
            }
            Status = status;
            Publish();
        }

        // Writes the round's id, purpose, status and roster (a map of player ids) to the room.
        private void Publish()
        {
            if (room == null || !IsUp)
            {
                return;
            }
            Dictionary<string, object> roster = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (string playerId in drawers)
            {
                roster[playerId] = true;
            }
            Dictionary<string, object> round = new Dictionary<string, object>
            {
                ["id"] = Id,
                ["purpose"] = Purpose,
                ["status"] = Status,
                ["drawers"] = roster,
            };
            room.ApplyPatch(
                new Dictionary<string, object> { ["groupDrawing"] = round },
                MelsaVik.FirebaseRest.WriteDelivery.Durable);
        }

        // Copies the whole board into the texture.
        private void Upload()
        {
            // The raster's top-down rows are uploaded in the same order, no flipping.
            Texture.SetPixelData(raster.Pixels, 0);
            Texture.Apply(false);
            raster.MarkClean();
        }
    }

    // Where a drawer's pen last was, as a fraction of the board, and when.
    public readonly struct GroupDrawingPen
    {
        public readonly string PlayerId;
        public readonly Vector2 Position;
        public readonly float At;

        public GroupDrawingPen(string playerId, Vector2 position, float at)
        {
            PlayerId = playerId;
            Position = position;
            At = at;
        }
    }
}
