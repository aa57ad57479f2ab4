// Stand-in for the Unity engine: ScriptableObject (data objects made with CreateInstance).
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("Instance of " + (type?.Name ?? "null") + " couldn't be created. The script class needs to derive from ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            World.AddLoose(so);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(className) ?? FindByName(asm, className); }
                catch { continue; }
                if (t != null) return CreateInstance(t);
            }
            return null;
        }

        private static Type FindByName(System.Reflection.Assembly asm, string name)
        {
            foreach (Type t in asm.GetTypes())
                if (t.Name == name && typeof(ScriptableObject).IsAssignableFrom(t)) return t;
            return null;
        }

        /// <summary>
        /// Empty in this stub; in the Unity editor it marks the object so its changes get saved.
        /// </summary>
        public void SetDirty() { }

        internal override Object CloneForInstantiate()
        {
            return (Object)Cloner.MemberwiseCloneWithNewId(this);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            World.LooseObjects.Remove(this);
            base.DestroyNow();
        }
    }
}
