using System;
using Syretec;
using Sirenix.OdinInspector;

[Serializable]
public class PresetResponse // One of the preset response
{
    public string textKey;
    /// <summary>
    /// Key of the line shown after this response is picked.
    /// </summary>
    public string nextLineKey;
}
