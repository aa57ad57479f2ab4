using DG.Tweening;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// Moves the letters of a single-line label so the gaps between their ink
    /// are even, once TMP has laid them out. Each letter keeps its own shape:
    /// it moves, it does not redraw.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public sealed class EvenLetterGaps : MonoBehaviour
    {
        TMP_Text label;

        void OnEnable()
        {
            label = GetComponent<TMP_Text>();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
            // Marking properties changed makes TMP relayout and raise the text-changed event, so
            // the letters are evened on enable.
            label.havePropertiesChanged = true;
        }

        void OnDisable() => TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);

        void OnTextChanged(Object changed)
        {
            if (changed == label) Even();
        }

        /// <summary>
        /// The horizontal shifts that make the gaps between the glyphs' ink
        /// edges even. The first glyph stays where it lay and the last ends
        /// where it ended; fewer than three glyphs are left alone.
        /// </summary>
        public static float[] Shifts(float[] min, float[] max)
        {
            var count = min.Length;
            var shift = new float[count];
            if (count < 3) return shift;
            var inked = 0f;
            for (int i = 0; i < count; i++) inked += max[i] - min[i];
            // spacing is the free span shared between count - 1 gaps: ink from 0 to 30 with 24
            // units of glyphs across 4 glyphs gives gaps of 2.
            var spacing = (max[count - 1] - min[0] - inked) / (count - 1);
            var edge = max[0];
            for (int i = 1; i < count; i++)
            {
                // Each glyph is placed one gap after the previous glyph's moved ink edge; the last
                // lands where it ended because the gaps sum to the free span.
                shift[i] = edge + spacing - min[i];
                edge = max[i] + shift[i];
            }
            return shift;
        }

        void Even()
        {
            var info = label.textInfo;
            var count = 0;
            for (int i = 0; i < info.characterCount; i++) if (info.characterInfo[i].isVisible) count++;
            // Multi-line text is left as laid out, since the evening assumes one row.
            if (count < 3 || info.lineCount != 1) return;

            var visible = new int[count];
            var mins = new float[count];
            var maxs = new float[count];
            for (int i = 0, n = 0; i < info.characterCount; i++)
            {
                var character = info.characterInfo[i];
                if (!character.isVisible) continue;
                visible[n] = i;
                mins[n] = character.bottomLeft.x;
                maxs[n] = character.topRight.x;
                n++;
            }
            var shift = Shifts(mins, maxs);

            for (int k = 0; k < count; k++)
            {
                var character = info.characterInfo[visible[k]];
                var vertices = info.meshInfo[character.materialReferenceIndex].vertices;
                var delta = new Vector3(shift[k], 0f, 0f);
                for (int v = 0; v < 4; v++) vertices[character.vertexIndex + v] += delta;
            }
            label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }
    }

    /// <summary>
    /// A soft glow that breathes: its alpha and size swell over their rest on a
    /// slow wave. Each instance draws its own period from a min..max band, so
    /// several glows do not breathe as one.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public sealed class IdleGlow : HostIdleMotion
    {
        [SerializeField, Min(0.5f)] float minPeriod = 2.2f;
        [SerializeField, Min(0.5f)] float maxPeriod = 3.4f;
        [Tooltip("How far the glow's alpha swells over its rest, as a share of it.")]
        [SerializeField, Range(0f, 1f)] float swell = 0.45f;
        [Tooltip("How far its size swells, as a share.")]
        [SerializeField, Range(0f, 0.2f)] float grow = 0.06f;

        Graphic glow;
        float restAlpha;
        Vector3 restScale;

        protected override void CaptureRest()
        {
            glow = GetComponent<Graphic>();
            restAlpha = glow.color.a;
            restScale = transform.localScale;
        }

        protected override void Pose(float seconds, float weight)
        {
            // Hash01(0) gives this instance its own spot in the band, so periods differ between
            // glows; a max below min collapses to min.
            var period = Mathf.Lerp(minPeriod, Mathf.Max(minPeriod, maxPeriod), Hash01(0));
            var breath = 0.5f + 0.5f * Wave(seconds, period);
            // weight scales the breath, so at weight 0 the glow sits at its rest alpha and size.
            var phase = weight * breath;

            var color = glow.color;
            color.a = Mathf.Clamp01(restAlpha * (1f + swell * phase));
            glow.color = color;
            transform.localScale = restScale * (1f + grow * phase);
        }
    }

    /// <summary>
    /// Stamps a label's letters into place one after the other: each letter
    /// appears at its beat, shrinking from a larger size onto its own place.
    /// With reduced motion the label is shown as it is.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public sealed class LetterStamp : MonoBehaviour
    {
        [SerializeField, Min(1f)] float from = 1.4f;
        [SerializeField, Min(0f)] float delay = 0.18f;
        [SerializeField, Min(0f)] float stagger = 0.07f;
        [SerializeField, Min(0.01f)] float each = 0.16f;

        TMP_Text label;
        DG.Tweening.Tween stamp;
        Vector3[][] rest;
        float shownAt = -1f;

        /// <summary>The stamp's own tween while it runs, otherwise null.</summary>
        public DG.Tweening.Tween Playing => stamp != null && stamp.IsActive() ? stamp : null;

        /// <summary>
        /// Stamps the letters into place, first character first: letter k
        /// starts at delay + k * stagger and takes each seconds to land.
        /// Letters whose beat has not started yet are not drawn.
        /// </summary>
        public void Play()
        {
            stamp?.Kill(true);
            // With motion off or the label inactive the previous stamp has been completed and the
            // label is left as it is.
            if (!HostUiMotion.Enabled || !isActiveAndEnabled) return;
            label = GetComponent<TMP_Text>();
            // The mesh is rebuilt first so the captured vertices are the label's current rest
            // pose.
            label.ForceMeshUpdate();
            Capture();
            var count = Letters();
            // The tween spans the last letter's start plus its landing: 5 letters give 0.18 + 0.07
            // * 4 + 0.16 = 0.62s.
            var end = delay + stagger * Mathf.Max(0, count - 1) + each;
            stamp = DG.Tweening.DOVirtual.Float(0f, end, end, Pose)
                .SetEase(Ease.Linear).SetLink(gameObject).SetUpdate(true)
                .OnComplete(Rest).OnKill(Rest);
            // Posing at zero at once hides every letter before the first frame draws them whole.
            Pose(0f);
        }

        /// <summary>Letter index's scale at this many seconds into the stamp,
        /// easing from its starting size down to 1; shown tells whether its
        /// beat has begun.</summary>
        public float Scale(int index, float seconds, out bool shown)
        {
            var t = (seconds - delay - index * stagger) / each;
            shown = t >= 0f;
            if (t >= 1f) return 1f;
            // OutBack with overshoot 2 dips below 1 before settling, giving the landing its stamp.
            return Mathf.LerpUnclamped(from, 1f, DG.Tweening.DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01(t), Ease.OutBack, 2f));
        }

        void OnEnable() => TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);

        void OnDisable()
        {
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
            // Kill still runs OnKill, so disabling mid-stamp restores the letters.
            stamp?.Kill(false);
        }

        void OnTextChanged(Object changed)
        {
            if (changed != label || Playing == null) return;
            Capture();
            // TMP's rebuild overwrites the posed vertices, so the new rest is captured and the
            // last pose is reapplied.
            Pose(shownAt);
        }

        int Letters()
        {
            var count = 0;
            var info = label.textInfo;
            for (int i = 0; i < info.characterCount; i++) if (info.characterInfo[i].isVisible) count++;
            return count;
        }

        /// <summary>A fresh copy of every mesh's vertices, the pose's source.
        /// Meshes without vertices stay null.</summary>
        void Capture()
        {
            var info = label.textInfo;
            rest = new Vector3[info.meshInfo.Length][];
            for (int m = 0; m < info.meshInfo.Length; m++) rest[m] = (Vector3[])info.meshInfo[m].vertices?.Clone();
        }

        /// <summary>The letters drawn at this many seconds into the stamp: every
        /// letter is its captured quad scaled about its own centre, and collapsed
        /// to nothing while its beat has not begun.</summary>
        void Pose(float seconds)
        {
            shownAt = seconds;
            if (label == null || rest == null) return;
            var info = label.textInfo;
            var index = 0;
            for (int k = 0; k < info.characterCount; k++)
            {
                var character = info.characterInfo[k];
                if (!character.isVisible) continue;
                var material = character.materialReferenceIndex;
                // A letter whose mesh had no captured vertices is left untouched, and it is not
                // counted toward the beat order.
                if (material >= rest.Length || rest[material] == null) continue;
                var scale = Scale(index++, seconds, out var shown);
                var source = rest[material];
                var vertices = info.meshInfo[material].vertices;
                // Scaling every vertex of the character's quad about its centre.
                var centre = (source[character.vertexIndex] + source[character.vertexIndex + 2]) * 0.5f;
                for (int v = 0; v < 4; v++)
                    vertices[character.vertexIndex + v] = centre + (source[character.vertexIndex + v] - centre) * (shown ? scale : 0f);
            }
            label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }

        void Rest()
        {
            if (label == null || rest == null) return;
            var info = label.textInfo;
            for (int m = 0; m < info.meshInfo.Length && m < rest.Length; m++)
                if (rest[m] != null && info.meshInfo[m].vertices != null)
                    System.Array.Copy(rest[m], info.meshInfo[m].vertices, Mathf.Min(rest[m].Length, info.meshInfo[m].vertices.Length));
            label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
            // Clearing rest makes a later Pose or text change do nothing until the next Play.
            rest = null;
        }
    }
}
