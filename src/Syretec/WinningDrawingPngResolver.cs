using System;
using System.Collections;

namespace Syretec
{
    /// <summary>
    /// Resolves the winner's submitted drawing (protocol URL) to a PNG data URI for
    /// the LLM narrator, with a bounded wait for an in-flight download. Falls back to
    /// a null data URI on timeout or failure.
    /// </summary>
    public static class WinningDrawingPngResolver
    {
        public const float DefaultWaitSeconds = 10f;

        public static IEnumerator Resolve(
            Answer winner,
            IDrawingCommunicator drawings,
            Action<string> onResolved,
            int rasterSize = 512,
            float maxWaitSeconds = DefaultWaitSeconds)
        {
            if (onResolved == null)
                yield break;

            // Each missing input resolves to null right away, so the callback always runs once
            // when it is provided.
            if (winner == null || !winner.ContainsDrawing || string.IsNullOrWhiteSpace(winner.DrawingUrl)
                || drawings == null)
            {
                onResolved(null);
                yield break;
            }

            if (!drawings.TryGetDrawingSprite(winner.DrawingUrl, out var sprite))
            {
                // A download that has already failed is not retried; it resolves to null without
                // waiting.
                if (drawings.HasFailed(winner.DrawingUrl))
                {
                    onResolved(null);
                    yield break;
                }

                yield return drawings.PreloadDrawings(new[] { winner });

                float waited = 0f;
                while (!drawings.TryGetDrawingSprite(winner.DrawingUrl, out sprite) &&
                       !drawings.HasFailed(winner.DrawingUrl) &&
                       waited < maxWaitSeconds)
                {
                    // A floor of 1/240 s per frame makes the wait advance even when deltaTime is
                    // 0, so the timeout of about maxWaitSeconds still ends the loop.
                    waited += UnityEngine.Mathf.Max(
                        UnityEngine.Time.deltaTime, 1f / 240f);
                    yield return null;
                }
            }

            // After a timeout the sprite is still null, so the callback receives null.
            onResolved(sprite != null ? DrawingPngEncoder.ToPngDataUri(sprite, rasterSize) : null);
        }
    }
}
