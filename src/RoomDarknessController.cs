/*
 * Publishes the current room rectangle and a falloff to global shader properties. The globals
 * start at very wide bounds, written once. SetBounds applies a rectangle immediately, and
 * TweenBounds moves from the current rectangle to a target over time with DOTween. Destroying a
 * controller stops its tween and rewrites the wide defaults.
 */
using DG.Tweening;
using DG.Tweening.Core;
using UnityEngine;

[ExecuteAlways]
public class RoomDarknessController : MonoBehaviour
{
  public const bool Enabled = false;
  public const float FalloffX = 4.5f;
  public const float FalloffZ = 5.5f;
  public const float LitCoreInsetX = 1f;
  public const float LitCoreInsetZ = 0.5f;
  private static readonly int RoomMinId = Shader.PropertyToID("_RoomDarknessMin");
  private static readonly int RoomMaxId = Shader.PropertyToID("_RoomDarknessMax");
  private static readonly int FalloffId = Shader.PropertyToID("_RoomDarknessFalloff");
  /// <summary>
  /// Shared by all instances; ResetGlobalDefaults clears it to force the defaults to be written
  /// again.
  /// </summary>
  private static bool globalsInitialized;
  private Rect currentBounds;
  private bool hasBounds;
  private Tween boundsTween;

  public static RoomDarknessController Create(Transform parent)
  {
    GameObject gameObject = new GameObject("RoomDarknessController");
    if (parent != null)
      gameObject.transform.SetParent(parent, false);
    return gameObject.AddComponent<RoomDarknessController>();
  }

  public static Rect Union(Rect a, Rect b)
  {
    // Returns the smallest rectangle that contains both inputs.
    return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
  }

  public static void EnsureGlobalDefaults()
  {
    if (RoomDarknessController.globalsInitialized)
      return;
    RoomDarknessController.globalsInitialized = true;
    Shader.SetGlobalVector(RoomDarknessController.FalloffId, new Vector4(RoomDarknessController.FalloffX, RoomDarknessController.FalloffZ, 0.0f, 0.0f));
    // ±100000 is wide enough to contain any ordinary position before a room is set.
    Shader.SetGlobalVector(RoomDarknessController.RoomMinId, new Vector4(-100000f, -100000f, 0.0f, 0.0f));
    Shader.SetGlobalVector(RoomDarknessController.RoomMaxId, new Vector4(100000f, 100000f, 0.0f, 0.0f));
  }

  public static void ResetGlobalDefaults()
  {
    RoomDarknessController.globalsInitialized = false;
    RoomDarknessController.EnsureGlobalDefaults();
  }

  public void SetBounds(Rect bounds)
  {
    this.KillTween();
    this.currentBounds = bounds;
    this.hasBounds = true;
    RoomDarknessController.ApplyBounds(bounds);
  }

  public void TweenBounds(Rect target, float duration)
  {
    // Without a previous rectangle there is no start to interpolate from, so the target is applied
    // at once; a zero or negative duration does the same.
    if (!this.hasBounds || (double) duration <= 0.0)
    {
      this.SetBounds(target);
    }
    else
    {
      this.KillTween();
      Rect start = this.currentBounds;
      // The tween drives t from 0 to 1 and lerps between the captured start and the target. It
      // stores each step in currentBounds, so a later tween starts from the partial position.
      this.boundsTween = DOTween.To(() => 0.0f, t =>
      {
        this.currentBounds = RoomDarknessController.LerpRect(start, target, t);
        RoomDarknessController.ApplyBounds(this.currentBounds);
      }, 1f, duration);
    }
  }

  private static Rect LerpRect(Rect a, Rect b, float t)
  {
    return Rect.MinMaxRect(Mathf.Lerp(a.xMin, b.xMin, t), Mathf.Lerp(a.yMin, b.yMin, t), Mathf.Lerp(a.xMax, b.xMax, t), Mathf.Lerp(a.yMax, b.yMax, t));
  }

  private static void ApplyBounds(Rect roomRect)
  {
    RoomDarknessController.EnsureGlobalDefaults();
    // The inset is capped at 1 horizontally and 0.5 vertically, so the lit core width is max(width
    // - 2, 0.5) and its height is max(height - 1, 0.5). Example: a 1.5-wide room gets an inset of
    // 0.5 and a core 0.5 wide.
    float insetX = Mathf.Min(1f, roomRect.width * 0.5f - 0.25f);
    float insetY = Mathf.Min(0.5f, roomRect.height * 0.5f - 0.25f);
    Shader.SetGlobalVector(RoomDarknessController.RoomMinId, new Vector4(roomRect.xMin + insetX, roomRect.yMin + insetY, 0.0f, 0.0f));
    Shader.SetGlobalVector(RoomDarknessController.RoomMaxId, new Vector4(roomRect.xMax - insetX, roomRect.yMax - insetY, 0.0f, 0.0f));
  }

  private void KillTween()
  {
    if (this.boundsTween != null && this.boundsTween.IsActive())
      this.boundsTween.Kill();
    this.boundsTween = null;
  }

  private void OnDestroy()
  {
    this.KillTween();
    // Resets the shared globals for all shaders, not just this controller's bounds.
    RoomDarknessController.ResetGlobalDefaults();
  }
}
