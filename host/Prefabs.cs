// The engine's asset database for prefabs: an addressable prefab whose file name is one of the game's component
// types is built like a scene object (that component on its root, null serialized references filled), kept
// across scene loads as an asset is. Other keys go on to the stand-in's folder and blank placeholders.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Prefabs
    {
        public static void Register() => AddressableContent.Fallback = Build;

        static Object Build(string key, Type asked)
        {
            if (!key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) return null;
            string name = Path.GetFileNameWithoutExtension(key);
            Type type = typeof(RenraVoScene).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return null;
            var root = new GameObject(name, typeof(RectTransform));
            root.SetActive(false);
            SceneFiller.AddLookedUpParts(root.AddComponent(type));
            SceneFiller.Fill(new[] { root });
            Object.DontDestroyOnLoad(root);
            root.SetActive(true);
            return asked == typeof(GameObject) || asked == typeof(Object) ? root : root.GetComponent(asked);
        }
    }
}
