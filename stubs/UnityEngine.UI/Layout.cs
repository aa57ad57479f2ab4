// Stand-in for uGUI's auto layout (UnityEngine.UI): layout interfaces, layout groups, LayoutElement, fitters, LayoutRebuilder and LayoutUtility.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    /// <summary>Reads a rect's min/preferred/flexible sizes from its layout elements (highest priority wins, ties take the largest).</summary>
    public static partial class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            ILayoutElement source;
            return GetLayoutProperty(rect, property, defaultValue, out source);
        }

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement layoutComp)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = layoutComp.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(layoutComp);
                if (prop < 0) continue;
                if (priority > maxPriority) { min = prop; maxPriority = priority; source = layoutComp; }
                else if (prop > min) { min = prop; source = layoutComp; }
            }
            return min;
        }
    }

    /// <summary>
    /// Runs layout passes: sizes are gathered bottom-up and set top-down, first across, then down. A rebuild asked for
    /// with MarkLayoutForRebuild waits, as in the engine, until the frame's layout update (the end of the frame's
    /// LateUpdate, or Canvas.ForceUpdateCanvases); ForceRebuildLayoutImmediate runs at once.
    /// </summary>
    public partial class LayoutRebuilder
    {
        private static readonly List<RectTransform> s_Pending = new List<RectTransform>();
        private static bool s_Performing;

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            bool was = s_Performing;
            s_Performing = true;
            try
            {
                Calculate(layoutRoot, e => e.CalculateLayoutInputHorizontal());
                Control(layoutRoot, c => c.SetLayoutHorizontal());
                Calculate(layoutRoot, e => e.CalculateLayoutInputVertical());
                Control(layoutRoot, c => c.SetLayoutVertical());
            }
            finally
            {
                s_Performing = was;
            }
            s_Pending.Remove(layoutRoot);
        }

        /// <summary>Queues a rebuild from the top-most layout group above the rect (done at the frame's layout update).</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            // A mark that comes in while a rebuild runs is dropped here. In Unity, a layout group
            // that is marked during a layout rebuild puts its mark off to the next frame instead.
            if (rect == null || s_Performing) return;
            var root = rect;
            for (var t = rect.parent as RectTransform; t != null; t = t.parent as RectTransform)
            {
                if (!HasActive<ILayoutGroup>(t)) break;
                root = t;
            }
            // Only a rect with a layout controller (a group or a fitter) has anything to rebuild.
            if (!HasActive<ILayoutController>(root)) return;
            s_Pending.RemoveAll(r => r == null);
            if (!s_Pending.Contains(root)) s_Pending.Add(root);
        }

        /// <summary>Runs every queued rebuild (what the canvas does before it draws).</summary>
        internal static void PerformPendingRebuilds()
        {
            if (s_Performing) return;
            int guard = 0;
            while (s_Pending.Count > 0 && guard++ < 8)
            {
                var roots = s_Pending.ToArray();
                s_Pending.Clear();
                foreach (var root in roots)
                    if (root != null) ForceRebuildLayoutImmediate(root);
            }
            s_Pending.Clear();
        }

        private static bool HasActive<T>(Component rect)
        {
            foreach (var c in rect.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        private static void Calculate(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            // This walks every active child. Unity skips the subtree under a rect that has neither
            // a layout element nor a layout group.
            for (int i = 0; i < rect.childCount; i++)
                Calculate(rect.GetChild(i) as RectTransform, action);
            foreach (var c in rect.GetComponents<Component>())
                if (c is ILayoutElement e && (!(c is Behaviour b) || b.isActiveAndEnabled)) action(e);
        }

        private static void Control(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var comps = rect.GetComponents<Component>();
            foreach (var c in comps)
                if (c is ILayoutSelfController ctl && (!(c is Behaviour b) || b.isActiveAndEnabled)) action(ctl);
            foreach (var c in comps)
                if (c is ILayoutController ctl && !(c is ILayoutSelfController) && (!(c is Behaviour b) || b.isActiveAndEnabled)) action(ctl);
            // This recurses into every child. Unity descends only below rects that have an active
            // layout controller.
            for (int i = 0; i < rect.childCount; i++)
                Control(rect.GetChild(i) as RectTransform, action);
        }
    }

    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        [SerializeField] private int m_LayoutPriority = 1;

        /// <summary>
        /// These setters mark for rebuild even when the value is unchanged. Unity's LayoutElement
        /// marks only on a real change.
        /// </summary>
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
        protected void SetDirty()
        {
            if (IsActive() && transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { if (transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt); base.OnDisable(); }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }
    }

    /// <summary>Base of the layout groups: gathers the laid-out children and places them.</summary>
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }

        protected DrivenRectTransformTracker m_Tracker;
        private Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;
        private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            for (int i = 0; i < rectTransform.childCount; i++)
            {
                var rect = rectTransform.GetChild(i) as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                bool ignored = false;
                foreach (var c in rect.GetComponents<Component>())
                    if (c is ILayoutIgnorer ig && (!(c is Behaviour b) || b.isActiveAndEnabled) && ig.ignoreLayout) { ignored = true; break; }
                if (!ignored) m_RectChildren.Add(rect);
            }
            m_Tracker.Clear();
        }

        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float availableSpace = rectTransform.rect.size[axis];
            float surplusSpace = availableSpace - requiredSpace;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            return (axis == 0 ? padding.left : padding.top) + surplusSpace * alignmentOnAxis;
        }

        protected float GetAlignmentOnAxis(int axis)
        {
            if (axis == 0) return ((int)childAlignment % 3) * 0.5f;
            return ((int)childAlignment / 3) * 0.5f;
        }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMinSize[axis] = totalMin;
            m_TotalPreferredSize[axis] = totalPreferred;
            m_TotalFlexibleSize[axis] = totalFlexible;
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);

        /// <summary>
        /// Nothing is added to m_Tracker here, so the children's anchors, position and size are
        /// never registered as driven. Unity registers them.
        /// </summary>
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            Vector2 anchoredPosition = rect.anchoredPosition;
            anchoredPosition[axis] = axis == 0
                ? pos + rect.sizeDelta[axis] * rect.pivot[axis] * scaleFactor
                : -pos - rect.sizeDelta[axis] * (1f - rect.pivot[axis]) * scaleFactor;
            rect.anchoredPosition = anchoredPosition;
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);

        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            Vector2 anchoredPosition = rect.anchoredPosition;
            anchoredPosition[axis] = axis == 0
                ? pos + size * rect.pivot[axis] * scaleFactor
                : -pos - size * (1f - rect.pivot[axis]) * scaleFactor;
            rect.anchoredPosition = anchoredPosition;
        }

        protected void SetDirty()
        {
            if (IsActive() && rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
        /// <summary>
        /// This marks on every size change. Unity's layout group does so only when it is the root
        /// layout group.
        /// </summary>
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetDirty(); }
        protected override void OnDidApplyAnimationProperties() { SetDirty(); }
        protected virtual void OnTransformChildrenChanged() { SetDirty(); }

        // The frame's layout update: queued rebuilds run after the scripts' LateUpdate.
        protected virtual void LateUpdate() { LayoutRebuilder.PerformPendingRebuilds(); }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth;
        [SerializeField] protected bool m_ChildScaleHeight;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set { m_ChildForceExpandWidth = value; SetDirty(); } }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set { m_ChildForceExpandHeight = value; SetDirty(); } }
        public bool childControlWidth { get => m_ChildControlWidth; set { m_ChildControlWidth = value; SetDirty(); } }
        public bool childControlHeight { get => m_ChildControlHeight; set { m_ChildControlHeight = value; SetDirty(); } }
        public bool childScaleWidth { get => m_ChildScaleWidth; set { m_ChildScaleWidth = value; SetDirty(); } }
        public bool childScaleHeight { get => m_ChildScaleHeight; set { m_ChildScaleHeight = value; SetDirty(); } }
        public bool reverseArrangement { get => m_ReverseArrangement; set { m_ReverseArrangement = value; SetDirty(); } }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;
            for (int i = 0; i < count; i++)
            {
                var child = rectChildren[i];
                float min, preferred, flexible;
                GetChildSizes(child, axis, controlSize, childForceExpandSize, out min, out preferred, out flexible);
                if (useScale)
                {
                    float s = child.localScale[axis];
                    min *= s; preferred *= s; flexible *= s;
                }
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int startIndex = m_ReverseArrangement ? rectChildren.Count - 1 : 0;
            int endIndex = m_ReverseArrangement ? 0 : rectChildren.Count;
            int increment = m_ReverseArrangement ? -1 : 1;
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                for (int i = startIndex; m_ReverseArrangement ? i >= endIndex : i < endIndex; i += increment)
                {
                    var child = rectChildren[i];
                    float min, preferred, flexible;
                    GetChildSizes(child, axis, controlSize, childForceExpandSize, out min, out preferred, out flexible);
                    float scaleFactor = useScale ? child.localScale[axis] : 1f;
                    float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0 ? size : preferred);
                    float startOffset = GetStartOffset(axis, requiredSpace * scaleFactor);
                    if (controlSize) SetChildAlongAxisWithScale(child, axis, startOffset, requiredSpace, scaleFactor);
                    else
                    {
                        float offsetInCell = (requiredSpace - child.sizeDelta[axis]) * alignmentOnAxis;
                        SetChildAlongAxisWithScale(child, axis, startOffset + offsetInCell, scaleFactor);
                    }
                }
            }
            else
            {
                float pos = axis == 0 ? padding.left : padding.top;
                float itemFlexibleMultiplier = 0f;
                float surplusSpace = size - GetTotalPreferredSize(axis);
                if (surplusSpace > 0)
                {
                    if (GetTotalFlexibleSize(axis) == 0) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                    else if (GetTotalFlexibleSize(axis) > 0) itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
                }
                float minMaxLerp = 0f;
                if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                    minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
                for (int i = startIndex; m_ReverseArrangement ? i >= endIndex : i < endIndex; i += increment)
                {
                    var child = rectChildren[i];
                    float min, preferred, flexible;
                    GetChildSizes(child, axis, controlSize, childForceExpandSize, out min, out preferred, out flexible);
                    float scaleFactor = useScale ? child.localScale[axis] : 1f;
                    float childSize = Mathf.Lerp(min, preferred, minMaxLerp);
                    childSize += flexible * itemFlexibleMultiplier;
                    if (controlSize) SetChildAlongAxisWithScale(child, axis, pos, childSize, scaleFactor);
                    else
                    {
                        float offsetInCell = (childSize - child.sizeDelta[axis]) * alignmentOnAxis;
                        SetChildAlongAxisWithScale(child, axis, pos + offsetInCell, scaleFactor);
                    }
                    pos += childSize * scaleFactor + spacing;
                }
            }
        }

        private static void GetChildSizes(RectTransform child, int axis, bool controlSize, bool childForceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = child.sizeDelta[axis];
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (childForceExpand) flexible = Mathf.Max(flexible, 1f);
        }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, false); }
        public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, false); }
        public override void SetLayoutVertical() { SetChildrenAlongAxis(1, false); }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, true); }
        public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, true); }
        public override void SetLayoutVertical() { SetChildrenAlongAxis(1, true); }
    }

    /// <summary>Places children in a grid of equal cells, filling along the start axis from the start corner.</summary>
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] protected Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] protected Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set { m_StartCorner = value; SetDirty(); } }
        public Axis startAxis { get => m_StartAxis; set { m_StartAxis = value; SetDirty(); } }
        public Vector2 cellSize { get => m_CellSize; set { m_CellSize = value; SetDirty(); } }
        public Vector2 spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public Constraint constraint { get => m_Constraint; set { m_Constraint = value; SetDirty(); } }
        public int constraintCount { get => m_ConstraintCount; set { m_ConstraintCount = Mathf.Max(1, value); SetDirty(); } }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minColumns, preferredColumns;
            if (m_Constraint == Constraint.FixedColumnCount) minColumns = preferredColumns = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f);
            else { minColumns = 1; preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count)); }
            SetLayoutInputForAxis(
                padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x,
                -1, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int minRows;
            if (m_Constraint == Constraint.FixedColumnCount) minRows = Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f);
            else if (m_Constraint == Constraint.FixedRowCount) minRows = m_ConstraintCount;
            else
            {
                float width = rectTransform.rect.width;
                int cellCountX = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                minRows = Mathf.CeilToInt(rectChildren.Count / (float)cellCountX);
            }
            float minSpace = padding.vertical + (cellSize.y + spacing.y) * minRows - spacing.y;
            SetLayoutInputForAxis(minSpace, minSpace, -1, 1);
        }

        public override void SetLayoutHorizontal() { SetCellsAlongAxis(0); }
        public override void SetLayoutVertical() { SetCellsAlongAxis(1); }

        private void SetCellsAlongAxis(int axis)
        {
            int rectChildrenCount = rectChildren.Count;
            if (axis == 0)
            {
                for (int i = 0; i < rectChildrenCount; i++)
                {
                    var rect = rectChildren[i];
                    rect.anchorMin = Vector2.up;
                    rect.anchorMax = Vector2.up;
                    rect.sizeDelta = cellSize;
                }
                return;
            }

            float width = rectTransform.rect.size.x;
            float height = rectTransform.rect.size.y;
            int cellCountX = 1, cellCountY = 1;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cellCountX = m_ConstraintCount;
                if (rectChildrenCount > cellCountX) cellCountY = rectChildrenCount / cellCountX + (rectChildrenCount % cellCountX > 0 ? 1 : 0);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                cellCountY = m_ConstraintCount;
                if (rectChildrenCount > cellCountY) cellCountX = rectChildrenCount / cellCountY + (rectChildrenCount % cellCountY > 0 ? 1 : 0);
            }
            else
            {
                cellCountX = cellSize.x + spacing.x <= 0 ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                cellCountY = cellSize.y + spacing.y <= 0 ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((height - padding.vertical + spacing.y + 0.001f) / (cellSize.y + spacing.y)));
            }

            int cornerX = (int)startCorner % 2;
            int cornerY = (int)startCorner / 2;
            int cellsPerMainAxis, actualCellCountX, actualCellCountY;
            if (startAxis == Axis.Horizontal)
            {
                cellsPerMainAxis = cellCountX;
                actualCellCountX = Mathf.Clamp(cellCountX, 1, rectChildrenCount);
                actualCellCountY = m_Constraint == Constraint.FixedRowCount
                    ? Mathf.Min(cellCountY, rectChildrenCount)
                    : Mathf.Clamp(cellCountY, 1, Mathf.CeilToInt(rectChildrenCount / (float)cellsPerMainAxis));
            }
            else
            {
                cellsPerMainAxis = cellCountY;
                actualCellCountY = Mathf.Clamp(cellCountY, 1, rectChildrenCount);
                actualCellCountX = m_Constraint == Constraint.FixedColumnCount
                    ? Mathf.Min(cellCountX, rectChildrenCount)
                    : Mathf.Clamp(cellCountX, 1, Mathf.CeilToInt(rectChildrenCount / (float)cellsPerMainAxis));
            }

            Vector2 requiredSpace = new Vector2(
                actualCellCountX * cellSize.x + (actualCellCountX - 1) * spacing.x,
                actualCellCountY * cellSize.y + (actualCellCountY - 1) * spacing.y);
            Vector2 startOffset = new Vector2(GetStartOffset(0, requiredSpace.x), GetStartOffset(1, requiredSpace.y));

            for (int i = 0; i < rectChildrenCount; i++)
            {
                int positionX, positionY;
                if (startAxis == Axis.Horizontal) { positionX = i % cellsPerMainAxis; positionY = i / cellsPerMainAxis; }
                else { positionX = i / cellsPerMainAxis; positionY = i % cellsPerMainAxis; }
                if (cornerX == 1) positionX = actualCellCountX - 1 - positionX;
                if (cornerY == 1) positionY = actualCellCountY - 1 - positionY;
                SetChildAlongAxis(rectChildren[i], 0, startOffset.x + (cellSize[0] + spacing[0]) * positionX, cellSize[0]);
                SetChildAlongAxis(rectChildren[i], 1, startOffset.y + (cellSize[1] + spacing[1]) * positionY, cellSize[1]);
            }
        }
    }

    /// <summary>Sizes its own rect to the min or preferred size of its content.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set { m_HorizontalFit = value; SetDirty(); } }
        public FitMode verticalFit { get => m_VerticalFit; set { m_VerticalFit = value; SetDirty(); } }

        private RectTransform rectTransform => transform as RectTransform;

        protected void SetDirty()
        {
            if (IsActive() && rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        /// <summary>
        /// There is no OnDisable here, so disabling the fitter queues no rebuild. Unity's
        /// ContentSizeFitter marks its rect for rebuild when disabled.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnRectTransformDimensionsChange() { SetDirty(); }
        protected virtual void LateUpdate() { LayoutRebuilder.PerformPendingRebuilds(); }

        private void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fitting = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fitting == FitMode.Unconstrained) return;
            var size = fitting == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        public virtual void SetLayoutHorizontal() => HandleSelfFittingAlongAxis(0);
        public virtual void SetLayoutVertical() => HandleSelfFittingAlongAxis(1);
    }

    /// <summary>Keeps its rect at an aspect ratio.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] private AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] private float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; UpdateRect(); } }

        private RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() { base.OnEnable(); UpdateRect(); }
        protected override void OnRectTransformDimensionsChange() { UpdateRect(); }

        private void UpdateRect()
        {
            if (!IsActive() || rectTransform == null || m_AspectRatio <= 0f) return;
            var rt = rectTransform;
            switch (m_AspectMode)
            {
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    var parent = rt.parent as RectTransform;
                    if (parent == null) break;
                    Vector2 parentSize = parent.rect.size;
                    Vector2 sizeDelta = Vector2.zero;
                    // The axis picked here is the opposite of Unity's. With a 200 by 100 parent
                    // and ratio 1, FitInParent gives 200 by 200 here, while Unity gives 100 by
                    // 100.
                    int axis = (parentSize.y * m_AspectRatio < parentSize.x) ^ (m_AspectMode == AspectMode.FitInParent) ? 1 : 0;
                    if (axis == 0) sizeDelta.y = parentSize.x / m_AspectRatio - parentSize.y;
                    else sizeDelta.x = parentSize.y * m_AspectRatio - parentSize.x;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = sizeDelta;
                    break;
            }
        }

        public virtual void SetLayoutHorizontal() { }
        /// <summary>
        /// Unity's AspectRatioFitter leaves both layout calls empty. This stub reapplies the ratio
        /// in the vertical pass.
        /// </summary>
        public virtual void SetLayoutVertical() { UpdateRect(); }
    }
}
