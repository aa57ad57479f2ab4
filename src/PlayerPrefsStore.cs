using UnityEngine;

// IPrefsStore over the engine's PlayerPrefs: the store the game uses outside tests.
internal sealed class PlayerPrefsStore : IPrefsStore
{
    /// <summary>
    /// The only instance, since the constructor is private. It holds no state: every call goes
    /// straight to the engine's static PlayerPrefs.
    /// </summary>
    public static readonly PlayerPrefsStore Instance = new PlayerPrefsStore();

    private PlayerPrefsStore()
    {
    }

    public bool HasKey(string key) => PlayerPrefs.HasKey(key);

    public int GetInt(string key, int defaultValue) => PlayerPrefs.GetInt(key, defaultValue);
    public void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);

    public float GetFloat(string key, float defaultValue) => PlayerPrefs.GetFloat(key, defaultValue);
    public void SetFloat(string key, float value) => PlayerPrefs.SetFloat(key, value);

    public string GetString(string key, string defaultValue) => PlayerPrefs.GetString(key, defaultValue);
    public void SetString(string key, string value) => PlayerPrefs.SetString(key, value);

    public void DeleteKey(string key) => PlayerPrefs.DeleteKey(key);

    public void Save() => PlayerPrefs.Save();
}
