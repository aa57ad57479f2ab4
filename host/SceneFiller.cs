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

        /// <summary>Fills every component under the roots. A reference to one of the game's component types that one
        /// of the roots holds points at that one, as a scene's links do; otherwise (and for every engine part: texts,
        /// images, buttons) a new object is made and filled, to the given depth.</summary>
        public static void Fill(GameObject[] roots, int depth = 6)
        {
            sceneRoots = roots;
            foreach (GameObject root in roots)
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                    FillObject(component, component.gameObject, depth, 0);
            sceneRoots = Array.Empty<GameObject>();
        }

        static void FillObject(object target, GameObject owner, int depth, int nesting)
        {
            // Missing art is a blank placeholder: an engine part's own asset references (a skeleton's data) get blank assets.
            if (target is Component part && part.GetType().Assembly == typeof(Object).Assembly)
                foreach (FieldInfo field in part.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(part) == null)
                        field.SetValue(part, ScriptableObject.CreateInstance(field.FieldType));
            for (Type type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || field.GetValue(target) != null) continue;
                    object value = OnSiblingPart(target, field) ?? Make(field, owner, depth, nesting);
                    if (value != null) field.SetValue(target, value);
                }
            }
        }

        /// <summary>The components the game's code looks up on the object of a reference (<c>field.GetComponent&lt;T&gt;()</c> for an engine part T,
        /// read from its compiled code) are on that object in a scene; they are added to a made object.</summary>
        static void AddParts(GameObject made, FieldInfo field)
        {
            // A prefab reference named after one of the game's components (updateMenuPrefab: UpdateMenu) holds that component.
            if (field.FieldType == typeof(GameObject) && field.Name.EndsWith("Prefab", StringComparison.Ordinal))
            {
                string typeName = field.Name.Substring(0, field.Name.Length - "Prefab".Length);
                Type prefabType = field.DeclaringType.Assembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)
                    && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
                if (prefabType != null && made.GetComponent(prefabType) == null) AddLookedUpParts(made.AddComponent(prefabType));
            }
            // A reference named or typed as a button is a button with its label, as the menus' buttons are.
            if (field.Name.EndsWith("Button", StringComparison.OrdinalIgnoreCase) || field.FieldType == typeof(UnityEngine.UI.Button))
            {
                if (made.GetComponent<UnityEngine.UI.Selectable>() == null) made.AddComponent<UnityEngine.UI.Button>();
                var label = new GameObject("Label", typeof(RectTransform));
                label.transform.SetParent(made.transform, false);
                label.AddComponent<TMPro.TextMeshProUGUI>();
            }
            foreach (Type part in LookUps(field.DeclaringType).Where(l => l.field == field).Select(l => l.part))
                if (part.Assembly == typeof(Object).Assembly && typeof(Component).IsAssignableFrom(part) && !typeof(Transform).IsAssignableFrom(part)
                    && made.GetComponent(part) == null && Concrete(part) is Type concrete) made.AddComponent(concrete);
        }

        static readonly Dictionary<Type, List<(FieldInfo field, Type part)>> lookUps = new Dictionary<Type, List<(FieldInfo, Type)>>();

        /// <summary>Each <c>ldfld F; call GetComponent&lt;T&gt;</c> (F null: <c>ldarg.0; call GetComponent&lt;T&gt;</c>) in the type's own methods.</summary>
        static List<(FieldInfo field, Type part)> LookUps(Type type)
        {
            if (lookUps.TryGetValue(type, out var found)) return found;
            var list = new List<(FieldInfo, Type)>();
            foreach (MethodBase method in type.GetMethods(Fields | BindingFlags.Static | BindingFlags.DeclaredOnly).Cast<MethodBase>()
                         .Concat(type.GetConstructors(Fields | BindingFlags.DeclaredOnly)))
            {
                byte[] il;
                try { il = method.GetMethodBody()?.GetILAsByteArray(); } catch { continue; }
                if (il == null) continue;
                for (int i = 0; i + 10 <= il.Length; i++)
                {
                    FieldInfo f = null;
                    int next;
                    if (il[i] == 0x7B) { try { f = method.Module.ResolveField(BitConverter.ToInt32(il, i + 1), type.GetGenericArguments(), null); } catch { continue; } next = i + 5; }
                    else if (il[i] == 0x02) next = i + 1;
                    else continue;
                    if (next + 5 > il.Length || (il[next] != 0x28 && il[next] != 0x6F)) continue;
                    MethodBase called;
                    try { called = method.Module.ResolveMethod(BitConverter.ToInt32(il, next + 1), type.GetGenericArguments(), null); } catch { continue; }
                    if (called is MethodInfo mi && mi.Name == "GetComponent" && mi.IsGenericMethod && mi.GetParameters().Length == 0
                        && mi.DeclaringType.Assembly == typeof(Object).Assembly && f?.FieldType != typeof(Transform))
                        list.Add((f, mi.GetGenericArguments()[0]));
                }
            }
            if (type.BaseType != null && type.BaseType.Assembly != typeof(Object).Assembly) list.AddRange(LookUps(type.BaseType));
            return lookUps[type] = list;
        }

        /// <summary>The engine parts a script looks up on its own object (a private, unserialized field of an engine
        /// component type, such as a cached label) are on that object in a scene; they are added where missing.</summary>
        public static void AddLookedUpParts(Component component)
        {
            foreach (Type part in LookUps(component.GetType()).Where(l => l.field == null).Select(l => l.part))
                if (typeof(Component).IsAssignableFrom(part) && part.Assembly == typeof(Object).Assembly && !typeof(Transform).IsAssignableFrom(part)
                    && component.GetComponent(part) == null && Concrete(part) is Type self) component.gameObject.AddComponent(self);
            for (Type type = component.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    Type part = field.FieldType;
                    if (field.IsStatic || IsSerialized(field) || !typeof(Component).IsAssignableFrom(part) || part.Assembly != typeof(Object).Assembly
                        || typeof(Transform).IsAssignableFrom(part) || component.GetComponent(part) != null) continue;
                    if (Concrete(part) is Type concrete) component.gameObject.AddComponent(concrete);
                }
        }

        static readonly Dictionary<Type, Type> concretes = new Dictionary<Type, Type>();

        /// <summary>The type itself, or for an abstract engine type the concrete one a UI scene uses (TMP_Text: TextMeshProUGUI).</summary>
        static Type Concrete(Type type)
        {
            if (!type.IsAbstract) return type;
            if (concretes.TryGetValue(type, out Type found)) return found;
            Type[] subs = type.Assembly.GetTypes().Where(t => type.IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).OrderBy(t => t.Name).ToArray();
            return concretes[type] = subs.FirstOrDefault(t => t.Name.EndsWith("UGUI")) ?? subs.FirstOrDefault();
        }

        /// <summary>A dropdown holds its caption and its list template (inactive: one item toggle with its label), as the engine's default dropdown does.</summary>
        static void AddDropdownParts(TMPro.TMP_Dropdown dropdown)
        {
            dropdown.captionText = Part<TMPro.TextMeshProUGUI>("Label", dropdown.transform);
            RectTransform template = Part<RectTransform>("Template", dropdown.transform);
            template.gameObject.SetActive(false);
            dropdown.template = template;
            Part<TMPro.TextMeshProUGUI>("Item Label", Part<UnityEngine.UI.Toggle>("Item", template).transform);
        }

        static T Part<T>(string name, Transform parent) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent, false);
            return part.GetComponent<T>() ?? part.AddComponent<T>();
        }

        static Transform Holder(GameObject owner, string name, bool active)
        {
            var holder = new GameObject(name + "Holder", typeof(RectTransform));
            holder.SetActive(active);
            holder.transform.SetParent(owner.transform, false);
            return holder.transform;
        }

        /// <summary>Parts the code finds on one object are made on one object: a behaviour part that looks up, on its own object, a part
        /// that another reference of the same component holds (a text animator its label, a typewriter its animator) is added there.</summary>
        static Component OnSiblingPart(object target, FieldInfo field)
        {
            Type type = field.FieldType;
            // A button's text (updateButton's updateButtonText) is its label.
            if (field.Name.EndsWith("Text", StringComparison.Ordinal) && type.IsAssignableFrom(typeof(TMPro.TextMeshProUGUI))
                && field.DeclaringType.GetField(field.Name.Substring(0, field.Name.Length - 4), Fields)?.GetValue(target) is UnityEngine.UI.Button button)
                return button.GetComponentInChildren(type, true);
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(type) || Concrete(type) == null) return null;
            var wanted = new List<Type>();
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.Assembly == typeof(Object).Assembly) wanted.AddRange(LookUps(t).Where(l => l.field == null).Select(l => l.part));
            GameObject with = field.DeclaringType.GetFields(Fields).Select(f => f.GetValue(target)).OfType<Component>()
                .Select(c => c.gameObject).FirstOrDefault(go => wanted.Any(w => go.GetComponent(w) != null));
            return with == null ? null : with.GetComponent(type) ?? with.AddComponent(Concrete(type));
        }

        public static object Get(object target, string name) => FieldOf(target.GetType(), name).GetValue(target);

        public static void Set(object target, string name, object value) => FieldOf(target.GetType(), name).SetValue(target, value);

        static FieldInfo FieldOf(Type type, string name) => type.GetField(name, Fields) ?? FieldOf(type.BaseType, name);

        /// <summary>The seats a container holds in a scene (a grid's seats, a view's result slots): one object with the
        /// component, made and filled as a prefab is, and copies of it, all under the container.</summary>
        public static void Seat(Transform container, Type type, int count)
        {
            var seat = new GameObject(type.Name, typeof(RectTransform));
            seat.transform.SetParent(container, false);
            AddLookedUpParts(seat.AddComponent(type));
            Fill(new[] { seat });
            for (int i = 1; i < count; i++) Object.Instantiate(seat, container);
        }

        static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute))) return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField));
        }

        static object Make(FieldInfo field, GameObject owner, int depth, int nesting)
        {
            Type type = field.FieldType;
            string name = field.Name;
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            // A prefab reference is an asset, not in the world: it sits in an inactive holder (no Awake, no clicks), and its copies are live.
            bool prefab = name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(GameObject))
            {
                if (depth <= 0) return null;
                var child = new GameObject(name, typeof(RectTransform));
                child.transform.SetParent(prefab ? Holder(owner, name, false) : owner.transform, false);
                AddParts(child, field);
                foreach (Component c in child.GetComponents<Component>()) FillObject(c, child, depth - 1, 0);
                return child;
            }
            // A component's own fade (its canvasGroup, a menu's) is on its object, over all it holds.
            if (type == typeof(CanvasGroup) && name == "canvasGroup") return owner.GetComponent<CanvasGroup>() ?? owner.AddComponent<CanvasGroup>();
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.Assembly != typeof(Object).Assembly && !prefab)
                    foreach (GameObject root in sceneRoots)
                        if (root.GetComponentInChildren(type, true) is Component existing) return existing;
                if (depth <= 0 || Concrete(type) == null || type.IsInterface || type.ContainsGenericParameters) return null;
                var child = new GameObject(name, typeof(RectTransform));
                // A made engine part has its own holder, as in a scene (code that hides a text's parent hides only that).
                child.transform.SetParent(prefab || type.Assembly == typeof(Object).Assembly ? Holder(owner, name, !prefab) : owner.transform, false);
                Component made = type == typeof(Transform) ? child.transform : child.GetComponent(type) ?? child.AddComponent(Concrete(type));
                AddParts(child, field);
                AddLookedUpParts(made);
                if (made is TMPro.TMP_Dropdown dropdown) AddDropdownParts(dropdown);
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
