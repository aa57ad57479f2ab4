/*
 * Loads drawing sprites by URL through a cache. It prefetches or preloads answers' drawings, looks
 * up a sprite or a failure, clears the cache fully or except for given answers, and raises load
 * and failure events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    public interface IDrawingCommunicator
    {
        event Action<string, Sprite> OnDrawingLoaded;
        event Action<string> OnDrawingFailed;
        void ClearCache();
        void ClearCacheExcept(IReadOnlyList<Answer> answers);
        bool TryGetDrawingSprite(string drawingUrl, out Sprite sprite);
        bool HasFailed(string drawingUrl);
        void PrefetchDrawing(string drawingUrl);
        IEnumerator PreloadDrawings(IReadOnlyList<Answer> answers);
    }
}
