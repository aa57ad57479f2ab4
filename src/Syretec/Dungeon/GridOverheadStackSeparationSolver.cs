/*
 * Finds horizontal offsets that push apart rectangles overlapping on both axes; heights never
 * move. Each pass merges overlapping footprints into components, then lays every component of two
 * or more side by side in center-x order at the spots closest to their desired centers. Passes
 * stop once nothing merges and no offset moves by more than the epsilon, or after count + 1
 * passes. Offsets are returned in input order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    public static class GridOverheadStackSeparationSolver
    {
        /// <summary>
        /// Offset changes no larger than this do not count as movement, so float noise cannot keep
        /// passes running.
        /// </summary>
        private const float OffsetChangeEpsilon = 0.0001f;

        public static float[] SolveHorizontalOffsets(
            IReadOnlyList<Rect> footprints,
            float padding)
        {
            // A null list gives an empty array; fewer than two footprints give all-zero offsets.
            var count = footprints != null ? footprints.Count : 0;
            var offsets = new float[count];
            if (count < 2) return offsets;

            var componentIds = new int[count];
            for (var i = 0; i < count; i++) componentIds[i] = i;

            // The loop runs at most count + 1 passes even if offsets keep changing.
            var passLimit = count;
            for (var pass = 0; pass <= passLimit; pass++)
            {
                var mergedOverlap = MergeOverlappingComponents(
                    footprints, offsets, componentIds, padding);
                var movedComponent = false;
                foreach (var component in GroupByComponent(componentIds))
                {
                    if (component.Count < 2) continue;
                    movedComponent |= LegalizeComponent(
                        footprints, offsets, component, padding);
                }
                if (!mergedOverlap && !movedComponent) break;
            }
            return offsets;
        }

        private static bool Overlaps(
            Rect a,
            float offsetA,
            Rect b,
            float offsetB,
            float padding)
        {
            // Padding applies only horizontally and equality counts as separated; with a.xMax 1,
            // b.xMin 1.05 and padding 0.1, 1.05 < 1.1, so the pair is not separated in x.
            var separatedX = a.xMin + offsetA >= b.xMax + offsetB + padding ||
                b.xMin + offsetB >= a.xMax + offsetA + padding;
            // Vertical separation uses the raw rects; sharing only an edge counts as separated.
            var separatedY = a.yMin >= b.yMax || b.yMin >= a.yMax;
            return !(separatedX || separatedY);
        }

        // Footprints keep their heights and only move horizontally. Footprints
        // that overlap at their current offsets are merged into one component.
        private static bool MergeOverlappingComponents(
            IReadOnlyList<Rect> footprints,
            float[] offsets,
            int[] componentIds,
            float padding)
        {
            var count = footprints.Count;
            var changed = false;
            for (var i = 0; i < count; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    // Pairs already in one component are skipped, so each merge joins two distinct
                    // components.
                    if (componentIds[i] == componentIds[j]) continue;
                    if (!Overlaps(
                        footprints[i],
                        offsets[i],
                        footprints[j],
                        offsets[j],
                        padding)) continue;

                    // Keep the component id of the earlier footprint. The merged
                    // component is then legalized as one interval below.
                    var oldId = componentIds[j];
                    var targetId = componentIds[i];
                    // Every member of j's component takes i's id, not just j, so the whole group
                    // joins.
                    for (var k = 0; k < count; k++)
                    {
                        if (componentIds[k] == oldId) componentIds[k] = targetId;
                    }
                    changed = true;
                }
            }
            return changed;
        }

        private static List<List<int>> GroupByComponent(int[] componentIds)
        {
            // Groups come out ordered by the first index that carries each id.
            var byId = new Dictionary<int, List<int>>();
            var groups = new List<List<int>>();
            for (var i = 0; i < componentIds.Length; i++)
            {
                if (!byId.TryGetValue(componentIds[i], out var component))
                {
                    component = new List<int>();
                    byId[componentIds[i]] = component;
                    groups.Add(component);
                }
                component.Add(i);
            }
            return groups;
        }

        private static bool LegalizeComponent(
            IReadOnlyList<Rect> footprints,
            float[] offsets,
            List<int> component,
            float padding)
        {
            // Members are ordered by desired center x, ties by index, so the layout order is
            // deterministic.
            component.Sort((a, b) =>
            {
                var comparison = footprints[a].center.x.CompareTo(footprints[b].center.x);
                return comparison != 0 ? comparison : a.CompareTo(b);
            });
            var size = component.Count;
            var desiredX = new float[size];
            var width = new float[size];
            for (var i = 0; i < size; i++)
            {
                desiredX[i] = footprints[component[i]].center.x;
                // Padding is added to each width, so neighbours placed edge to edge end up exactly
                // padding apart, which Overlaps treats as separated.
                width[i] = footprints[component[i]].width + padding;
            }

            // Pool Adjacent Violators on desired left edges over the expanded
            // footprints. componentStarts[block] + componentLengths[block]
            // delimits the sorted blocks; only the final block is compared
            // against its predecessor while appending.
            var componentStarts = new List<int>();
            var componentLengths = new List<int>();
            var componentWidths = new List<float>();
            var targetSums = new List<float>();
            for (var i = 0; i < size; i++)
            {
                componentStarts.Add(i);
                componentLengths.Add(1);
                componentWidths.Add(width[i]);
                // A new block holds the desired left edge of its member.
                targetSums.Add(desiredX[i] - width[i] * 0.5f);
                while (componentStarts.Count > 1)
                {
                    var last = componentStarts.Count - 1;
                    var previous = last - 1;
                    // Dividing by the length gives the block's mean desired start, the
                    // least-squares choice of start for members packed from it.
                    var previousCenter = targetSums[previous] / componentLengths[previous];
                    var lastCenter = targetSums[last] / componentLengths[last];
                    // Blocks that already do not overlap stop the merging.
                    if (previousCenter + componentWidths[previous] <= lastCenter) break;
                    // Each member of the last block sits one previous-block width past the merged
                    // start, so that width is subtracted per member; with unit widths, padding 0
                    // and centers 0 and 0.4, left edges -0.5 and -0.1 merge to sum -1.6, so the
                    // start is -0.8.
                    targetSums[previous] += targetSums[last] - componentLengths[last] * componentWidths[previous];
                    componentLengths[previous] += componentLengths[last];
                    componentWidths[previous] += componentWidths[last];
                    componentStarts.RemoveAt(last);
                    componentLengths.RemoveAt(last);
                    componentWidths.RemoveAt(last);
                    targetSums.RemoveAt(last);
                }
            }

            var changed = false;
            for (var block = 0; block < componentStarts.Count; block++)
            {
                var blockCenter = targetSums[block] / componentLengths[block];
                var leftEdge = 0f;
                for (var i = componentStarts[block]; i < componentStarts[block] + componentLengths[block]; i++)
                {
                    // Packed center = block start + widths before it + half its own width; in the
                    // example the centers become -0.3 and 0.7, giving offsets -0.3 and 0.3.
                    var legalCenter = blockCenter + leftEdge + width[i] * 0.5f;
                    var globalIndex = component[i];
                    var proposed = legalCenter - desiredX[i];
                    // Only changes above the epsilon report movement, although the new offset is
                    // always stored.
                    if (Mathf.Abs(proposed - offsets[globalIndex]) > OffsetChangeEpsilon)
                        changed = true;
                    offsets[globalIndex] = proposed;
                    leftEdge += width[i];
                }
            }
            return changed;
        }
    }
}
