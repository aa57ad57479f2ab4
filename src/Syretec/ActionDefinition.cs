using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Serializable action definition: shop cost, grid targeting, rest tier, quest metadata and steps.
    /// </summary>
    [System.Serializable]
    public class ActionDefinition
    {
        public string id;
        public string label;
        public string description;
        public int baseSpeed;
        public string iconType;
        
        /// <summary>
        /// Pip cost to buy this action in the pre-battle shop; read through <see cref="PickCost"/>, which never
        /// goes below 1.
        /// </summary>
        public int pickCost = 1;

        /// <summary>Grid reach in cells — 1 is an adjacent strike, 2+ is ranged.</summary>
        public int gridRange = 1;

        /// <summary>Shape of the grid reach; one of the <c>RangeShape*</c> constants.</summary>
        public string gridRangeShape;

        /// <summary>Uses per encounter.</summary>
        public int uses = 1;

        /// <summary>Area-of-effect radius in cells around the primary target. 0 is a single-cell action.</summary>
        public int gridAoeRadius = 0;

        /// <summary>Cells a hit target is pushed.</summary>
        public int gridPushCells;

        /// <summary>Destroys grid objects within the action's range.</summary>
        public bool gridDestroysObjects;

        /// <summary>
        /// Rest tier: "nap" / "camp" / null = at-will (see <see cref="RestTierOrDefault"/>).
        /// </summary>
        public string restTier;

        /// <summary>
        /// Grid object this action places; null when it places none.
        /// </summary>
        public string placesObject;

        /// <summary>
        /// Grid effect name of a placement action (e.g. "OtterSoft"). Null for an ordinary placement.
        /// </summary>
        public string gridEffect;

        /// <summary>
        /// Movement sequence this action runs; null when it isn't a movement action.
        /// </summary>
        public string gridMovement;

        /// <summary>
        /// Marks a universal action, a flag rather than a power tier.
        /// </summary>
        public bool universal;

        /// <summary>
        /// Uses of a quest ability: 0 = not a quest ability; negative = unlimited (see <see cref="UnlimitedQuestUses"/>).
        /// </summary>
        public const int UnlimitedQuestUses = -1;
        public int questUses;

        /// <summary>
        /// Displayed highlight tone of a quest ability.
        /// </summary>
        public string questColor;

        /// <summary>
        /// Displayed magnitude/direction of a quest ability's effect (e.g. "+1", "-1").
        /// </summary>
        public string questEffect;

        public List<ActionStep> steps;
        
        /// <summary>
        /// A stored cost of 0 or less still costs 1 pip.
        /// </summary>
        public int PickCost => Math.Max(1, pickCost);

        /// <summary>
        /// True for a quest answer ability (nonzero <see cref="questUses"/>).
        /// </summary>
        public bool IsAnswerAbility => questUses != 0;

        /// <summary>
        /// Quest ability with unlimited uses. Negative <see cref="questUses"/> is the encoding of unlimited.
        /// </summary>
        public bool HasUnlimitedQuestUses => questUses < 0;

        /// <summary>
        /// Any value other than "nap" or "camp", including null, counts as at-will.
        /// </summary>
        public string RestTierOrDefault => restTier == "nap" || restTier == "camp" ? restTier : "atWill";

        public bool IsLimitedUse => RestTierOrDefault != "atWill";

        /// <summary>
        /// True when any non-heal step has power or a scaling stat — the attack/strike actions.
        /// </summary>
        public bool IsDamaging()
        {
            // Null steps are treated as an empty list, so the action is neither damaging nor
            // healing.
            foreach (ActionStep step in steps ?? new List<ActionStep>())
            {
                if (step == null || step.isHeal) continue;
                // A step with only a scaling stat and zero power still counts as damaging.
                if (step.power > 0 || step.GetScalingStat() != null) return true;
            }
            return false;
        }

        /// <summary>True when any heal step (<see cref="ActionStep.isHeal"/>) has power or a scaling stat.</summary>
        public bool IsHealing()
        {
            foreach (ActionStep step in steps ?? new List<ActionStep>())
            {
                if (step == null || !step.isHeal) continue;
                if (step.power > 0 || step.GetScalingStat() != null) return true;
            }
            return false;
        }
        
        // True when any step can target a dead ally.
        public bool TargetsDeadAllies()
        {
            foreach (ActionStep step in steps ?? new List<ActionStep>())
                if (step != null && step.CanTargetDead()) return true;
            return false;
        }

        /// <summary>
        /// True when the footprint covers more than a single cell — a nonzero <see cref="gridAoeRadius"/> or an
        /// area shape.
        /// </summary>
        public bool HasAreaFootprint =>
            gridAoeRadius > 0
            || ActionDefinition.ShapeFrontArc.Equals(gridAoeShape, StringComparison.Ordinal)
            || ActionDefinition.ShapeAroundSelf.Equals(gridAoeShape, StringComparison.Ordinal);

        public const string RangeShapeOrthogonal = "orthogonal";

        public const string RangeShapeDiagonal = "diagonal";

        public const string RangeShapeStar     = "star";

        public const string RangeShapeRow      = "row";

        public const string RangeShapeColumn   = "column";


        /// <summary>Area footprint shape; <see cref="ShapeFrontArc"/> or <see cref="ShapeAroundSelf"/>.</summary>
        public string gridAoeShape;

        /// <summary>Forward-arc footprint shape.</summary>
        public const string ShapeFrontArc = "frontArc";

        /// <summary>Footprint around the actor's own cell.</summary>
        public const string ShapeAroundSelf = "aroundSelf";
    }
}
