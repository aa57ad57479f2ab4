using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Febucci.UI;
using DG.Tweening;
using Febucci.UI.Core;
using MelsaVik.FirebaseRest;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Syretec
{
    public class RemoteDrawingCommunicator : IDrawingCommunicator
    {
        public event Action<string, Sprite> OnDrawingLoaded;
        public event Action<string> OnDrawingFailed;

        public void ClearCache()
        {
            ClearCacheExcept(null);
        }

        public void ClearCacheExcept(IReadOnlyList<Answer> answers)
        {
            // A null list keeps nothing, which is how ClearCache empties everything.
            HashSet<string> retained = AnswerDrawings.Urls(answers);

            // Cancel the downloads no longer wanted, then free the sprites no longer wanted.
            foreach (string drawingUrl in new List<string>(downloads.Keys))
            {
                if (!retained.Contains(drawingUrl))
                {
                    CancelDownload(drawingUrl);
                }
            }

            foreach (string drawingUrl in new List<string>(cachedSprites.Keys))
            {
                if (!retained.Contains(drawingUrl))
                {
                    DestroySprite(cachedSprites[drawingUrl]);
                    cachedSprites.Remove(drawingUrl);
                }
            }

            // A failure is remembered only until its reveal has read it, or the next round would open with cards already carrying a stale verdict.
            failedUrls.Clear();
        }

        public bool TryGetDrawingSprite(string drawingUrl, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(drawingUrl))
            {
                return false;
            }

            return cachedSprites.TryGetValue(drawingUrl, out sprite);
        }

        public bool HasFailed(string drawingUrl)
        {
            return !string.IsNullOrWhiteSpace(drawingUrl) && failedUrls.Contains(drawingUrl);
        }

        public void PrefetchDrawing(string drawingUrl)
        {
            if (string.IsNullOrWhiteSpace(drawingUrl))
            {
                return;
            }

            // Each url is fetched at most once: a cached, failed or in-flight url starts no second
            // request.
            if (cachedSprites.ContainsKey(drawingUrl) || failedUrls.Contains(drawingUrl) || downloads.ContainsKey(drawingUrl))
            {
                return;
            }

            Debug.Log($"[RemoteDrawingCommunicator] Downloading drawing: {drawingUrl}");
            UnityWebRequest request = UnityWebRequest.Get(firebase.RouteToEmulators(drawingUrl));
            if (DownloadTimeoutSeconds > 0)
            {
                request.timeout = DownloadTimeoutSeconds;
            }

            // Registered before sending, so a completion that fires right away still finds its
            // entry.
            downloads[drawingUrl] = new Download(request, Time.realtimeSinceStartup);

            UnityWebRequestAsyncOperation operation;
            try
            {
                operation = request.SendWebRequest();
            }
            catch (Exception exception)
            {
                // A download left registered with no request in flight would never complete.
                downloads.Remove(drawingUrl);
                request.Dispose();
                Debug.LogWarning($"[RemoteDrawingCommunicator] Could not start downloading drawing {drawingUrl}: {exception.Message}");
                Fail(drawingUrl);
                return;
            }

            // The request is captured so a late completion can be matched to this exact request
            // and not to a later one for the same url.
            operation.completed += _ => CompleteDownload(drawingUrl, request);
        }

        public IEnumerator PreloadDrawings(IReadOnlyList<Answer> answers)
        {
            HashSet<string> urls = AnswerDrawings.Urls(answers);

            if (urls.Count == 0)
            {
                yield break;
            }

            // Start every fetch at once instead of one at a time, so slow answers download in parallel.
            foreach (string drawingUrl in urls)
            {
                PrefetchDrawing(drawingUrl);
            }

            // Wait only for the unsettled urls and only briefly: an unfinished fetch keeps going after the cap.
            // Each url is attributed to the moment it began, not to this call, so an overlapping batch cannot
            // extend a download's wait beyond the one bounded wait it was owed.
            while (AnyWorthWaitingFor(urls))
            {
                yield return null;
            }
        }

        private bool AnyWorthWaitingFor(HashSet<string> urls)
        {
            float now = Time.realtimeSinceStartup;
            foreach (string drawingUrl in urls)
            {
                // A url that is finished, failed or cancelled is no longer in downloads, so it
                // stops the wait at once; an 8-second cap means a fetch begun 5 seconds ago holds
                // the wait for 3 more.
                if (downloads.TryGetValue(drawingUrl, out Download download)
                    && now - download.StartedAt < PreloadWaitSeconds)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Wall-clock seconds to wait for drawings before handing off anyway.</summary>
        public float PreloadWaitSeconds { get; set; } = 8f;

        /// <summary>
        /// Hard ceiling on a single download, so one stalled fetch cannot stay in flight forever.
        /// Zero leaves it to the platform default.
        /// </summary>
        public int DownloadTimeoutSeconds { get; set; } = 15;
        private readonly Dictionary<string, Sprite> cachedSprites = new Dictionary<string, Sprite>();
        private readonly HashSet<string> failedUrls = new HashSet<string>();
        private readonly Dictionary<string, Download> downloads = new Dictionary<string, Download>();
        private readonly FirebaseRestConfig firebase = FirebaseRestConfig.CreateDefault();

        private readonly struct Download
        {
            public readonly UnityWebRequest Request;
            public readonly float StartedAt;

            public Download(UnityWebRequest request, float startedAt)
            {
                Request = request;
                StartedAt = startedAt;
            }
        }

        private void CompleteDownload(string drawingUrl, UnityWebRequest request)
        {
            // Ignore a completion for a download that was cancelled or replaced meanwhile.
            if (!downloads.TryGetValue(drawingUrl, out Download download) || !ReferenceEquals(download.Request, request))
            {
                return;
            }

            // Removed before handling, so a listener that prefetches the same url from a callback
            // sees the download as finished.
            downloads.Remove(drawingUrl);
            // The request is disposed once its result has been handled.
            try
            {
                HandleCompletedRequest(drawingUrl, request);
            }
            finally
            {
                // Disposed even when handling or a listener throws, so the request is never
                // leaked.
                request.Dispose();
            }
        }

        private void CancelDownload(string drawingUrl)
        {
            if (!downloads.TryGetValue(drawingUrl, out Download download))
            {
                return;
            }

            downloads.Remove(drawingUrl);
            try
            {
                // Abort fires the completion, which CompleteDownload ignores because the entry is
                // already gone.
                download.Request.Abort();
                download.Request.Dispose();
            }
            catch
            {
                // Aborting an already-finished request must not break the caller.
            }
        }

        private void HandleCompletedRequest(string drawingUrl, UnityWebRequest request)
        {
            if (request == null)
            {
                Fail(drawingUrl);
                return;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[RemoteDrawingCommunicator] Failed to download drawing: {request.responseCode} {request.error}");
                Fail(drawingUrl);
                return;
            }

            byte[] bytes = request.downloadHandler.data;
            if (bytes == null || bytes.Length == 0)
            {
                Debug.LogError("[RemoteDrawingCommunicator] Drawing download was empty.");
                Fail(drawingUrl);
                return;
            }

            // Drawings arrive either as PNG or as SVG.
            Sprite sprite = null;
            // Anything that is not PNG is treated as SVG text; a decoding error is logged and ends
            // in Fail, not an exception.
            if (DrawingImage.IsPng(bytes))
            {
                sprite = DrawingImage.BuildSprite(bytes, out string failure);
                // A blank drawing is nothing to show rather than a broken download, so it only warns.
                if (sprite == null && failure == "blank drawing")
                {
                    Debug.LogWarning("[RemoteDrawingCommunicator] Drawing PNG is blank (nothing painted); treating it as no drawing.");
                }
                else if (sprite == null)
                {
                    Debug.LogError($"[RemoteDrawingCommunicator] Failed to decode drawing PNG: {failure}");
                }
            }
            else
            {
                try
                {
                    // A failure here becomes a null sprite and leads to Fail below.
                    string svg = request.downloadHandler.text;

                    sprite = BuildSpriteFromSvg(svg);
                }
                catch (Exception exception)
                {
                    Debug.LogError($"[RemoteDrawingCommunicator] Failed to build sprite from SVG: {exception.Message}");
                }
            }

            if (sprite == null)
            {
                Debug.LogWarning("[RemoteDrawingCommunicator] Drawing sprite generation failed (potentially empty drawing submission).");
                Fail(drawingUrl);
                return;
            }

            // Store before notifying listeners, which may reveal a card in this URL synchronously.
            cachedSprites[drawingUrl] = sprite;
            Debug.Log($"[RemoteDrawingCommunicator] Successfully cached drawing: {drawingUrl}");
            OnDrawingLoaded?.Invoke(drawingUrl, sprite);
        }

        private void Fail(string drawingUrl)
        {
            failedUrls.Add(drawingUrl);
            OnDrawingFailed?.Invoke(drawingUrl);
        }

        private static Sprite BuildSpriteFromSvg(string svgText)
        {
            if (string.IsNullOrWhiteSpace(svgText))
            {
                return null;
            }

            try
            {
                // The arguments are passed to SVGHandler as they are.
                Sprite sprite = SVGHandler.GenerateSpriteFromSVG(svgText, 1024, 1024, 8);
                if (sprite == null)
                {
                    Debug.LogWarning("[RemoteDrawingCommunicator] SVGHandler returned null sprite (potentially empty drawing submission)");
                    return null;
                }

                Debug.Log($"[RemoteDrawingCommunicator] Created sprite from SVG: {sprite.texture.width}x{sprite.texture.height}");
                return sprite;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[RemoteDrawingCommunicator] SVGHandler failed: {exception.Message}");
                return null;
            }
        }

        private static void DestroySprite(Sprite sprite)
        {
            if (sprite == null)
            {
                return;
            }

            Texture2D texture = sprite.texture;
            SyretecObjectUtil.DestroySafely(sprite);

            // The shared built-in white texture must never be destroyed, since other sprites may
            // fall back on it.
            if (texture != null && texture != Texture2D.whiteTexture)
            {
                SyretecObjectUtil.DestroySafely(texture);
            }
        }
    }
}
