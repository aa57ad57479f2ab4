// Stand-in for DOTween (DG.Tweening): enums and delegates the game uses.
namespace DG.Tweening
{
    public enum Ease
    {
        Unset, Linear,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart,
        InQuint, OutQuint, InOutQuint,
        InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic,
        InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce,
        Flash, InFlash, OutFlash, InOutFlash,
        INTERNAL_Zero, INTERNAL_Custom
    }

    public enum LoopType { Restart, Yoyo, Incremental }

    public enum PathType { Linear, CatmullRom, CubicBezier }

    public enum PathMode { Ignore, Full3D, TopDown2D, Sidescroller2D }

    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public enum UpdateType { Normal, Late, Fixed, Manual }

    public enum LinkBehaviour
    {
        PauseOnDisable, PauseOnDisablePlayOnEnable, PauseOnDisableRestartOnEnable,
        PlayOnEnable, RestartOnEnable, KillOnDisable, KillOnDestroy, CompleteOnDisable, CompleteAndKillOnDisable,
        RewindOnDisable, RewindAndKillOnDisable
    }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
    public struct FloatOptions { public bool snapping; }
    public struct ColorOptions { public bool alphaOnly; }
    public struct VectorOptions { public bool snapping; }
    public struct QuaternionOptions { public RotateMode rotateMode; }
    public struct PathOptions { public PathMode mode; }
    public struct Vector3ArrayOptions { public bool snapping; }
}

namespace DG.Tweening.Plugins.Core.PathCore
{
    /// <summary>The way points of a path tween (start point first).</summary>
    public class Path
    {
        public DG.Tweening.PathType type;
        public UnityEngine.Vector3[] wps;
        public Path(DG.Tweening.PathType type, UnityEngine.Vector3[] waypoints) { this.type = type; wps = waypoints; }
    }
}
