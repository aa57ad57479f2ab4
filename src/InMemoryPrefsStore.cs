using System.Collections.Generic;

// In-memory IPrefsStore: mirrors PlayerPrefs' "get returns the default for an absent key"
// contract without ever touching the platform preferences store.
internal class InMemoryPrefsStore : IPrefsStore
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public bool HasKey(string key) => values.ContainsKey(key);

    /// <summary>
    /// A stored value of another type falls back to the default, e.g. after SetFloat(k, 1f),
    /// GetInt(k, 0) returns 0.
    /// </summary>
    public int GetInt(string key, int defaultValue) =>
        values.TryGetValue(key, out object value) && value is int i ? i : defaultValue;
    /// <summary>
    /// Setting a key again overwrites it and may change its type.
    /// </summary>
    public void SetInt(string key, int value) => values[key] = value;

    public float GetFloat(string key, float defaultValue) =>
        values.TryGetValue(key, out object value) && value is float f ? f : defaultValue;
    public void SetFloat(string key, float value) => values[key] = value;

    public string GetString(string key, string defaultValue) =>
        values.TryGetValue(key, out object value) && value is string s ? s : defaultValue;
    public void SetString(string key, string value) => values[key] = value;

    /// <summary>
    /// Removing an absent key does nothing.
    /// </summary>
    public void DeleteKey(string key) => values.Remove(key);

    // No-op: nothing is persisted beyond this in-memory dictionary.
    public virtual void Save() { }
}
