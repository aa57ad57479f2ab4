using Spine;
using Spine.Unity;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Where a slot's attachment draws, in its SkeletonGraphic's own space. Region and mesh
    /// attachments are measured by their world vertices.
    /// </summary>
    public static class SpineSlotBounds
    {
        /// <summary>
        /// True when the slot draws an attachment this can measure, with the bounds in the
        /// graphic's space - mesh scale applied, mesh offset folded in. buffer grows to however
        /// many world floats the attachment needs and is kept across calls.
        /// </summary>
        public static bool TryGet(SkeletonGraphic graphic, Slot slot, ref float[] buffer, out Rect inGraphicSpace)
        {
            inGraphicSpace = default;

            int floats;
            float left, bottom, right, top;

            switch (slot.Attachment)
            {
                case RegionAttachment region:
                    floats = 8;

                    if (buffer == null || buffer.Length < floats)
                    {
                        buffer = new float[floats];
                    }

                    // Eight floats: four corners, x and y each, stride 2.
                    region.ComputeWorldVertices(slot, buffer, 0, 2);
                    break;

                // A mesh with no world vertices falls to the default and is reported as not
                // measurable.
                case MeshAttachment mesh when mesh.WorldVerticesLength > 0:
                    floats = mesh.WorldVerticesLength;

                    if (buffer == null || buffer.Length < floats)
                    {
                        buffer = new float[floats];
                    }

                    mesh.ComputeWorldVertices(slot, 0, floats, buffer, 0, 2);
                    break;

                default:
                    return false;
            }

            // The skeleton's units into the graphic's: MeshScale, then MeshOffset.
            float scale = graphic.MeshScale;
            Vector2 origin = graphic.MeshOffset;

            // Seeded with extremes so the first vertex sets every edge.
            left = bottom = float.MaxValue;
            right = top = float.MinValue;

            // The upper bound keeps an odd float count from reading past the last pair.
            for (int i = 0; i + 1 < floats; i += 2)
            {
                // The buffer may be longer than this attachment needs; only the first floats
                // values are read.
                float x = buffer[i] * scale + origin.x;
                float y = buffer[i + 1] * scale + origin.y;
                left = Mathf.Min(left, x);
                right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y);
                top = Mathf.Max(top, y);
            }

            inGraphicSpace = Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }
    }
}
