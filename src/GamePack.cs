using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// A selectable game.
/// </summary>
public class GamePack : MonoBehaviour
{
    /// <summary>
    /// Inspector-set fields on a scene component, with no validation here.
    /// </summary>
    public string id;
    public string title;
    public string imageName;
}
