using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Shakes every active panel directly under the canvas root, and optionally the camera, with a
    /// strength that fades out over the duration.
    ///
    /// A panel that something else moves during the shake takes its new spot as its home, and is
    /// left where that other code put it once the shake ends.
    /// </summary>
    public static class UIScreenShake
    {
        public static IEnumerator Shake(Transform canvasRoot, Camera launcherCamera, float duration, float magnitudePixels, float cameraMagnitudeUnits = 0f)
        {
            // Only direct children of the root that are active at the start are shaken; panels
            // activated mid-shake are left alone.
            List<RectTransform> rects = new List<RectTransform>();
            if (canvasRoot != null)
            {
                for (int i = 0; i < canvasRoot.childCount; i++)
                {
                    if (canvasRoot.GetChild(i) is RectTransform child && child.gameObject.activeSelf)
                    {
                        rects.Add(child);
                    }
                }
            }

            Vector2[] basePositions = new Vector2[rects.Count];
            // This keeps the position written each frame, which is how a move made by other code
            // is told apart from the shake.
            Vector2[] lastSet = new Vector2[rects.Count];
            for (int i = 0; i < rects.Count; i++)
            {
                basePositions[i] = rects[i].anchoredPosition;
                lastSet[i] = basePositions[i];
            }

            Transform cameraTransform = launcherCamera != null ? launcherCamera.transform : null;
            Vector3 cameraBase = cameraTransform != null ? cameraTransform.localPosition : Vector3.zero;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Strength goes linearly to zero; halfway through, the offset is at most half the
                // magnitude.
                float falloff = 1f - Mathf.Clamp01(elapsed / duration);
                // One offset is shared by every panel, so they move together and keep their
                // spacing.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * magnitudePixels * falloff;

                for (int i = 0; i < rects.Count; i++)
                {
                    RectTransform rect = rects[i];
                    if (rect == null)
                    {
                        continue;
                    }

                    // Moved by someone else since the last frame: shake around the new spot.
                    if (rect.anchoredPosition != lastSet[i])
                    {
                        basePositions[i] = rect.anchoredPosition;
                    }

                    rect.anchoredPosition = basePositions[i] + offset;
                    lastSet[i] = rect.anchoredPosition;
                }

                if (cameraTransform != null && cameraMagnitudeUnits > 0f)
                {
                    Vector2 cameraOffset = UnityEngine.Random.insideUnitCircle * cameraMagnitudeUnits * falloff;
                    // The camera moves on its local x and z, leaving its height unchanged.
                    cameraTransform.localPosition = cameraBase + new Vector3(cameraOffset.x, 0f, cameraOffset.y);
                }

                yield return null;
            }

            for (int i = 0; i < rects.Count; i++)
            {
                RectTransform rect = rects[i];
                // A panel moved by other code on the last frame keeps that spot instead of being
                // pulled back to its home.
                if (rect != null && rect.anchoredPosition == lastSet[i])
                {
                    rect.anchoredPosition = basePositions[i];
                }
            }

            if (cameraTransform != null && cameraMagnitudeUnits > 0f)
            {
                cameraTransform.localPosition = cameraBase;
            }
        }
    }
}
