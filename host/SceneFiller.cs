// Fills a component's null serialized references with new objects of their type, as a scene file would
// (Unity never leaves a serialized reference, array, list or string null once a scene is loaded).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class SceneFiller
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static GameObject[] sceneRoots = Array.Empty<GameObject>();

        /// <summary>Fills every component under the roots. A reference to a component type that one of the roots
        /// holds points at that one, as a scene's links do; otherwise a new object is made and filled, to the given depth.</summary>
        public static void Fill(GameObject[] roots, int depth = 3)
        {
            sceneRoots = roots;
            foreach (GameObject root in roots)
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                    FillObject(component, component.gameObject, depth, 0);
            sceneRoots = Array.Empty<GameObject>();
        }

        static void FillObject(object target, GameObject owner, int depth, int nesting)
        {
            for (Type type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || field.GetValue(target) != null) continue;
                    object value = Make(field.FieldType, field.Name, owner, depth, nesting);
                    if (value != null) field.SetValue(target, value);
                }
            }
        }

        static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute))) return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField));
        }

        static object Make(Type type, string name, GameObject owner, int depth, int nesting)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (type == typeof(GameObject))
            {
                if (depth <= 0) return null;
                var child = new GameObject(name);
                child.transform.SetParent(owner.transform, false);
                return child;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    foreach (GameObject root in sceneRoots)
                        if (root.GetComponentInChildren(type, true) is Component existing) return existing;
                if (depth <= 0 || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters) return null;
                var child = new GameObject(name);
                child.transform.SetParent(owner.transform, false);
                Component made = type == typeof(Transform) ? child.transform : child.GetComponent(type) ?? child.AddComponent(type);
                foreach (Component c in child.GetComponents<Component>()) FillObject(c, child, depth - 1, 0);
                return made;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.ContainsGenericParameters) return null;
                ScriptableObject asset = ScriptableObject.CreateInstance(type);
                if (depth > 0) FillObject(asset, owner, depth - 1, 0);
                return asset;
            }
            if (typeof(Object).IsAssignableFrom(type)) return null; // art (sprites, clips, materials...) stays blank
            // a plain [Serializable] class is made as the serializer would, with its own fields filled
            if (nesting < 4 && type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(type)
                && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object made = Activator.CreateInstance(type);
                FillObject(made, owner, depth, nesting + 1);
                return made;
            }
            return null;
        }
    }
}
