using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The tuned numbers of the paper rooms' lighting: key light, fill lights,
/// point lights, ambient, hung shadows and the characters' glow, kept in one
/// asset the rooms can point at.
/// </summary>
[CreateAssetMenu(fileName = "LabyrinthLighting", menuName = "RenraVo/Papercraft/Lighting Profile")]
public sealed class PapercraftLightingProfile : ScriptableObject
{
    /// <summary>Fires when a profile asks to be reapplied (<see cref="NotifyChanged"/>).</summary>
    public static event Action<PapercraftLightingProfile> Changed;

    /// <summary>
    /// A hidden, unsaved profile holding the built-in default numbers,
    /// created on first use.
    /// </summary>
    public static PapercraftLightingProfile Defaults
    {
        get
        {
            // A Unity null check, so a default destroyed by a domain reload or scene teardown is
            // made again rather than handed out dead.
            if (defaults == null)
            {
                defaults = CreateInstance<PapercraftLightingProfile>();
                defaults.name = "LabyrinthLighting (built-in defaults)";
                // HideAndDontSave keeps the defaults out of the hierarchy and out of saved scenes
                // and assets, and unloading scenes leaves them alive.
                defaults.hideFlags = HideFlags.HideAndDontSave;
            }

            return defaults;
        }
    }
    static PapercraftLightingProfile defaults;

    /// <summary>
    /// Fires Changed for this profile, so whatever lights itself by it can
    /// pick up the current numbers.
    /// </summary>
    public void NotifyChanged()
    {
        // Subscribers are static, so a listener that is never removed keeps firing for every
        // profile, not just the one it lights by.
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Unity calls this after every inspector edit and on load, so rooms repaint while the numbers
    /// are dragged.
    /// </summary>
    void OnValidate()
    {
        NotifyChanged();
    }

    [Header("Key light: the soft window light, the scene's sun, casts the room's shadow")]
    [Tooltip("Pitch (x), yaw (y) and roll (z) in degrees. The grid camera looks along +Z: a yaw between 270 and 90 lights the back wall, the opposite yaws light the floor from behind the room and leave the back wall to the fills and the fires.")]
    public Vector3 keyEuler = new Vector3(68f, 315f, 0f);
    public Color keyColor = new Color(1f, 0.995f, 0.985f);
    public float keyIntensity = 1.05f;
    /// <summary>
    /// 0 leaves the key's shadow off entirely, 1 makes it fully dark.
    /// </summary>
    [Range(0f, 1f)] public float keyShadowStrength = 0.88f;
    public float keyShadowBias = 0.015f;
    public float keyShadowNormalBias = 0.01f;

    [Header("Fill lights: directional and shadowless")]
    public List<PaperFillLight> fills = new List<PaperFillLight>
    {
        new PaperFillLight("Paper cool fill", new Vector3(55f, 45f, 0f), new Color(0.86f, 0.92f, 1f), 0.25f),
    };

    [Header("Room lights: point lights placed from the room's centre, lit like the fires")]
    [Tooltip("Reach the paper shaders through the room's light array (PaperFireLights), the way the torches and braziers do, so they cost no draw calls.")]
    public List<PaperRoomLight> roomLights = new List<PaperRoomLight>();

    [Header("Ambient: flat, and the tabletop's reflection")]
    public Color ambient = new Color(0.17f, 0.19f, 0.23f);

    [Header("Hung shadows: what hangs on a wall shades the wall behind it")]
    [Tooltip("Where the vines', posters' and canvases' shadows fall from: pitch (x) and yaw (y) in degrees, like the key. From in front of the room, so a piece's shadow lands on the wall it hangs on. (68, 315) is the key light the rooms had before 2026-10-06.")]
    public Vector3 wallShadowEuler = new Vector3(68f, 315f, 0f);
    [Tooltip("How dark a hung piece's shadow makes its wall. 0 = no hung shadows: the pieces cast key-light shadows as authored.")]
    [Range(0f, 1f)] public float wallShadowStrength;
    [Tooltip("The width of a hung shadow's soft edge, in world units.")]
    public float wallShadowSoftness = 0.03f;

    [Header("Characters")]
    [Tooltip("The share of their own colour the characters give off on top of the light they get, so the cast reads on a dim set whichever side the key comes from. 0 = lit only.")]
    [Range(0f, 1f)] public float characterGlow;
}

/// <summary>
/// One directional fill light: where it points, its colour and strength.
/// </summary>
[Serializable]
public struct PaperFillLight
{
    [Tooltip("The light's object name in the room, e.g. 'Paper warm fill'.")]
    public string name;
    [Tooltip("Pitch (x), yaw (y) and roll (z) in degrees, like the key.")]
    public Vector3 euler;
    public Color color;
    public float intensity;

    public PaperFillLight(string name, Vector3 euler, Color color, float intensity)
    {
        this.name = name;
        this.euler = euler;
        this.color = color;
        this.intensity = intensity;
    }
}

/// <summary>
/// One point light: its place in the room, colour, strength and reach.
/// </summary>
[Serializable]
public struct PaperRoomLight
{
    [Tooltip("The light's object name in the room, e.g. 'Paper sky light'.")]
    public string name;
    [Tooltip("From the room's walkable centre, in world units: +x to the right, +y up, +z away from the camera.")]
    public Vector3 offset;
    public Color color;
    public float intensity;
    public float range;

    public PaperRoomLight(string name, Vector3 offset, Color color, float intensity, float range)
    {
        this.name = name;
        this.offset = offset;
        this.color = color;
        this.intensity = intensity;
        this.range = range;
    }
}
