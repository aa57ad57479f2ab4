/*
 * Creates, replaces and removes the character rigs that stand for combatants on the combat grid,
 * and records each one in the stage registry. Spawn always tears down any earlier rig for the same
 * id first and builds the visual through the grid. It then dresses the visual either as a ghost or
 * as a living body with outline, stats, overhead stack, shadow, rim and heart. The spawner's own
 * map from id to visual, and its set of enemy ids, decide whether the grid despawns a rig as a
 * room visual or a player visual. Pin state lives in the registry, so it outlasts a respawn
 * through SwapForm.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    public sealed class VoteCombatRigSpawner
    {
        /// <summary>Strength of the ground contact shadow under a ghost.</summary>
        public const float GhostShadowStrength = 0.5f;

        /// <summary>Lineup size from which a side's bodies are drawn smaller.</summary>
        public const int CrowdedSideCount = 7;

        /// <summary>Art-layer scale for bodies on a crowded side, applied at
        /// spawn.</summary>
        public const float CrowdedArtScale = 0.9f;

        private readonly VoteCombatStageContext context;
        private readonly Func<Camera> stageCamera;
        /// <summary>
        /// Rigs this spawner created, by combatant id; DestroyRig removes entries.
        /// </summary>
        private readonly Dictionary<string, GridCharacterVisual> visuals = new Dictionary<string, GridCharacterVisual>(StringComparer.Ordinal);
        /// <summary>
        /// Ids spawned as enemies; DestroyRig uses membership to choose the grid's room-visual path
        /// over the player-visual path.
        /// </summary>
        private readonly HashSet<string> roomScoped = new HashSet<string>(StringComparer.Ordinal);

        public VoteCombatRigSpawner(VoteCombatStageContext context)
        {
            this.context = context;
            // The lambda reads context.Camera on each call, so anything holding it sees whatever
            // camera the context has at that moment.
            stageCamera = () => context.Camera != null ? context.Camera.Camera : null;
        }

        public GridCharacterVisual VisualOf(string combatantId)
        {
            // A destroyed Unity component compares equal to null, so a rig destroyed elsewhere
            // also reads as absent.
            if (string.IsNullOrEmpty(combatantId)
                || !visuals.TryGetValue(combatantId, out var visual)
                || visual == null)
            {
                return null;
            }
            return visual;
        }

        public List<GridCharacterVisual> AllVisuals()
        {
            // Returns a new list, so callers may spawn or despawn while iterating it; destroyed
            // rigs are skipped.
            var list = new List<GridCharacterVisual>();
            foreach (var kv in visuals)
            {
                if (kv.Value != null)
                {
                    list.Add(kv.Value);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns false without touching the registry when the combatant has no id or there is no
        /// grid; a failed grid spawn also drops the registry entry.
        /// </summary>
        public bool Spawn(StageCombatant combatant, (int x, int y) mark, bool asGhost, string ghostColor, Texture2D drawing = null)
        {
            if (combatant == null || string.IsNullOrEmpty(combatant.Id))
            {
                return false;
            }
            var grid = context.Grid;
            if (grid == null)
            {
                return false;
            }
            // Spawning an id that already has a rig replaces it; the registry entry is left for
            // the Put at the end to overwrite.
            DestroyRig(combatant.Id);

            var resolvedCharacter = asGhost ? CharacterId.Ghost : ParseCharacter(combatant);
            var isEnemy = combatant.Side == CombatSide.Enemy;
            // Equipment goes only to living humans and is copied into a new dictionary; an
            // authored look goes only to living non-humans.
            var equipment = !asGhost && combatant.IsHuman && combatant.EquipmentByPlacement != null
                ? new PlayerEquipment(new Dictionary<string, string>(combatant.EquipmentByPlacement))
                : null;
            var look = !asGhost && !combatant.IsHuman ? CombatantCatalog.GetAuthoredLookForCombatant(combatant.CatalogId) : null;
            var cell = VoteCombatArenaLayout.CellUnder(mark, context.ArenaHeight);
            var visual = grid.CharacterVisuals.SpawnCharacterVisual(
                GridPrefabService.Instance,
                combatant.Id,
                resolvedCharacter,
                cell.Item1,
                cell.Item2,
                isEnemy,
                equipment,
                look,
                VoteCombatArenaLayout.FacingFor(combatant.Side));
            if (visual == null)
            {
                // The old rig was already destroyed above, so the registry entry is dropped as
                // well and does not point at nothing.
                context.Registry.Remove(combatant.Id);
                return false;
            }
            grid.CharacterVisuals.SetEntityVisualFootprint(combatant.Id, 1, 1);
            // The seat position is set after the grid placed the visual at its cell, so the seat
            // wins.
            visual.SetWorldPosition(context.SeatToWorld(mark));
            visuals[combatant.Id] = visual;
            if (isEnemy)
            {
                roomScoped.Add(combatant.Id);
            }
            else
            {
                roomScoped.Remove(combatant.Id);
            }
            // Records whether a drawn sprite was applied; it later decides facing and is stored in
            // the registry.
            var drawn = false;

            if (asGhost)
            {
                DressAsGhost(visual, ghostColor ?? combatant.GhostColor);
                var standee = VoteCombatArenaStandeeRim.Attach(visual);
                if (standee != null)
                {
                    // Ghosts draw without a rim.
                    standee.Ghostly = true;
                    standee.ForceRim = false;
                    standee.Rimless = true;
                    standee.ArtScale = ArtScaleFor(combatant.Side);
                }
                // The ghost shadow passes only a strength, half of full.
                VoteCombatArenaStandee.GroundContactShadow(visual, GhostShadowStrength);
            }
            else
            {
                // Humans wear a white outline; everyone else none.
                VoteCombatGhostLook.Remove(visual);
                visual.SetCharacterOutline(combatant.IsHuman ? Color.white : Color.clear);
                if (drawing != null)
                {
                    drawn = visual.ApplyDrawnSprite(drawing);
                }
                // Stats are bound only when the stats source knows this id; DestroyRig unbinds
                // them again.
                if (context.Stats != null && context.Stats.HasEntity(combatant.Id))
                {
                    visual.BindStats(context.Stats);
                }

                // Every living rig starts with its overhead stack pinned.
                PinBar(visual, true);

                // Hovering and four-legged bodies cast their own shadow shapes.
                if (VoteCombatArenaStandee.Hovers(combatant.CharacterId))
                {
                    VoteCombatArenaStandee.GroundContactShadow(visual, 0.85f, 0.85f);
                }
                else if (VoteCombatArenaStandee.FourLegged(combatant.CharacterId))
                {
                    VoteCombatArenaStandee.GroundContactShadow(visual, 1f, 1.25f);
                }
                else
                {
                    VoteCombatArenaStandee.GroundContactShadow(visual);
                }

                var standee = VoteCombatArenaStandeeRim.Attach(visual);
                if (standee != null)
                {
                    standee.Ghostly = false;
                    standee.Rimless = false;
                    // Non-human enemies always get the rim.
                    standee.ForceRim = isEnemy && !combatant.IsHuman;
                    standee.ArtScale = ArtScaleFor(combatant.Side);
                    standee.FootDrop = VoteCombatArenaStandee.FootDropFor(combatant.CharacterId);
                }

                // The heart gets the camera getter rather than a camera, so it follows later
                // camera changes.
                VoteCombatHeart.Attach(visual, combatant.Side,
                    VoteCombatStageContext.IsSpeciesSized(combatant),
                    VoteCombatUiKitService.Instance.Cached,
                    stageCamera);
                context.Cast.Decorate(visual);
            }

            // Living rigs gain a lift component if they lack one; a ghost's existing lift is
            // re-initialized with no visual, and a ghost without one gets none.
            var lift = visual.GetComponent<VoteCombatOverheadLift>();
            var pinned = !asGhost;
            if (pinned && lift == null)
            {
                lift = visual.gameObject.AddComponent<VoteCombatOverheadLift>();
            }
            if (lift != null)
            {
                lift.Initialize(pinned ? visual : null, VoteCombatStageContext.IsSpeciesSized(combatant));
            }

            // A drawn sprite keeps its own facing; otherwise enemies face left and every other
            // side right, by aiming at a point one unit to that side.
            if (!drawn)
            {
                visual.SetFacingDirectionTowardsTargetPosition(
                    visual.transform.position + (combatant.Side == CombatSide.Enemy ? Vector3.left : Vector3.right));
            }
            // The ghost colour is recorded as passed, which may be null; SwapForm then falls back
            // to the combatant's own colour.
            context.Registry.Put(combatant, mark, asGhost, ghostColor, drawn);
            return true;
        }

        /// <summary>Art-layer scale for a body on this side: a side with at
        /// least CrowdedSideCount bodies gets the shared shrink.</summary>
        public float ArtScaleFor(CombatSide side)
        {
            // Counts the side's lineup at call time: with CrowdedSideCount 7, a side of 7 gives
            // 0.9 and a side of 6 gives 1. Rigs already standing keep the scale they were given
            // when spawned.
            return context.Registry.LineupOf(side).Count >= CrowdedSideCount
                ? CrowdedArtScale : 1f;
        }

        /// <summary>
        /// Rebuilds a combatant's rig as a ghost or a living body at its recorded seat, keeping its
        /// ghost colour and its pin state.
        /// </summary>
        public bool SwapForm(string combatantId, bool toGhost, string ghostColor)
        {
            // Both the combatant and its seat come from the registry, so an id with no registry
            // entry returns false.
            var combatant = context.Registry.CombatantOf(combatantId);
            var mark = context.Registry.MarkOf(combatantId);
            if (combatant == null || mark == null)
            {
                return false;
            }
            // A ghost colour already bound to the combatant is kept when none
            // is given.
            var bound = ghostColor ?? context.Registry.GhostColorOf(combatantId) ?? combatant.GhostColor;
            // The respawn carries the pinned flag its predecessor wore.
            var pinned = context.Registry.IsPinned(combatantId);
            // Spawn destroys the old rig and calls Registry.Put again; the colour and pin state
            // above are read before that.
            if (!Spawn(combatant, mark.Value, toGhost, bound))
            {
                return false;
            }
            // Spawn pins a living rig's bar; undo that for one that was not pinned.
            if (!toGhost && !pinned)
            {
                SetPinned(combatantId, false);
            }
            return true;
        }

        public void Despawn(string combatantId)
        {
            // Unlike DestroyRig alone, this also drops the registry entry.
            DestroyRig(combatantId);
            context.Registry.Remove(combatantId);
        }

        public void DespawnAll()
        {
            // Keys are copied first because DestroyRig removes entries from visuals while the loop
            // runs.
            foreach (var id in new List<string>(visuals.Keys))
            {
                DestroyRig(id);
            }
            visuals.Clear();
            roomScoped.Clear();
            // The registry and the floor sparkles are cleared as well, so the stage holds no
            // combatants afterwards.
            context.Registry.Clear();
            context.ClearFloorSparkles();
        }

        public void SetPinned(string combatantId, bool pinned)
        {
            // The flag is stored even when there is no living rig, so a later SwapForm to a living
            // form restores it.
            context.Registry.SetPinned(combatantId, pinned);
            var visual = VisualOf(combatantId);
            if (visual == null || context.Registry.IsGhost(combatantId))
            {
                return;
            }
            PinBar(visual, pinned);
        }

        /// <summary>Hover show/hide: the stack shows only while shown and the
        /// rig is pinned.</summary>
        public void ShowBar(string combatantId, bool shown)
        {
            var visual = VisualOf(combatantId);
            if (visual == null || context.Registry.IsGhost(combatantId))
            {
                return;
            }
            // Hiding always unpins the visual but leaves the registry flag, so showing again
            // restores the pin.
            PinBar(visual, shown && context.Registry.IsPinned(combatantId));
        }

        /// <summary>Sets one rig's overhead stack pinned or not; the panel's
        /// own health bar stays hidden.</summary>
        private static void PinBar(GridCharacterVisual visual, bool pinned)
        {
            // Rigs without an overhead panel are left alone.
            var panel = visual.OverheadPanel;
            if (panel == null)
            {
                return;
            }
            VoteCombatOverheadStack.On(panel).SetPinned(pinned);
            if (pinned)
            {
                // A pinned stack draws on top of other world UI.
                Dungeon.WorldUIAlwaysOnTop.Apply(panel.gameObject);
            }
            var hpBar = panel.HealthBar;
            if (hpBar != null)
            {
                // The panel's health bar is hidden on every call, pinned or not; the always-on-top
                // setting is applied when pinning and not removed when unpinning.
                hpBar.SetDrawn(false);
            }
        }

        public void Recolor(string combatantId, string ghostColor)
        {
            var visual = VisualOf(combatantId);
            // Living rigs and unknown ids are ignored.
            if (visual == null || !context.Registry.IsGhost(combatantId))
            {
                return;
            }
            ApplyGhostSkin(visual, ghostColor);
        }

        private void DressAsGhost(GridCharacterVisual visual, string ghostColor)
        {
            // No tint, no outline: the ghost look comes from its skin.
            ApplyGhostSkin(visual, ghostColor);
            visual.SetCharacterOutline(Color.clear);
            VoteCombatGhostLook.Apply(visual, stageCamera);

            // Ghosts carry no pinned stack.
            VoteCombatOverheadStack.On(visual.OverheadPanel)?.SetPinned(false);
        }

        private static void ApplyGhostSkin(GridCharacterVisual visual, string ghostColor)
        {
            // A colour with no matching skin name leaves the current skin; only Spine UI
            // representations change skin.
            var skin = GhostColorResolver.SkinNameFor(ghostColor);
            if (skin == null)
            {
                return;
            }
            if (visual.Representation is SpineUICharacterRepresentation spine)
            {
                spine.UpdateSpineSkin(new List<string> { skin });
            }
        }

        /// <summary>
        /// Tears down one rig without touching the registry; an id with no rig still goes through
        /// the grid check and the footprint reset.
        /// </summary>
        private void DestroyRig(string combatantId)
        {
            if (string.IsNullOrEmpty(combatantId))
            {
                return;
            }
            var grid = context.Grid;
            // Removing the id from roomScoped both reports which grid path applies and clears the
            // mark.
            var onGrid = roomScoped.Remove(combatantId);
            visuals.TryGetValue(combatantId, out var mine);
            visuals.Remove(combatantId);
            if (mine != null)
            {
                // Stop observing stats before the rig goes.
                mine.UnbindStats();
                // The heart is destroyed through its own game object, before the visual itself is
                // handled.
                var heart = VoteCombatHeart.Of(mine);
                if (heart != null)
                {
                    SyretecObjectUtil.DestroySafely(heart.gameObject);
                }
            }
            // The grid despawns the visuals it holds; anything else is
            // destroyed here.
            if (grid != null
                && (onGrid
                    ? grid.CharacterVisuals.TryGetRoomCharacterVisual(combatantId, out _)
                    : grid.CharacterVisuals.TryGetPlayerVisual(combatantId, out _)))
            {
                if (onGrid)
                {
                    grid.CharacterVisuals.DespawnRoomCharacterVisual(combatantId);
                }
                else
                {
                    grid.CharacterVisuals.DespawnPlayerVisual(combatantId);
                }
            }
            else if (mine != null)
            {
                SyretecObjectUtil.DestroySafely(mine.gameObject);
            }
            if (grid != null)
            {
                // The footprint is reset to 1 by 1 even after the visual is gone.
                grid.CharacterVisuals.SetEntityVisualFootprint(combatantId, 1, 1);
            }
        }

        /// <summary>Parses the combatant's CharacterId; an unusable id degrades
        /// to a per-side stand-in.</summary>
        private static CharacterId ParseCharacter(StageCombatant combatant)
        {
            // Parsing ignores case, and None counts as unusable; any side other than Enemy falls
            // back to Fighter.
            if (!string.IsNullOrEmpty(combatant.CharacterId)
                && Enum.TryParse<CharacterId>(combatant.CharacterId, true, out var parsed)
                && parsed != CharacterId.None)
            {
                return parsed;
            }
            Debug.LogWarning($"[VoteCombatStage] '{combatant.Id}' has no usable CharacterId ('{combatant.CharacterId}'); using a stand-in rig");
            return combatant.Side == CombatSide.Enemy ? CharacterId.Skeleton : CharacterId.Fighter;
        }
    }
}
