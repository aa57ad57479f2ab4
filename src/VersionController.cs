using System;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class VersionInfo
{
    /// <summary>
    /// Compared as float versions, so 1.10 equals 1.1.
    /// </summary>
    public float requireUpgrade;  // 강제 업데이트 버전
    public float suggestUpgrade;  // 권장 업데이트 버전
    public string link;           // 업데이트 링크
}

[Serializable]
public class VersionData
{
    /// <summary>
    /// Per-store settings; either may be null when absent from the data.
    /// </summary>
    public VersionInfo ios;
    public VersionInfo android;
}
