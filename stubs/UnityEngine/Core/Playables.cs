// Stand-in for the Unity engine: the UnityEngine.Playables namespace (src imports it; nothing from it is called).
namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing, Delayed }
}
