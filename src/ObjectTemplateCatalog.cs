using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

/// <summary>
/// Loads <c>grid/objects/object-catalog.json</c> from streaming assets: the
/// <see cref="RoomObject"/> templates keyed by name, used to instantiate room objects.
/// </summary>
public class ObjectTemplateCatalog
{
    private readonly Dictionary<string, RoomObject> templates;

    public ObjectTemplateCatalog(Dictionary<string, RoomObject> templates)
    {
        // A null dictionary, such as one from a missing file or empty JSON, becomes an empty
        // catalog, so lookups just miss.
        this.templates = templates ?? new Dictionary<string, RoomObject>();
    }

    // Loaded once, on first access.
    private static ObjectTemplateCatalog _instance;
    public static ObjectTemplateCatalog Instance
    {
        get
        {
            // The load is lazy and has no locking, so it is meant for main-thread use. A failed
            // load still caches the empty catalog, and the file is never retried.
            if (_instance == null)
                _instance = LoadFromStreamingAssets();
            return _instance;
        }
    }

    public IEnumerable<RoomObject> Templates => templates.Values;

    public IEnumerable<string> TemplateKeys => templates.Keys;

    public bool TryGetTemplate(string key, out RoomObject template)
    {
        // Dictionary lookup throws on a null key, so null and empty keys are answered as misses up
        // front.
        if (!string.IsNullOrEmpty(key))
            return templates.TryGetValue(key, out template);

        template = null;
        return false;
    }

    /// <summary>Instantiate a new <see cref="RoomObject"/> with the given id and pos, merged with
    /// the named template; returns null on a missing key.</summary>
    public RoomObject Instantiate(string key, string id, int[] pos)
    {
        if (!TryGetTemplate(key, out var template))
        {
            Debug.LogWarning($"[ObjectTemplateCatalog] No template for key '{key}'");
            return null;
        }

        // The caller's id and pos are set first, and the template is merged onto them after. Which
        // fields win is decided by RoomObjectTemplateMerge.Apply.
        var instance = new RoomObject { id = id, pos = pos };
        RoomObjectTemplateMerge.Apply(instance, template);
        return instance;
    }

    /// <summary>Read the streaming-assets copy of `object-catalog.json` and deserialize all templates.</summary>
    private static ObjectTemplateCatalog LoadFromStreamingAssets()
    {
        string path = Path.Combine(Application.streamingAssetsPath, "grid", "objects", "object-catalog.json");
        if (!File.Exists(path))
        {
            Debug.LogError($"[ObjectTemplateCatalog] Catalog file not found: {path}");
            return new ObjectTemplateCatalog(null);
        }

        var json = File.ReadAllText(path);
        var settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        var file = JsonConvert.DeserializeObject<CatalogFile>(json, settings);
        return new ObjectTemplateCatalog(file?.templates);
    }

    /// <summary>Root schema matching the JSON shape `{ "templates": { "<key>": { ...RoomObject } } }`.</summary>
    private class CatalogFile
    {
        public Dictionary<string, RoomObject> templates = new Dictionary<string, RoomObject>();
    }
}
