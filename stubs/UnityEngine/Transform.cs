// Stand-in for the Unity engine: Transform (hierarchy, local/world position, rotation and scale).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public bool hasChanged { get; set; }
        public int hierarchyCapacity { get; set; } = 64;
        public int hierarchyCount { get { int n = 1; foreach (Transform c in m_Children) n += c.hierarchyCount; return n; } }

        // ---- local ----
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 v) { m_LocalPosition = v; }

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set { SetLocalPosition(value); hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- world ----
        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform p = m_Parent; p != null; p = p.m_Parent) s = Vector3.Scale(s, p.m_LocalScale);
                return s;
            }
        }

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = this.localPosition; localRotation = this.localRotation; }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalRotation * Vector3.Scale(position, m_LocalScale) + localPosition;
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - localPosition);
            return new Vector3(SafeDiv(p.x, m_LocalScale.x), SafeDiv(p.y, m_LocalScale.y), SafeDiv(p.z, m_LocalScale.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        private static float SafeDiv(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(vector, m_LocalScale);
            return m_Parent == null ? v : m_Parent.TransformVector(v);
        }
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(SafeDiv(v.x, m_LocalScale.x), SafeDiv(v.y, m_LocalScale.y), SafeDiv(v.z, m_LocalScale.z));
        }
        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null) position += relativeTo.TransformDirection(translation);
            else position += translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && (ReferenceEquals(p, this) || p.IsChildOf(this)))
            {
                Debug.LogError("Cannot set the parent of a Transform to itself or one of its children.");
                return;
            }
            bool wasActive = m_GameObject != null && m_GameObject.activeInHierarchy;
            Vector3 wp = Vector3.zero, ws = Vector3.one;
            Quaternion wr = Quaternion.identity;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            SceneManagement.SceneData oldScene = root.m_GameObject?.m_Scene;
            Transform oldParent = m_Parent;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else if (m_GameObject != null) m_GameObject.m_Scene = oldScene;
            if (worldPositionStays)
            {
                rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(SafeDiv(ws.x, ps.x), SafeDiv(ws.y, ps.y), SafeDiv(ws.z, ps.z));
                }
                else m_LocalScale = ws;
                position = wp;
            }
            OnParentChanged();
            hasChanged = true;
            SendToBehaviours(this, "OnTransformParentChanged", true);
            if (oldParent != null) SendToBehaviours(oldParent, "OnTransformChildrenChanged", false);
            if (p != null) SendToBehaviours(p, "OnTransformChildrenChanged", false);
            if (m_GameObject != null)
            {
                bool nowActive = m_GameObject.activeInHierarchy;
                if (nowActive && !wasActive) GameObject.Activate(m_GameObject);
                else if (!nowActive && wasActive) GameObject.Deactivate(m_GameObject);
            }
        }

        internal virtual void OnParentChanged() { }

        /// <summary>Sends a hierarchy message to the awake behaviours on this object (and below, if asked).</summary>
        internal static void SendToBehaviours(Transform t, string message, bool recursive)
        {
            if (t == null || t.m_GameObject == null || t.m_GameObject.m_Destroyed) return;
            foreach (Component c in t.m_GameObject.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_AwakeCalled && !mb.m_Destroyed) Messages.Send(mb, message);
            if (recursive)
                foreach (Transform child in t.m_Children.ToArray()) SendToBehaviours(child, message, true);
        }

        internal void SetParentSilently(Transform p)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
        }

        internal void CopyLocalPositionFrom(Transform other)
        {
            if (this is RectTransform rt && other is RectTransform ort) rt.CopyRectState(ort);
            else m_LocalPosition = other.m_LocalPosition;
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public int GetSiblingIndex()
        {
            if (m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            int i = 0;
            foreach (GameObject go in World.GameObjects)
            {
                if (go.m_Destroyed || go.m_Transform.m_Parent != null) continue;
                if (ReferenceEquals(go.m_Transform, this)) return i;
                i++;
            }
            return 0;
        }

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its order in this stub; Unity moves it among the scene's root
            // objects.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            int old = list.IndexOf(this);
            list.Remove(this);
            index = Math.Max(0, Math.Min(index, list.Count));
            list.Insert(index, this);
            if (old != index) SendToBehaviours(m_Parent, "OnTransformChildrenChanged", false);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform c in m_Children.ToArray()) c.SetParent(null, true);
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { current = current.m_Parent; if (current == null) return null; continue; }
                Transform next = null;
                foreach (Transform c in current.m_Children)
                    if (!c.m_Destroyed && c.m_GameObject.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        [Obsolete("FindChild has been deprecated. Use Find instead (UnityUpgradable) -> Find([mscorlib] System.String)", false)]
        public Transform FindChild(string n) => Find(n);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        internal virtual void CopyFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            m_Parent = other.m_Parent;
            if (m_Parent != null)
            {
                int i = m_Parent.m_Children.IndexOf(other);
                if (i >= 0) m_Parent.m_Children[i] = this;
            }
            m_Children.AddRange(other.m_Children);
            foreach (Transform c in m_Children) c.m_Parent = this;
            other.m_Children.Clear();
        }
    }
}
