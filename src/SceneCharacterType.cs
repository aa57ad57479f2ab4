/// <summary>
/// Whether a scene character is placed in the scene or on a canvas.
/// </summary>
public enum SceneCharacterType
{
    InScene,
    Canvas
}
