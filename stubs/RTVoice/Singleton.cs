// Stand-in for Crosstales Common (RT-Voice's base library): Singleton<T>, a component of which one instance lives
// at a time. Asking for the Instance makes one (on its own object, kept across scene loads) when none exists.
using UnityEngine;

namespace Crosstales.Common.Util
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected static T instance;

        public static T Instance
        {
            get
            {
                // One made while the engine cleared the world is not part of it any more.
                if (instance != null && !World.Behaviours.Contains(instance))
                {
                    instance = null;
                }

                if (instance == null)
                {
                    instance = FindFirstObjectByType<T>();
                }

                if (instance == null)
                {
                    GameObject go = new GameObject(typeof(T).Name);
                    instance = go.AddComponent<T>();
                    DontDestroyOnLoad(go);
                }

                return instance;
            }
        }

        protected virtual void Awake()
        {
            if (instance == null)
            {
                instance = (T)this;
            }
            else if (instance != this)
            {
                Destroy(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
