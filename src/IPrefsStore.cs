/// <summary>
/// Key-value preference storage.
/// </summary>
internal interface IPrefsStore
{
    bool HasKey(string key);
    /// <summary>
    /// Each getter takes a fallback value typed to match its setter. Ints, floats and strings have
    /// separate get and set pairs.
    /// </summary>
    int GetInt(string key, int defaultValue);
    void SetInt(string key, int value);
    float GetFloat(string key, float defaultValue);
    void SetFloat(string key, float value);
    string GetString(string key, string defaultValue);
    void SetString(string key, string value);
    void DeleteKey(string key);
    /// <summary>
    /// Takes no key, so it acts on the store as a whole.
    /// </summary>
    void Save();
}
