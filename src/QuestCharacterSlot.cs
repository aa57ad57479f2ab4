using System;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One quest-character slot, shared by the lobby backdrop and the quest runtime:
/// Spine plate + optional speaker nameplate.
/// </summary>
public class QuestCharacterSlot : MonoBehaviour
{
  [SerializeField] private CharacterRepresentationSlot slot;
  [SerializeField] private RectTransform rectTransform;
  [SerializeField] private CanvasGroup canvasGroup;
  [SerializeField] private TextMeshProUGUI nameLabel;
  private Tween nameLabelFadeTween;

  public CharacterRepresentationSlot Slot => slot;
  public RectTransform RectTransform => rectTransform;
  public CanvasGroup CanvasGroup => canvasGroup;
  public TextMeshProUGUI SpeakerNameLabel => nameLabel;
  public QuestCharacter Character { get; private set; }

  void OnDestroy()
  {
    nameLabelFadeTween?.Kill();
  }

  // --- Figure extents ---

  /// <summary>
  /// The visible-pixel extent of the drawing as laid out in this slot, or false
  /// while nothing has drawn.
  /// </summary>
  public bool TryMeasureFigure(out Rect figure)
  {
    // Assigned up front because the out parameter must be set even when the graphic is missing and
    // the chain stops early.
    figure = default;
    SkeletonGraphic graphic = Graphic;
    return graphic != null
      && graphic.IsValid
      && (PaperStandeeSilhouette.TryDrawnBoundsIn(graphic, transform, effects, out figure)
        || SkeletonGraphicExtent.TryMeasure(graphic, transform, out figure));
  }

  /// <summary>
  /// Invokes <paramref name="measured"/> on every draw of the Spine during the
  /// <see cref="SettleSeconds"/> after its first draw, then stops listening.
  /// </summary>
  public void MeasureAsItDraws(Action<Rect> measured)
  {
    SkeletonGraphic graphic = Graphic;
    if (graphic == null)
      return;
    // Negative marks the window as not yet started; the deadline is fixed by the first draw, not
    // by this call, so a slow first load still gets the full settle time.
    float until = -1f;
    void Measure(SkeletonGraphic drawn)
    {
      if (until < 0f)
        until = Time.unscaledTime + SettleSeconds;
      // The handler removes itself once the slot is destroyed or the window has passed, so a
      // graphic that keeps redrawing never calls back into a dead slot.
      if (this == null || Time.unscaledTime > until)
      {
        drawn.OnMeshAndMaterialsUpdated -= Measure;
        return;
      }

      if (TryMeasureFigure(out Rect figure))
        measured(figure);
    }
    graphic.OnMeshAndMaterialsUpdated += Measure;
  }

  /// <summary>How long after the first draw <see cref="MeasureAsItDraws"/> keeps measuring.</summary>
  public const float SettleSeconds = 0.25f;

  private SkeletonGraphic Graphic =>
    slot != null ? slot.Spine()?.spineUIAnimationController?.skeletonGraphic : null;

  private readonly List<bool> effects = new List<bool>();

  /// <summary>
  /// The nameplate's text bounds, mapped into <paramref name="space"/>. False while the
  /// nameplate is absent, hidden, or empty.
  /// </summary>
  public bool TryNameplateIn(Transform space, out Rect words)
  {
    words = default;
    if (nameLabel == null || !nameLabel.gameObject.activeInHierarchy || string.IsNullOrEmpty(nameLabel.text))
      return false;
    Bounds text = nameLabel.textBounds;
    // A label that is active with text but not yet laid out reports zero width, which would give
    // an empty rect.
    if (text.size.x <= 0f)
      return false;
    Transform label = nameLabel.transform;
    Vector2 a = space.InverseTransformPoint(label.TransformPoint(text.min));
    Vector2 b = space.InverseTransformPoint(label.TransformPoint(text.max));
    // Min and max are taken again because a flipped or rotated chain can swap the corners, which
    // would give a negative-size rect.
    words = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    return true;
  }

  /// <summary>
  /// Rests the nameplate on a figure whose top edge is <paramref name="figureTop"/>:
  /// half the label's scaled height above it.
  /// </summary>
  public void RestNameplateOn(float figureTop)
  {
    if (nameLabel == null)
      return;
    RectTransform label = nameLabel.rectTransform;
    // Offset by half the scaled height, so a label at scale 2 and height 30 sits 30 above the
    // figure top; this places the label's edge on the figure when its pivot is centred.
    label.anchoredPosition = new Vector2(label.anchoredPosition.x, figureTop + label.rect.height * label.localScale.y / 2f);
  }

  /// <summary>
  /// Shows the nameplate — fading it in when the slot isn't already showing one.
  /// </summary>
  public void ShowNameLabel(string displayName, float fadeSeconds = 0f)
  {
    if (nameLabel == null)
      return;
    // A running hide fade would otherwise finish later and deactivate the label just shown.
    nameLabelFadeTween?.Kill();
    // Fading only applies when the label is inactive, so re-showing a visible name just swaps text
    // without flicker.
    bool fade = fadeSeconds > 0f && !nameLabel.gameObject.activeSelf;
    nameLabel.alpha = fade ? 0f : 1f;
    nameLabel.text = displayName;
    nameLabel.gameObject.SetActive(true);
    if (fade)
      nameLabelFadeTween = nameLabel.DOFade(1f, fadeSeconds);
  }

  public void HideNameLabel()
  {
    if (nameLabel == null)
      return;
    nameLabelFadeTween?.Kill();
    // Alpha is reset to 1 after hiding so a later show without a fade appears at full opacity.
    nameLabelFadeTween = nameLabel.DOFade(0f, 0.3f).OnComplete(() =>
    {
      nameLabel.gameObject.SetActive(false);
      nameLabel.alpha = 1f;
    });
  }

  /// <summary>
  /// Faces the loaded character toward stage-right when asked. A no-op without a
  /// loaded character.
  /// </summary>
  public void SetFacingDirection(bool faceRightward)
  {
    if (slot == null || !slot.HasValidLoadedCharacter())
      return;
    slot.Spine()?.SetFacingDirection(faceRightward);
  }

  /// <summary>
  /// Records which character this slot holds.
  /// </summary>
  public void BindCharacter(QuestCharacter character)
  {
    Character = character;
  }

}
