/*
 * Keeps this object's rotation equal to a camera's on every late update, taking the camera from a
 * fixed reference or, when one is set, from a provider that is asked on each sync.
 */
using System;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Rotation-only face-the-camera billboard: copies the camera's full rotation
    /// every late update.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class GridCameraFacer : MonoBehaviour
    {
        private Camera targetCamera;
        private Func<Camera> cameraProvider;

        public void Initialize(Camera camera)
        {
            targetCamera = camera;
            cameraProvider = null;
        }

        public void Initialize(Func<Camera> camera)
        {
            cameraProvider = camera;
            SyncNow();
        }

        public void SyncNow()
        {
            // A set provider always wins, even when it returns null; in that case the sync is
            // skipped rather than falling back to targetCamera.
            Camera camera = cameraProvider != null ? cameraProvider() : targetCamera;
            if (camera == null) return;

            transform.rotation = camera.transform.rotation;
        }

        private void LateUpdate()
        {
            SyncNow();
        }
    }
}
