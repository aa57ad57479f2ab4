using Syretec;
using DG.Tweening;
using UnityEngine;


/// <summary>
/// Presentation of a floor tile dropping away into a hole.
/// </summary>
public static class GridHoleFloor
{
    const float FallSeconds = 0.55f;
    const float FallDistance = 1.4f;
    const float TipDegrees = 24f;

    /// <summary>Plays the fall-and-shrink animation, then removes the tile.</summary>
    public static void DropAway(GameObject tile)
    {
        if (tile == null) return;
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Generic_Object_Stones_Falling_1.ToSoundEffectKey(), 0.8f);

        // Outside play mode the tile is removed immediately.
        if (!Application.isPlaying)
        {
            Object.DestroyImmediate(tile);
            return;
        }

        var tf = tile.transform;
        // Deterministic per-tile tilt so neighbouring holes do not move in lockstep.
        float tip = (Mathf.Repeat(tf.position.x * 7.31f + tf.position.z * 3.17f, 1f) - 0.5f)
            * 2f * TipDegrees;
        DOTween.Sequence()
            .Append(tf.DOMoveY(tf.position.y - FallDistance, FallSeconds).SetEase(Ease.InQuad))
            .Join(tf.DORotate(new Vector3(TipDegrees, 0f, tip), FallSeconds, RotateMode.LocalAxisAdd).SetEase(Ease.InQuad))
            .Join(tf.DOScale(tf.localScale * 0.6f, FallSeconds).SetEase(Ease.InQuad))
            .SetLink(tile)
            .OnComplete(() => Object.Destroy(tile));
    }
}
