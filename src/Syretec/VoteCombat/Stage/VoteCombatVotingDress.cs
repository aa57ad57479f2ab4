/*
 * Toggles renderers of the room's arena dressing around a vote. Show finds the dressing under the
 * room container and calls Collect to rebuild the cached pieces whenever IsCurrent sees a
 * different root or child order. It then computes each piece's visibility and writes it to the
 * piece's renderers. Outside a vote every piece is shown. During a vote, drapes and pennants are
 * hidden, braziers are tested against the covered rects, and props are tested against the timer.
 * Fire lights are refreshed once per call when any brazier reported a change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Shows and hides the arena dressing while a vote is open. Drapes and
    /// pennants give way for the whole vote. A prop stays only if it is not a
    /// fore piece, is the first of its cluster and sits clear of the timer.
    /// Braziers are tested against the covered board areas instead, and their
    /// fires follow their visibility. Everything comes back once the vote ends.
    /// </summary>
    public sealed class VoteCombatVotingDress
    {
        private readonly HashSet<string> seen = new HashSet<string>(System.StringComparer.Ordinal);
        private readonly List<Transform> children = new List<Transform>();
        private readonly List<Piece> pieces = new List<Piece>();
        private Transform root;

        public void Show(Transform roomContainer, bool voting, IReadOnlyList<Rect> covers, Camera camera)
        {
            // With no container or no dressing child, nothing changes.
            Transform dressing = roomContainer != null ? roomContainer.Find("VoteCombatArenaDressing") : null;
            if (dressing == null)
            {
                return;
            }
            if (!IsCurrent(dressing))
            {
                Collect(dressing);
            }

            // Clearing seen on each call means the first prop of each cluster is chosen again from
            // the current child order.
            seen.Clear();
            bool fireChanged = false;
            foreach (Piece piece in pieces)
            {
                // The default hides everything during a vote; only the tests below can bring a
                // piece back.
                bool visible = !voting;
                if (piece.Brazier)
                {
                    if (voting && piece.Prop)
                    {
                        // SetFires makes the brazier's lights follow the same visibility and
                        // reports whether anything changed.
                        visible = VoteCombatArenaDressing.ClearOfTheBoard(Bounds(piece), covers, camera);
                    }
                    fireChanged |= VoteCombatArenaDressing.SetFires(piece.Fires, visible);
                }
                else if (piece.Prop)
                {
                    // Because of short-circuiting, fore props never claim a cluster. The first
                    // non-fore prop with a given cluster key is tested against the timer, and
                    // later ones with that key stay hidden.
                    if (voting && !piece.Fore && seen.Add(piece.Cluster))
                    {
                        visible = VoteCombatArenaDressing.ClearOfTheTimer(Bounds(piece), camera);
                    }
                }
                foreach (Renderer renderer in piece.Renderers)
                {
                    // enabled is written only when it differs from the target value.
                    if (renderer != null && renderer.enabled != visible)
                    {
                        renderer.enabled = visible;
                    }
                }
            }
            // Refresh the fire lights only when a brazier actually changed.
            if (fireChanged)
            {
                PaperFireLights.Refresh();
            }
        }

        // The check is the dressing's identity plus its ordered children.
        private bool IsCurrent(Transform dressing)
        {
            // The root and the children are compared by reference and in order.
            if (dressing != root || dressing.childCount != children.Count)
            {
                return false;
            }
            for (int i = 0; i < children.Count; i++)
            {
                if (dressing.GetChild(i) != children[i])
                {
                    return false;
                }
            }
            return true;
        }

        private void Collect(Transform dressing)
        {
            root = dressing;
            children.Clear();
            pieces.Clear();
            foreach (Transform child in dressing)
            {
                // Every child is recorded, including skipped ones, so IsCurrent compares the full
                // child list.
                children.Add(child);
                string name = child.name;
                // Names starting with "Dressing_" are props, and drapes and pennants are kept as
                // non-props. Any other child is ignored.
                bool prop = name.StartsWith("Dressing_", System.StringComparison.Ordinal);
                if (!prop && !name.StartsWith("VoteCombatDrape", System.StringComparison.Ordinal)
                    && !name.StartsWith("VoteCombatPennant", System.StringComparison.Ordinal))
                {
                    continue;
                }
                // The true argument includes renderers on inactive children.
                Piece piece = new Piece { Transform = child, Prop = prop, Renderers = child.GetComponentsInChildren<Renderer>(true) };
                if (prop)
                {
                    piece.Cluster = VoteCombatArenaDressing.ClusterKey(name);
                    piece.Brazier = piece.Cluster == "B_";
                    piece.Fore = name.EndsWith("_fore", System.StringComparison.Ordinal);
                    // Drawn holds the renderers that pass Draws and feeds the bounds tests.
                    // Non-prop pieces leave Drawn, Fires and Cluster unset and never reach Bounds.
                    piece.Drawn = new List<Renderer>();
                    foreach (Renderer renderer in piece.Renderers)
                    {
                        if (VoteCombatArenaDressing.Draws(renderer))
                        {
                            piece.Drawn.Add(renderer);
                        }
                    }
                    piece.Fires = piece.Brazier ? child.GetComponentsInChildren<Light>(true) : System.Array.Empty<Light>();
                }
                pieces.Add(piece);
            }
        }

        private static Bounds Bounds(Piece piece) => VoteCombatArenaDressing.DrawnBounds(piece.Transform.position, piece.Drawn, false);

        private sealed class Piece
        {
            public Transform Transform;
            public bool Prop;
            public bool Brazier;
            public bool Fore;
            public string Cluster;
            public Renderer[] Renderers;
            public List<Renderer> Drawn;
            public Light[] Fires;
        }
    }
}
