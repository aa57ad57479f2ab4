using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One digit of the "67" spectacle: its text, when it appears, where it rests and at what tilt, which way it
    /// spins in, and its colour.
    /// </summary>
    public readonly struct SixSevenDigit
    {
        /// <summary>
        /// Only holds values; what the offset, tilt and spin direction mean is up to whatever reads
        /// them.
        /// </summary>
        public SixSevenDigit(string text, float appearAt, float offsetX, float restTilt, int spinDirection, Color face)
        {
            Text = text;
            AppearAt = appearAt;
            OffsetX = offsetX;
            RestTilt = restTilt;
            SpinDirection = spinDirection;
            Face = face;
        }

        public string Text { get; }
        public float AppearAt { get; }
        public float OffsetX { get; }
        public float RestTilt { get; }
        public int SpinDirection { get; }
        public Color Face { get; }
    }
}
