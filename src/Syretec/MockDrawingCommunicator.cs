using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A stand-in implementation of <see cref="IDrawingCommunicator" /> for the editor that loads drawings from local SVG
    /// files instead of the network.
    /// </summary>
    public class MockDrawingCommunicator : IDrawingCommunicator
    {
        public const string MockDrawingPresetFolder = "Assets/Editor/Mock Player Drawing SVGs";

        readonly Dictionary<string, Sprite> cachedSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        readonly HashSet<string> failedUrls = new HashSet<string>(StringComparer.Ordinal);
        public event Action<string, Sprite> OnDrawingLoaded;
        public event Action<string> OnDrawingFailed;

        public void ClearCache()
        {
            // A null list keeps nothing, so every cached sprite is destroyed.
            ClearCacheExcept(null);
        }

        public void ClearCacheExcept(IReadOnlyList<Answer> answers)
        {
            var keepUrls = AnswerDrawings.Urls(answers);

            // The keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            var keys = new List<string>(cachedSprites.Keys);
            foreach (var key in keys)
            {
                if (keepUrls.Contains(key))
                {
                    continue;
                }
                if (cachedSprites[key] != null)
                {
                    SyretecObjectUtil.DestroySafely(cachedSprites[key]);
                }
                cachedSprites.Remove(key);
            }
            // Failures are cleared in every case, so every URL can be retried after a cache clear.
            failedUrls.Clear();
        }

        public void PrefetchDrawing(string drawingUrl)
        {
            TryGetDrawingSprite(drawingUrl, out _);
        }

        /// <summary>
        /// Attempts to return a cached sprite immediately or synchronously resolve a locally cached SVG drawing from disk.
        /// Returns false when the drawing is not available (file missing or SVG parse failure).
        /// </summary>
        public bool TryGetDrawingSprite(string drawingUrl, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(drawingUrl))
            {
                return false;
            }
            // Cache and failure keys are the trimmed URL, so inputs differing only in whitespace
            // share one entry.
            drawingUrl = drawingUrl.Trim();
            // return cached sprite if already loaded
            if (cachedSprites.TryGetValue(drawingUrl, out sprite))
            {
                return true;
            }

            // if this exact URL was previously attempted and failed, short-circuit and return false to avoid repeated failing parses
            if (failedUrls.Contains(drawingUrl))
            {
                return false;
            }

            var svgText = LoadSvgTextFromDrawingUrl(drawingUrl);
            if (string.IsNullOrWhiteSpace(svgText))
            {
                failedUrls.Add(drawingUrl);
                OnDrawingFailed?.Invoke(drawingUrl);
                return false;
            }

            sprite = BuildSpriteFromSvg(svgText);
            if (sprite == null)
            {
                failedUrls.Add(drawingUrl);
                OnDrawingFailed?.Invoke(drawingUrl);
                return false;
            }

            // Only successful loads are cached; a failure is remembered in failedUrls until the
            // cache is cleared.
            cachedSprites[drawingUrl] = sprite;
            OnDrawingLoaded?.Invoke(drawingUrl, sprite);
            return true;
        }

        /// <summary>
        /// Returns true if sprite loading for the URL was previously attempted and failed.
        /// </summary>
        public bool HasFailed(string drawingUrl)
        {
            if (string.IsNullOrWhiteSpace(drawingUrl))
            {
                return false;
            }
            // Unlike TryGetDrawingSprite, this does not trim, so a URL with surrounding spaces
            // reports false even after it failed.
            return failedUrls.Contains(drawingUrl);
        }

        public IEnumerator PreloadDrawings(IReadOnlyList<Answer> answers)
        {
            if (answers == null || answers.Count == 0)
            {
                yield break;
            }
            var processedUrls = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < answers.Count; i++)
            {
                var answer = answers[i];
                if (answer != null && answer.ContainsDrawing && !string.IsNullOrWhiteSpace(answer.DrawingUrl))
                {
                    var drawingUrl = answer.DrawingUrl.Trim();
                    if (processedUrls.Add(drawingUrl))
                    {
                        TryGetDrawingSprite(drawingUrl, out _);
                        // Yielding one frame per distinct URL spreads the synchronous SVG parses
                        // across frames.
                        yield return null;
                    }
                }
            }
        }

        static Sprite BuildSpriteFromSvg(string svgText)
        {
            if (string.IsNullOrWhiteSpace(svgText))
            {
                return null;
            }
            try
            {
                // square 1024x1024 sprite at 8x tessellation quality
                return SVGHandler.GenerateSpriteFromSVG(svgText, 1024, 1024, 8);
            }
            catch (Exception e)
            {
                Debug.LogError($"[MockDrawingCommunicator] SVG parse failed: {e.Message}");
                return null;
            }
        }

        static string LoadSvgTextFromDrawingUrl(string drawingUrl)
        {
            var path = ResolveDrawingPath(drawingUrl);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception e)
            {
                Debug.LogError($"[MockDrawingCommunicator] Failed to read SVG text file '{path}': {e.Message}");
                return null;
            }
        }

        static string ResolveDrawingPath(string drawingUrl)
        {
            if (string.IsNullOrWhiteSpace(drawingUrl))
            {
                return null;
            }
            var url = drawingUrl.Trim();

            // if the URL is an absolute path, return it as is
            if (Path.IsPathRooted(url))
            {
                return url;
            }
            // if the URL is a relative path with an Assets/ prefix (case insensitive), use the project path, 
            // with the Assets/ prefix stripped and joined with the Unity application data path;
            if (url.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase))
            {
                // "Assets/x/y.svg" becomes dataPath joined with "x" and "y.svg"; the prefix match
                // ignores case, so "assets/" works too.
                var relative = url.Substring("Assets/".Length).Replace('/', Path.DirectorySeparatorChar);
                return Path.Combine(Application.dataPath, relative);
            }
            // if the URL is a relative path, return it as is, resolved by the current working directory / system default directory
            return Path.GetFullPath(url);
        }
    }
}
