using System;
using Syretec.VoteCombat.Host;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Spawns the stage's floating text: <see cref="VoteCombatHudPop"/> rises and fades
    /// above a combatant.
    ///
    /// <para>
    /// Every pop carries a <see cref="StageFloatStyle"/>. The <see cref="StageFloatStyle.Gold"/>
    /// ones are offered to the host's gold float queue first, so a loot shower of many gold
    /// pops on one enemy does not stack. Damage, heal, fizzle and blocked pops spawn directly.
    /// </para>
    /// </summary>
    public static class VoteCombatStageFloats
    {
        /// <summary>The lift of a blocked message over the shield's art top.</summary>
        public const float BlockedLift = 0.98f;

        /// <summary>
        /// The last camera supplied, used when a pop is spawned without one.
        /// </summary>
        private static Func<Camera> lastCamera;

        /// <summary>The host's framing camera, as the pop wants it.</summary>
        public static Func<Camera> CameraOf(VoteCombatStageContext context)
        {
            // The context is read each time the delegate runs, not when it is built, so a camera
            // swapped later is still picked up.
            return () => context != null && context.Camera != null ? context.Camera.Camera : null;
        }

        /// <summary>A pop's colour: the host's resting palette, not a private one.</summary>
        public static Color ColorFor(StageFloatStyle style)
        {
            switch (style)
            {
                case StageFloatStyle.Gold:
                    return VoteCombatHudStyle.Gold;
                case StageFloatStyle.Fizzled:
                    return VoteCombatHudStyle.Fizzle;
                case StageFloatStyle.Blocked:
                    return VoteCombatHudStyle.Red;
                case StageFloatStyle.Heal:
                    return VoteCombatHudStyle.HealGreen;
                default:
                    return VoteCombatHudStyle.Cream;
            }
        }

        /// <summary>Text rising and fading over a fighter, or <c>false</c> when nothing shows.</summary>
        public static bool Show(VoteCombatStageContext context, string combatantId, string text, StageFloatStyle style)
        {
            // Nothing is spawned while the stage is down or the text is empty; false tells the
            // caller no pop was made.
            if (context == null || string.IsNullOrEmpty(text) || !context.IsUp())
            {
                return false;
            }
            GridCharacterVisual visual = context.Rigs.VisualOf(combatantId);
            if (visual == null)
            {
                return false;
            }
            // Gold pops are queued so a loot shower on one enemy does not stack.
            if (style == StageFloatStyle.Gold && context.GoldFloats.TryQueue(combatantId, text, context.Clock()))
            {
                return true;
            }
            bool blocked = style == StageFloatStyle.Blocked;
            // Blocked messages sit between the enemy and the nearest raised shield; every other
            // style sits over the fighter.
            Vector3 anchor = blocked ? BlockedAnchor(visual) : AnchorOver(visual);
            ShowAt(anchor, text, style, context.FloatScale, CameraOf(context), BesideOwner(visual, style));
            return true;
        }

        /// <summary>A roll total over the dice that produced it, both drawn through the host.</summary>
        public static VoteCombatHudPop ShowDiceTotal(VoteCombatStageContext context, Vector3 over, string text,
            Sprite die, Sprite secondDie = null)
        {
            if (context == null || string.IsNullOrEmpty(text) || !context.IsUp())
            {
                return null;
            }
            Func<Camera> camera = CameraOf(context);
            // Remembered so that a later pop spawned without a camera can still face this one.
            lastCamera = camera;
            return VoteCombatHudPop.Spawn(StageFloatStyle.DiceTotal, text, over, context.FloatScale, camera, null,
                die, null, secondDie);
        }

        /// <summary>
        /// The blocked message's anchor: between the enemy and the raised shield nearest it,
        /// lifted past the taller of the enemy's and the shield bearer's heads. Falls back to
        /// <see cref="AnchorOver"/> when no shield is raised; <see cref="BlockedShield"/>
        /// records the shield used.
        /// </summary>
        public static Vector3 BlockedAnchor(GridCharacterVisual enemy)
        {
            // The search starts about chest height above the enemy's origin, not from its feet.
            Vector3 from = enemy.transform.position + Vector3.up * 0.9f;
            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (Transform shield in VoteCombatHudFx.RaisedShields)
            {
                if (shield == null)
                {
                    continue;
                }
                // Squared distance is enough to pick the nearest shield and avoids a square root.
                float d = (shield.position - from).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = shield;
                }
            }
            // Set before the fallback, so it reads null whenever no shield was found.
            BlockedShield = best;
            if (best == null)
            {
                return AnchorOver(enemy);
            }
            // At 0.75 the text sits three quarters of the way from the enemy toward the shield.
            Vector3 middle = Vector3.Lerp(from, best.position, 0.75f);
            float headTop = HeadTop(enemy);
            float lift = headTop;
            GridCharacterVisual shieldBody = best.GetComponentInParent<GridCharacterVisual>();
            if (shieldBody != null)
            {
                lift = Mathf.Max(lift, HeadTop(shieldBody));
            }
            // Placed 0.2 in front of whichever is nearer in z, the enemy or the shield, so the
            // text is not hidden behind either.
            return new Vector3(middle.x, lift + BlockedLift, Mathf.Min(from.z, best.position.z) - 0.2f);
        }

        /// <summary>The shield the blocked message clears, or <c>null</c> when it used the heart line.</summary>
        public static Transform BlockedShield { get; private set; }

        /// <summary>The fighter's head-top line, measured from the portrait and clamped sane.</summary>
        private static float HeadTop(GridCharacterVisual body)
        {
            float through = body.transform.position.y;
            float art;
            if (!VoteCombatOverheadLift.TryMeasureArtTop(body.Representation, out art))
            {
                // With no measurable art top, the head line is taken as 1.3 above the origin.
                return through + 1.3f;
            }
            // The measured top is kept between 0.8 and 2.6 above the origin, so art with an odd
            // bound cannot throw the text off screen or down into the body.
            return Mathf.Clamp(art, through + 0.8f, through + 2.6f);
        }

        /// <summary>
        /// The headline rides just above the heart when the heart is showing the fighter,
        /// otherwise just above the health bar's real corners. Stretchy or not, the bar's
        /// corners are where its art sits.
        /// </summary>
        public static Vector3 AnchorOver(GridCharacterVisual visual)
        {
            VoteCombatHeart heart = VoteCombatHeart.Of(visual);
            // A heart with zero alpha is treated as absent and the health bar is used instead.
            if (heart != null && heart.Alpha > 0f)
            {
                return heart.PopAnchor();
            }
            Vector3 fallback = visual.FloatingTextPosition;
            HealthBarUI bar = visual.OverheadPanel != null ? visual.OverheadPanel.HealthBar : null;
            // Only a RectTransform bar has world corners to read; otherwise the visual's own
            // floating text point is used.
            if (bar == null || !bar.IsShowing || !(bar.transform is RectTransform rect))
            {
                return fallback;
            }
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // The highest of all four corners is taken, so a rotated or stretched bar still gives
            // its true top edge.
            float barTop = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y), Mathf.Max(corners[2].y, corners[3].y));
            Vector3 mid = (corners[0] + corners[2]) * 0.5f;
            // The text never goes below the visual's own floating point, even when the bar sits
            // lower.
            return new Vector3(mid.x, Mathf.Max(fallback.y, barTop + AboveBarGap), mid.z);
        }

        /// <summary>
        /// Text rising and fading at a world point, for anchors other than a body.
        /// Returns <c>null</c> when the message is empty.
        /// </summary>
        public static VoteCombatHudPop ShowAt(Vector3 worldPosition, string text, StageFloatStyle style,
            float scale = 1f, Func<Camera> camera = null, VoteCombatHeart owner = null)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            if (camera != null)
            {
                // Only a supplied camera replaces the remembered one; a null argument keeps the
                // last camera.
                lastCamera = camera;
            }
            // Scale is clamped to 0.1 to 1, so a pop is never drawn larger than its base size.
            return VoteCombatHudPop.Spawn(style, text, worldPosition, Mathf.Clamp(scale, 0.1f, 1f),
                camera ?? lastCamera, null, null, owner, null);
        }

        /// <summary>The body's heart when it is showing, for a pop that should move the number it changed.</summary>
        public static VoteCombatHeart BesideOwner(GridCharacterVisual visual, StageFloatStyle style)
        {
            // Only gold, damage and heal pops are tied to the heart; every other style spawns
            // free.
            switch (style)
            {
                case StageFloatStyle.Gold:
                case StageFloatStyle.Damage:
                case StageFloatStyle.Heal:
                    break;
                default:
                    return null;
            }
            VoteCombatHeart heart = VoteCombatHeart.Of(visual);
            return heart != null && heart.Alpha > 0f ? heart : null;
        }

        /// <summary>
        /// How far above the laid-on health bar's raw corner a number sits.
        /// </summary>
        public const float AboveBarGap = 0.35f;
    }
}
