using System.Collections.Generic;
using UnityEngine;
using Syretec;
using TMPro;

/// <summary>
/// Singleton MonoBehaviour that manages pooling and spawning of combat floating texts.
/// This should be placed on a GameObject in the scene where you want combat floating texts to appear.
/// Uses object pooling to avoid instantiation/destruction overhead when spawning many texts per combat round.
/// </summary>
public class CombatFloatingTextManager : MonoBehaviour
{
    /// <summary>
    /// Instances created in Awake before any spawn; zero or less, or a missing prefab, skips
    /// prewarming and the pool grows on demand.
    /// </summary>
    [SerializeField] private int prewarmCount = 10; // Pre-warm pool with some instances

    public static CombatFloatingTextManager Instance { get; private set; }

    public CombatFloatingText combatFloatingTextPrefab;
    private Queue<CombatFloatingText> pool;

    // Camera assigned to world-space canvases of pooled texts
    private Camera worldCamera;

    private static bool loggedMissingInstance;

    /// <summary>
    /// A second manager destroys its own GameObject and returns before touching the pool, so the
    /// first instance keeps serving spawns.
    /// </summary>
    private void Awake()
    {
        // Singleton pattern
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        pool = new Queue<CombatFloatingText>();

        // Pre-warm the pool
        if (combatFloatingTextPrefab != null && prewarmCount > 0)
        {
            // Prewarmed items are parented under this manager and disabled until Get hands them
            // out.
            for (int i = 0; i < prewarmCount; i++)
            {
                CombatFloatingText item = CreateInstance();
                pool.Enqueue(item);
                item.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Only the registered instance clears the static, so a duplicate destroyed in Awake does not
    /// null out the live one.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Only items sitting in the queue are rebound here; items out on screen pick up the camera
    /// when next created, not when released.
    /// </summary>
    public void SetWorldCamera(Camera camera)
    {
        worldCamera = camera;

        // Re-bind any pooled instances already created
        if (pool == null) return;
        foreach (var item in pool)
        {
            ApplyWorldCamera(item);
        }
    }

    private void ApplyWorldCamera(CombatFloatingText item)
    {
        // A null camera leaves any previously assigned canvas camera in place.
        if (item == null || worldCamera == null) return;
        var canvas = item.GetComponentInChildren<Canvas>(true);
        if (canvas != null && canvas.renderMode == RenderMode.WorldSpace)
        {
            canvas.worldCamera = worldCamera;
        }
    }

    /// <summary>
    /// Creates a new instance from the prefab (used when pool is empty)
    /// </summary>
    private CombatFloatingText CreateInstance()
    {
        CombatFloatingText item = Object.Instantiate(combatFloatingTextPrefab, transform);
        item.Initialize(this);
        ApplyWorldCamera(item);
        return item;
    }

    /// <summary>
    /// Gets an instance from the pool (or creates a new one if pool is empty)
    /// </summary>
    private CombatFloatingText Get()
    {
        // Pooled items can be destroyed with their scene objects; Unity's overloaded null check
        // makes those compare equal to null, so the loop drains them until a live one or an empty
        // queue.
        CombatFloatingText item = null;

        // Skip any items that may have been destroyed
        while (pool.Count > 0 && item == null)
        {
            item = pool.Dequeue();
        }

        if (item == null)
        {
            item = CreateInstance();
        }

        return item;
    }

    /// <summary>
    /// Returns an instance back to the pool
    /// </summary>
    public void Release(CombatFloatingText item)
    {
        // Deactivate runs before enqueueing so a pooled item is never left visible.
        if (item == null) return;
        item.Deactivate();
        pool.Enqueue(item);
    }

    private static void LogMissingInstanceOnce()
    {
        // Static flag is never reset, so the warning shows at most once per domain load even
        // across many failed spawns.
        if (!loggedMissingInstance)
        {
            loggedMissingInstance = true;
            Debug.LogWarning("[CombatFloatingTextManager] No instance in scene — floating text will not spawn. Add GridFloatingTextManager (or CombatFloatingTextManager) to the active scene.");
        }
    }

    /// <summary>
    /// Spawns combat floating text with an upward float animation style
    /// </summary>
    public static void SpawnTextWithUpwardFloatStyle(
        string content,
        Vector3 worldPosition,
        float fontSize,
        Color color,
        float popInDuration = 0.2f,
        float floatUpDistance = 110f,
        float floatDuration = 0.6f,
        float fadeOutDuration = 0.6f,
        TMP_FontAsset font = null)
    {
        // Spawning without a manager is a silent no-op after the single warning, so callers need
        // no null check.
        if (Instance == null)
        {
            LogMissingInstanceOnce();
            return;
        }
        CombatFloatingText item = Instance.Get();
        item.ActivateWithUpwardFloatStyle(
            content,
            worldPosition,
            fontSize,
            color,
            popInDuration,
            floatUpDistance,
            floatDuration,
            fadeOutDuration,
            font);
    }

    [SerializeField]
    private string testText = "100";
    [SerializeField]
    private Vector2 testPosition = new Vector2(100, 100);
    [SerializeField]
    private float testFontSize = 120f;
    [SerializeField]
    private Color testColor = Color.red;
    [SerializeField]
    private float testPopInDuration = 0.2f;
    [SerializeField]
    private float testFloatUpDistance = 110f;
    [SerializeField]
    private float testFloatBeforeFadeDuration = 0.6f;
    [SerializeField]
    private float testFadeOutDuration = 0.6f;

    /// <summary>
    /// Private and uncalled here; the test fields above only feed this helper, and the Vector2
    /// position widens to a Vector3 with z = 0.
    /// </summary>
    private void TestSpawnFloatingText()
    {
        SpawnTextWithUpwardFloatStyle(
            testText,
            testPosition,
            testFontSize,
            testColor,
            testPopInDuration,
            testFloatUpDistance,
            testFloatBeforeFadeDuration,
            testFadeOutDuration);
    }

    /// <summary>
    /// Spawns combat floating text with a bounce-in stationary animation style
    /// </summary>
    public static void SpawnTextWithBounceInStationaryStyle(
        string content, 
        Vector3 worldPosition, 
        float fontSize,
        Color color,
        float bounceInDuration = 0.5f,
        float holdDuration = 1.5f,
        float fadeOutDuration = 0.5f,
        TMP_FontAsset font = null)
    {
        if (Instance == null)
        {
            LogMissingInstanceOnce();
            return;
        }
        CombatFloatingText item = Instance.Get();
        item.ActivateWithBounceInStationaryStyle(
            content,
            worldPosition,
            fontSize,
            color,
            bounceInDuration,
            holdDuration,
            fadeOutDuration,
            font);
    }
}
