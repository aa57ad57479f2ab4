// Stand-in for the Unity engine: RectTransform (anchors, pivot, size and anchored position kept as state; rect computed from them).
using System;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public delegate void ReapplyDrivenProperties(RectTransform driven);
        public static event ReapplyDrivenProperties reapplyDrivenProperties;

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition = Vector2.zero;

        public RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set { Vector2 before = rect.size; m_AnchorMin = value; Changed(before); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Vector2 before = rect.size; m_AnchorMax = value; Changed(before); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { Vector2 before = rect.size; m_SizeDelta = value; Changed(before); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Changed(); } }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; Changed(); }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 before = rect.size;
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed(before);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 before = rect.size;
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed(before);
            }
        }

        private void Changed() { hasChanged = true; }

        private bool m_SendingDimensions;

        private void Changed(Vector2 sizeBefore)
        {
            hasChanged = true;
            if (rect.size != sizeBefore) DimensionsChanged();
        }

        /// <summary>Sends OnRectTransformDimensionsChange here and to children whose size follows this rect (stretched anchors).</summary>
        internal void DimensionsChanged()
        {
            if (m_SendingDimensions || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
            m_SendingDimensions = true;
            try
            {
                SendToBehaviours(this, "OnRectTransformDimensionsChange", false);
                foreach (Transform c in m_Children.ToArray())
                    if (c is RectTransform crt && crt.m_AnchorMin != crt.m_AnchorMax) crt.DimensionsChanged();
            }
            finally { m_SendingDimensions = false; }
        }

        private Rect ParentRect()
        {
            if (m_Parent is RectTransform prt) return prt.rect;
            return new Rect(0f, 0f, 0f, 0f);
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect();
                Vector2 size = Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 aMin = pr.min + Vector2.Scale(pr.size, m_AnchorMin);
            Vector2 aMax = pr.min + Vector2.Scale(pr.size, m_AnchorMax);
            return new Vector2(Mathf.LerpUnclamped(aMin.x, aMax.x, m_Pivot.x), Mathf.LerpUnclamped(aMin.y, aMax.y, m_Pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            if (!(m_Parent is RectTransform)) return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            Vector2 r = AnchorReference() + m_AnchoredPosition;
            return new Vector3(r.x, r.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            m_LocalPosition = v;
            Vector2 r = m_Parent is RectTransform ? AnchorReference() : Vector2.zero;
            m_AnchoredPosition = new Vector2(v.x - r.x, v.y - r.y);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            // sizeDelta's setter sends the dimensions message when the size changes
            int i = (int)axis;
            Vector2 parentSize = ParentRect().size;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 before = rect.size;
            Vector2 aMin = m_AnchorMin, aMax = m_AnchorMax, sd = m_SizeDelta, ap = m_AnchoredPosition;
            aMin[axis] = anchor; aMax[axis] = anchor;
            sd[axis] = size;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = aMin; m_AnchorMax = aMax; m_SizeDelta = sd; m_AnchoredPosition = ap;
            Changed(before);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.y, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void ForceUpdateRectTransforms() { reapplyDrivenProperties?.Invoke(this); }

        internal void CopyRectState(RectTransform o)
        {
            m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_Pivot = o.m_Pivot;
            m_SizeDelta = o.m_SizeDelta; m_AnchoredPosition = o.m_AnchoredPosition;
            m_LocalPosition = o.m_LocalPosition;
        }

        internal override void CopyFrom(Transform other)
        {
            Vector3 lp = other.localPosition;
            base.CopyFrom(other);
            if (other is RectTransform o)
            {
                m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_Pivot = o.m_Pivot;
                m_SizeDelta = o.m_SizeDelta; m_AnchoredPosition = o.m_AnchoredPosition;
            }
            else SetLocalPosition(lp);
        }
    }
}
