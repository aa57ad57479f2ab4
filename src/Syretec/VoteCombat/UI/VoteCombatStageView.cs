/*
 * Holds two parts of the vote board's view: an immutable model for one vote circle, and a callout
 * that shows one big stroked line of text. The model derives its fill, ghost, dash and alpha flags
 * from its state alone. Create builds the callout hidden under a stretched row. Play is a
 * coroutine the caller runs to show one line: the text scales in with an overshoot, holds, then
 * scales out. Hide cancels whatever is running.
 */
using System;
using System.Collections;
using DG.Tweening;
using TMPro;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
  public sealed class VoteCircleViewModel
  {
    public const float OptionalEmptyAlpha = 0.55f;
    public const float CharacterSlotEmptyPortraitAlpha = 0.35f;
    public const float GhostDesaturation = 0.4f;

    public VoteCircleViewModel(
      int index,
      VoteCircleState state,
      bool optional,
      string voterId,
      string portraitKey,
      VoteCircleRingKind ringKind,
      string colorKey)
    {
      Index = index;
      State = state;
      Optional = optional;
      VoterId = voterId;
      PortraitKey = portraitKey;
      RingKind = ringKind;
      ColorKey = colorKey;
    }

    public int Index { get; }
    public VoteCircleState State { get; }
    public bool Optional { get; }
    public string VoterId { get; }
    public string PortraitKey { get; }
    public VoteCircleRingKind RingKind { get; }
    public string ColorKey { get; }
    /// <summary>
    /// Only these four states count as filled; every other state reads as empty.
    /// </summary>
    public bool IsFilled =>
      State == VoteCircleState.RequiredFilled ||
      State == VoteCircleState.OptionalFilled ||
      State == VoteCircleState.CharacterSlotFilled ||
      State == VoteCircleState.GhostFilled;
    public bool IsGhost => State == VoteCircleState.GhostFilled;
    public bool IsDashed => State == VoteCircleState.OptionalEmpty;
    /// <summary>
    /// Only an empty optional circle is faded; every other state is fully opaque.
    /// </summary>
    public float Alpha => State == VoteCircleState.OptionalEmpty ? OptionalEmptyAlpha : 1;
    public float PortraitAlpha => State == VoteCircleState.CharacterSlotEmpty ? CharacterSlotEmptyPortraitAlpha : 1;
  }

  /// <summary>The director's own big line on the live board, over
  /// everything: grows from nothing with an overshoot, holds, shrinks
  /// away.</summary>
  public sealed class VoteCombatBannerCallout : MonoBehaviour
  {
    public const float InSeconds = 0.35f;
    public const float OutSeconds = 0.25f;
    public const float StrokeWidth = 0.6f;

    RectTransform label;
    TMP_FontAsset displayFont;
    Color strokeInk;
    TextMeshProUGUI face;
    TextMeshProUGUI stroke;
    Sequence sequence;

    public static VoteCombatBannerCallout Create(Transform parent, VoteCombatUiKit kit)
    {
      RectTransform row = VoteCombatUiFactory.Stretch("BeatCallout", parent);
      VoteCombatBannerCallout callout = row.gameObject.AddComponent<VoteCombatBannerCallout>();
      callout.displayFont = kit.DisplayFont;
      callout.strokeInk = kit.StrokeInk;
      callout.face = VoteCombatUiFactory.StrokedText("Label", row, kit.DisplayFont, 120, new Color(1f, 0.95f, 0.84f, 1f), kit.StrokeInk, StrokeWidth, TextAlignmentOptions.Center, out callout.stroke);
      callout.face.textWrappingMode = TextWrappingModes.NoWrap;
      callout.stroke.textWrappingMode = TextWrappingModes.NoWrap;
      // The label is the shared parent of the face and stroke texts, so scaling it scales both
      // together.
      callout.label = (RectTransform)callout.face.transform.parent;
      VoteCombatUiFactory.Place(callout.label, new Vector2(0f, 90f), new Vector2(1500f, 200f));
      callout.label.gameObject.SetActive(false);
      return callout;
    }

    public System.Collections.IEnumerator Play(
      string text,
      float totalSeconds,
      float speed,
      bool motion)
    {
      // Every duration below is divided by this. Speeds under 0.25 are raised to 0.25, so zero
      // never divides: at speed 1 the grow takes 0.35 s and the shrink 0.25 s.
      float fast = Mathf.Max(VoteCombatBannerCallout.OutSeconds, speed);
      VoteCombatScriptFont.SetStrokedText(face, stroke, displayFont, text, StrokeWidth, strokeInk, 0.3f, false);
      label.gameObject.SetActive(true);
      // Cancels an earlier Play's tween, so the newest line takes over the label.
      sequence?.Kill();
      // The hold is what is left after growing and shrinking. With totalSeconds 2 that is 2 − 0.35
      // − 0.25 = 1.4 s. Under 0.6 s it is 0, and the whole run then lasts longer than
      // totalSeconds.
      float hold = Mathf.Max(0f, totalSeconds - VoteCombatBannerCallout.InSeconds - VoteCombatBannerCallout.OutSeconds);
      if (!motion)
      {
        label.localScale = Vector3.one;
        // Without motion the line simply shows at full size for the scaled total, in real time.
        yield return new WaitForSecondsRealtime(totalSeconds / fast);
        Hide();
        yield break;
      }
      label.localScale = Vector3.zero;
      // SetUpdate(true) runs the tween on unscaled time, like the realtime wait above. SetLink
      // kills it along with the GameObject.
      sequence = DOTween.Sequence()
        .Append(label.DOScale(1f, VoteCombatBannerCallout.InSeconds / fast).SetEase(Ease.OutBack))
        .AppendInterval(hold / fast)
        .Append(label.DOScale(0f, VoteCombatBannerCallout.OutSeconds / fast).SetEase(Ease.InBack))
        .SetUpdate(true)
        .SetLink(gameObject);
      Sequence running = sequence;
      while (running.IsActive() && running.IsPlaying())
      {
        yield return null;
      }
      // If a later Play or a Hide has replaced the sequence, this run leaves the newer line alone.
      if (sequence == running)
      {
        Hide();
      }
    }

    public void Hide()
    {
      sequence?.Kill();
      sequence = null;
      if (label != null)
      {
        // Restores full scale while inactive, so nothing is left shrunk after an interrupted
        // tween.
        label.localScale = Vector3.one;
        label.gameObject.SetActive(false);
      }
    }

    void OnDestroy()
    {
      sequence?.Kill();
    }
  }
}
