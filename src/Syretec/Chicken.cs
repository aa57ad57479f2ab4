using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One bird of the yard. Public so the view can bind it and a test can read it back; the simulation fills the
    /// behaviour fields below, which are otherwise its own business.
    /// </summary>
    public sealed class Chicken
    {
        /// <summary>
        /// The fields below are scratch state for the simulation; nothing else should write them.
        /// </summary>
        internal float Timer;
        internal float Clock;
        internal float VelocityY;
        internal float TargetX;
        internal int PecksLeft;

        internal Chicken(float x, float lane, ChickenView view, int facing)
        {
            X = x;
            Lane = lane;
            View = view;
            Facing = facing;
        }

        public float X { get; internal set; }

        public float Lane { get; }

        public float Lift { get; internal set; }

        public int Facing { get; internal set; }

        public ChickenView View { get; }

        public ChickenPose Pose { get; internal set; }

        /// <summary>
        /// Defaults of 1 mean no squash and a full-size shadow until the simulation sets them.
        /// </summary>
        public float Squash { get; internal set; } = 1f;

        public float Tilt { get; internal set; }

        public float ShadowScale { get; internal set; } = 1f;

        public ChickenActivity Activity { get; internal set; }
    }
}
