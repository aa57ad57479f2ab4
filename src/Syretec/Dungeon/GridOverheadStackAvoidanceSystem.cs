/*
 * Keeps a static registry of overhead panels and pushes their banners sideways each tick. Every
 * tick resets each panel's displacement, measures footprints along the first panel's right and up
 * axes, asks the solver for one horizontal offset per footprint and has each panel apply its
 * offset with the frame time. Panels without a footprint, or all panels while disabled, are eased
 * back to zero. Registering a panel in play mode creates the host object that calls Tick.
 */
using System.Collections.Generic;
using UnityEngine;
using Syretec.Dungeon;

namespace Syretec.Dungeon
{
    public static class GridOverheadStackAvoidanceSystem
    {
        public const float PaddingWorldUnits = 0.1f;
        /// <summary>
        /// Defaults to false, so avoidance stays off until something sets it.
        /// </summary>
        public static bool Enabled;

        private static readonly List<GridCharacterOverheadPanel> panels =
            new List<GridCharacterOverheadPanel>();
        private static readonly List<GridCharacterOverheadPanel> participants =
            new List<GridCharacterOverheadPanel>();
        private static readonly List<Rect> footprints = new List<Rect>();
        private static GridOverheadStackAvoidanceHost host;

        public static int RegisteredCount => panels.Count;

        public static void Register(GridCharacterOverheadPanel panel)
        {
            // Duplicates are ignored, so a panel is never ticked twice.
            if (panel == null || panels.Contains(panel)) return;
            panels.Add(panel);
            EnsureHost();
        }

        public static void Unregister(GridCharacterOverheadPanel panel)
        {
            panels.Remove(panel);
        }

        public static void Tick(float deltaTime)
        {
            // Destroyed panels compare equal to null and are pruned before any use.
            panels.RemoveAll(panel => panel == null);
            if (panels.Count == 0) return;
            if (!Enabled)
            {
                foreach (var panel in panels)
                {
                    panel.ResetAvoidanceDisplacement();
                    panel.ApplyAvoidanceOffset(0f, deltaTime);
                }
                return;
            }

            foreach (var panel in panels)
                panel.ResetAvoidanceDisplacement();

            // Every panel is measured in the axes of the first one, so all are treated as sharing
            // one plane.
            var plane = panels[0].transform;
            var axisX = plane.right;
            var axisY = plane.up;
            participants.Clear();
            footprints.Clear();
            foreach (var panel in panels)
            {
                if (panel.TryGetBannerFootprint(axisX, axisY, out var footprint))
                {
                    participants.Add(panel);
                    footprints.Add(footprint);
                }
                else
                {
                    panel.ApplyAvoidanceOffset(0f, deltaTime);
                }
            }
            // Offsets line up with participants because footprints were added in the same order.
            var offsets = GridOverheadStackSeparationSolver.SolveHorizontalOffsets(
                footprints, PaddingWorldUnits);
            for (var i = 0; i < participants.Count; i++)
                participants[i].ApplyAvoidanceOffset(offsets[i], deltaTime);
        }

        private static void EnsureHost()
        {
            // Outside play mode no host is made and Tick runs only when called directly; a
            // destroyed host is recreated on the next registration.
            if (!Application.isPlaying || host != null) return;
            var go = new GameObject("GridOverheadStackAvoidanceHost");
            host = go.AddComponent<GridOverheadStackAvoidanceHost>();
        }
    }
}
