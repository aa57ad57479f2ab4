using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;

/// <summary>
/// The pause book's landing: the book squashes a little and settles back,
/// while its cast shadow on the room tightens onto it.
///
/// The squash keeps the book's foot in place: it scales about its top pivot
/// and moves down by what it loses. Without motion nothing plays.
/// </summary>
public sealed class PauseLanding : MonoBehaviour {
    /// <summary>The squash's start after the landing begins (150 ms).</summary>
    public const float Start = 0.15f;

    /// <summary>
    /// How much the book squashes at the bottom of its fall, before it
    /// settles back.
    /// </summary>
    public const float Squash = 0.985f;

    /// <summary>It squashes down over this long (60 ms) ...</summary>
    public const float SquashIn = 0.06f;

    /// <summary>... then settles back over this long (120 ms).</summary>
    public const float SquashOut = 0.12f;

    /// <summary>Its cast shadow starts this much bigger than at rest (it is scale 1), tightening back onto the book.</summary>
    private const float CastFrom = 1.12f;

    /// <summary>The cast shadow's tightening runs over this long (370 ms).</summary>
    private const float CastIn = 0.37f;

    [Tooltip("The book's root (its pivot at its top centre): squashed about its foot.")]
    [SerializeField] private RectTransform book;
    [Tooltip("The book's cast shadow on the room: it tightens as the book lands.")]
    [SerializeField] private RectTransform cast;

    private Sequence sequence;
    private Vector2 rest;

    /// <summary>The playing landing, or null when at rest.</summary>
    public Sequence Playing => sequence != null && sequence.IsActive() ? sequence : null;

    /// <summary>The book's height scale after `u` of the landing (1 before it and at rest).</summary>
    public static float SquashAt(float u) {
        // The squash-in share of the run: 0.06 / 0.18 ≈ 0.333.
        float down = SquashIn / (SquashIn + SquashOut);
        if (u <= 0f || u >= 1f) return 1f;
        if (u < down) {
            float t = u / down;
            // Quadratic ease-in from 1 down to 0.985; at u = 1/6, t = 0.5, giving ≈ 0.99625.
            return Mathf.Lerp(1f, Squash, t * t);        // falls in, gathering speed
        }
        float s = (u - down) / (1f - down);
        return Mathf.Lerp(Squash, 1f, 1f - (1f - s) * (1f - s));   // settles (OutQuad)
    }

    /// <summary>Plays a landing from the start. Without motion the book stays where layout put it.</summary>
    public void Play() {
        Complete();
        if (!HostUiMotion.Enabled || book == null) return;
        // The rest position is captured once per play and restored at the end, so layout changes
        // made mid-landing are overwritten.
        rest = book.anchoredPosition;
        float height = book.rect.height;
        sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
        if (cast != null) {
            // The shadow starts scaled up at once and tightens from time 0, before the squash
            // starts at 150 ms.
            cast.localScale = new Vector3(CastFrom, CastFrom, 1f);
            sequence.Insert(0f, cast.DOScale(1f, CastIn).SetEase(Ease.OutCubic));
        }
        // A linear 0-to-1 drive over 180 ms, with the curve shaping done in SquashAt.
        sequence.Insert(Start, DOVirtual.Float(0f, 1f, SquashIn + SquashOut, (float u) => {
            Pose(SquashAt(u), height);
        }).SetEase(Ease.Linear));
        sequence.OnComplete(Rest);
    }

    public void Complete() {
        if (sequence != null && sequence.IsActive()) sequence.Complete();
        // A complete sequence already ran Rest through OnComplete; a killed one leaves the pose as
        // it was.
        sequence = null;
    }

    private void Pose(float squash, float height) {
        book.localScale = new Vector3(1f, squash, 1f);
        // With a top pivot the foot would rise by (1 - squash) × height; moving down that much
        // keeps the foot fixed. For 560 px at 0.985 that is 8.4 px.
        book.anchoredPosition = rest - new Vector2(0f, (1f - squash) * height);
    }

    private void Rest() {
        if (book != null) {
            book.localScale = Vector3.one;
            book.anchoredPosition = rest;
        }
        if (cast != null) cast.localScale = Vector3.one;
    }

    private void OnDisable() => Complete();
}
