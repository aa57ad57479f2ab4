using UnityEngine;

/// <summary>
/// This persistent singleton handles the spawning and InstanceSetup of a singleton
/// Just add any game object containing this class to your scene and it'll do the rest
/// </summary>
public class PersistentSingleton<T> : MonoBehaviour where T : Component
{
    /// <summary>
    /// This public bool lets you decide if your object should detach from its parents if it finds itself parented on Awake
    /// In some cases, this feature might be useful. But be careful : it uses transform.SetParent(null), which means that this event
    /// won't be triggered if your object was not parented. 
    /// Only set this to true if you understand what you're doing
    /// </summary>
    [Header("Persistent Singleton")]
    [Tooltip("if this is true, this singleton will auto detach if it finds itself parented on awake")]
    public bool AutomaticallyUnparentOnAwake = true;

    /// singleton instance
    protected static T _instance;

    /// internal bool tracker
    protected bool _enabled;

    /// <summary>
    /// Whether the singleton already has an instance.
    /// </summary>
    public static bool HasInstance => _instance != null;

    /// <summary>
    /// The current singleton instance, if one already exists.
    /// </summary>
    public static T Current => _instance;

    /// <summary>
    /// Access to the singleton instance
    /// </summary>
    public static T Instance
    {
        get
        {
            // The getter never returns null: it finds an existing T, or else creates a new object
            // named after the type.
            if (_instance == null)
            {
                // we try to find an instance
                _instance = FindObjectOfType<T>();

                // we're still null, instance doesn't exist, creating
                if (_instance == null)
                {
                    // An auto-created object gets no DontDestroyOnLoad until its own Awake runs,
                    // where _instance is already set, so this branch never marks it persistent.
                    _instance = new GameObject
                    {
                        name = typeof(T).Name + "_AutoCreated"
                    }.AddComponent<T>();
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// On awake, triggers the init
    /// </summary>
    protected virtual void Awake()
    {
        // In edit mode it neither unparents nor registers.
        if (!Application.isPlaying) return;
        // DontDestroyOnLoad only works on root objects, so the unparenting must come first.
        if (AutomaticallyUnparentOnAwake) transform.SetParent(null);

        // The first awake instance wins and survives scene loads; later copies destroy their whole
        // object.
        if (_instance == null)
        {
            _instance = this as T;
            DontDestroyOnLoad(gameObject);
            _enabled = true;
        }
        else
        {
            // there's already a persistent instance of this class, we destroy this game object
            if (this != _instance)
            {
                // Destroys the whole GameObject, with any other components on it, at once.
                DestroyImmediate(this.gameObject);
            }
        }
    }
}
