/*
 * Plays a settings page's entrance: each given row slides from an offset back to its resting local
 * position while the Graphics under it fade from zero to full alpha, starting one after another.
 * Resting positions and faded Graphics are recorded so that Settle can snap everything to its
 * final state. Settle runs before each play, on disable, and when the sequence completes.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

public sealed class SettingsPageMotion : MonoBehaviour, IHostMotion
{
    [SerializeField]
    private HostUiKit kit;

    [Tooltip("How far a turned-to page's rows slide in from the side the player turned to.")]
    [SerializeField]
    private float turnSlide = 30f;

    private readonly List<(RectTransform row, Vector3 restingPosition)> moved = new List<(RectTransform, Vector3)>();
    private readonly List<Graphic> inked = new List<Graphic>();

    private Sequence sequence;

    public bool IsPlaying => sequence != null && sequence.IsActive() && sequence.IsPlaying();

    public void PlayIn(IReadOnlyList<RectTransform> parts, int direction)
    {
        Settle();

        if (!HostUiMotion.Enabled || parts == null || parts.Count == 0)
            return;

        HostMotionTimings timings = kit != null ? kit.Motion : HostMotionTimings.Default;
        // A direction of zero means the page opened rather than turned, so rows start a quarter of
        // dimIn late and rise from below; otherwise they slide sideways by turnSlide on the sign
        // of direction.
        float zero = direction == 0 ? timings.dimIn * 0.25f : 0f;
        // The stagger is capped so the last row starts early enough to land by rowsLandBy.
        // Example: rowStagger 0.05, rowsLandBy 0.4, rowIn 0.25, zero 0 and five parts give
        // min(0.05, 0.15 / 4 = 0.0375) = 0.0375.
        float step = parts.Count > 1
            ? Mathf.Min(timings.rowStagger, Mathf.Max(0f, timings.rowsLandBy - timings.rowIn - zero) / (parts.Count - 1))
            : 0f;
        Vector3 offset = direction == 0
            ? new Vector3(0f, -timings.rowRise, 0f)
            : new Vector3(turnSlide * Mathf.Sign(direction), 0f, 0f);

        Sequence play = DOTween.Sequence().SetUpdate(true).SetTarget(this);
        for (int i = 0; i < parts.Count; i++)
        {
            RectTransform row = parts[i];
            if (row == null)
                continue;

            float start = zero + i * step;
            Vector3 rest = row.localPosition;
            moved.Add((row, rest));
            row.localPosition = rest + offset;
            play.Insert(start, row.DOLocalMove(rest, timings.rowIn).SetEase(Ease.OutCubic));

            // Each row's Graphics occupy their own range of inked, so its fade tween only touches
            // that range.
            int first = inked.Count;
            inked.AddRange(row.GetComponentsInChildren<Graphic>());
            int count = inked.Count - first;
            if (count == 0)
                continue;
            SetInk(first, count, 0f);
            play.Insert(start, DOVirtual.Float(0f, 1f, timings.rowIn, a => SetInk(first, count, a)).SetEase(Ease.OutQuad));
        }
        play.OnComplete(Rest);
        sequence = play;
    }

    public void Settle()
    {
        if (sequence != null && sequence.IsActive())
            sequence.Kill();
        sequence = null;
        Rest();
    }

    private void Rest()
    {
        foreach (var (row, resting) in moved)
        {
            if (row != null)
                row.localPosition = resting;
        }
        moved.Clear();

        SetInk(0, inked.Count, 1f);
        inked.Clear();
    }

    private void SetInk(int first, int count, float alpha)
    {
        for (int i = first; i < first + count; i++)
        {
            if (inked[i] != null)
                inked[i].canvasRenderer.SetAlpha(alpha);
        }
    }

    private void OnDisable()
    {
        Settle();
    }
}
