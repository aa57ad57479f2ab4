// Stand-in for the Core render-pipeline package: volumes, volume profiles, volume components and their parameters (values kept; no post-processing runs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
        public abstract void SetValue(VolumeParameter parameter);
        internal abstract VolumeParameter CloneParameter();
    }

    public partial class VolumeParameter<T> : VolumeParameter, IEquatable<VolumeParameter<T>>
    {
        protected T m_Value;

        public VolumeParameter() : this(default, false) { }

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override void SetValue(VolumeParameter parameter)
        {
            // A parameter of another type is ignored here and leaves the value as it was; Unity's
            // VolumeParameter<T>.SetValue reads the value as T and throws on a mismatched type.
            if (parameter is VolumeParameter<T> p) m_Value = p.m_Value;
        }

        internal override VolumeParameter CloneParameter()
        {
            var copy = (VolumeParameter<T>)MemberwiseClone();
            return copy;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + overrideState.GetHashCode();
                if (m_Value != null) hash = hash * 23 + m_Value.GetHashCode();
                return hash;
            }
        }

        public bool Equals(VolumeParameter<T> other) =>
            other != null && overrideState == other.overrideState && EqualityComparer<T>.Default.Equals(m_Value, other.m_Value);

        public override bool Equals(object obj) => obj is VolumeParameter<T> p && Equals(p);

        public override string ToString() => $"{value} ({overrideState})";

        public static explicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Math.Max(min, Math.Min(max, value)); }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Math.Max(min, value); }
    }

    public partial class MaxFloatParameter : FloatParameter
    {
        public float max;
        public MaxFloatParameter(float value, float max, bool overrideState = false) : base(value, overrideState) { this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Min(max, value); }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Max(min, Math.Min(max, value)); }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }
    }

    public partial class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        public string displayName { get; protected set; } = "";

        /// <summary>The component's parameters: its VolumeParameter fields, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (FieldInfo f in ParameterFields(GetType()))
                    if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list.AsReadOnly();
            }
        }

        private static IEnumerable<FieldInfo> ParameterFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(VolumeComponent); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        internal override Object CloneForInstantiate() => DeepCopy();

        public virtual void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }

        /// <summary>A copy with its own parameter objects.</summary>
        internal VolumeComponent DeepCopy()
        {
            var copy = (VolumeComponent)CreateInstance(GetType());
            copy.name = name;
            copy.active = active;
            foreach (FieldInfo f in ParameterFields(GetType()))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(copy, p.CloneParameter());
            return copy;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (VolumeParameter p in parameters) hash = hash * 23 + p.GetHashCode();
                return hash;
            }
        }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty { get; set; } = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));

        public void Remove(Type type)
        {
            int index = components.FindIndex(c => c != null && c.GetType() == type);
            if (index >= 0)
            {
                components.RemoveAt(index);
                isDirty = true;
            }
        }

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Exists(c => c != null && c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);

        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c != null && c.GetType() == type)
                {
                    component = (T)c;
                    return true;
                }
            component = null;
            return false;
        }

        public void Reset() => isDirty = true;

        internal override Object CloneForInstantiate() => DeepCopy();

        internal VolumeProfile DeepCopy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + " (Instance)";
            foreach (VolumeComponent c in components)
                copy.components.Add(c != null ? c.DeepCopy() : null);
            return copy;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        private VolumeProfile internalProfile;

        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        /// <summary>This volume's own copy of the shared profile (made on first use).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (internalProfile == null)
                {
                    internalProfile = sharedProfile != null ? sharedProfile.DeepCopy() : CreateInstanceProfile();
                }
                return internalProfile;
            }
            set => internalProfile = value;
        }

        private static VolumeProfile CreateInstanceProfile()
        {
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = "New Volume Profile";
            return p;
        }

        public bool HasInstantiatedProfile() => internalProfile != null;
    }
}
