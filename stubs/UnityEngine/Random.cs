// Stand-in for the Unity engine: Random (seedable; its state can be saved and restored).
using System;

namespace UnityEngine
{
    public partial class Random
    {
        [Serializable]
        public partial struct State
        {
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        private static uint x, y, z, w;

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            // xorshift128 seeded like a 32-bit MT init
            uint s = (uint)seed;
            x = s;
            y = x * 1812433253u + 1u;
            z = y * 1812433253u + 1u;
            w = z * 1812433253u + 1u;
            if ((x | y | z | w) == 0) w = 1;
        }

        [Obsolete("Deprecated. Use InitState() function or Random.state property instead.")]
        public static int seed { get => (int)x; set => InitState(value); }

        public static State state
        {
            get => new State { s0 = (int)x, s1 = (int)y, s2 = (int)z, s3 = (int)w };
            set { x = (uint)value.s0; y = (uint)value.s1; z = (uint)value.s2; w = (uint)value.s3; if ((x | y | z | w) == 0) w = 1; }
        }

        private static uint NextUInt()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            w = w ^ (w >> 19) ^ t ^ (t >> 8);
            return w;
        }

        private static float NextFloat01Inclusive() => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float value => NextFloat01Inclusive();

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat01Inclusive();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive)
            {
                // Unity returns a value in (max, min]
                long span2 = (long)minInclusive - maxExclusive;
                return (int)(minInclusive - (long)(NextUInt() % (ulong)span2));
            }
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float zz = Range(-1f, 1f);
                float a = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(1f - zz * zz);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), zz);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value, u3 = value;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(2 * Mathf.PI * u2), a * Mathf.Cos(2 * Mathf.PI * u2), b * Mathf.Sin(2 * Mathf.PI * u3), b * Mathf.Cos(2 * Mathf.PI * u3));
            }
        }

        public static Quaternion rotationUniform => rotation;

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
