// Stand-in for DOTween (DG.Tweening): the hidden "[DOTween]" object whose Update, run by the engine's frame tick, advances every tween.
using UnityEngine;

namespace DG.Tweening.Core
{
    /// <summary>Lives on a DontDestroyOnLoad "[DOTween]" object, as in the real library; each engine frame it moves the tweens on.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        internal int lastSeenFrame;

        void Update()
        {
            lastSeenFrame = Time.frameCount;
            DOTween.Manager.Update(Time.deltaTime, Time.unscaledDeltaTime);
        }

        void OnDestroy()
        {
            // The engine world is being torn down (or the object was destroyed): the tweens die with it.
            if (DOTweenTick.instance == this)
            {
                DOTweenTick.instance = null;
                DOTween.Manager.Clear();
            }
        }
    }

    internal static class DOTweenTick
    {
        internal static DOTweenComponent instance;

        /// <summary>
        /// Makes sure the "[DOTween]" object exists and is being updated; it is made again after the
        /// world was reset (or if the engine stopped updating it).
        /// </summary>
        internal static void Hook()
        {
            if (instance != null)
            {
                int frame = Time.frameCount;
                if (frame >= instance.lastSeenFrame && frame - instance.lastSeenFrame <= 2) return;
                var stale = instance;
                instance = null;
                Object.Destroy(stale.gameObject);
            }
            var go = new GameObject("[DOTween]");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<DOTweenComponent>();
            instance.lastSeenFrame = Time.frameCount;
        }
    }
}
