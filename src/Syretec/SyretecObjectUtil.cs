using UnityEngine;

namespace Syretec
{
    public static class SyretecObjectUtil
    {
        /// <summary>
        /// Destroys an object with Destroy in play mode and DestroyImmediate otherwise.
        /// </summary>
        public static void DestroySafely(this Object obj)
        {
            // Unity's overloaded null check also catches already destroyed objects.
            if (obj == null) return;
            // Destroy is deferred to the end of the frame; DestroyImmediate is needed outside play
            // mode, where Destroy is not allowed.
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }
    }
}
