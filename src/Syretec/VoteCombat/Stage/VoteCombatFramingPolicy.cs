namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The area one vote-combat stage frame must hold in view. Y is the
    /// stage's own depth axis, deliberately not the world Y.
    /// </summary>
    public readonly struct VoteCombatFrameBounds
    {
        public VoteCombatFrameBounds(float minX, float maxX, float minY, float maxY)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        public float MinX { get; }

        public float MaxX { get; }

        /// <summary>Depth of the rearmost point any frame must hold.</summary>
        public float MinY { get; }

        /// <summary>Depth of the frontmost point any frame must hold.</summary>
        public float MaxY { get; }

        /// <summary>
        /// CenterX and CenterY assume the min value does not exceed the max; the constructor does
        /// not reorder them.
        /// </summary>
        public float CenterX => (MinX + MaxX) * 0.5f;

        public float CenterY => (MinY + MaxY) * 0.5f;

        public override string ToString() =>
            $"[{MinX:0.###}..{MaxX:0.###}]x[{MinY:0.###}..{MaxY:0.###}]";
    }

    /// <summary>
    /// One framed shot of the vote-combat stage camera: a target on the stage
    /// floor, a distance along a fixed pitch and the height the camera looks at.
    /// </summary>
    public readonly struct VoteCombatFramedShot
    {
        public VoteCombatFramedShot(
            float targetX,
            float targetZ,
            float distance,
            float pitchDegrees,
            float lookHeight,
            bool fits)
        {
            TargetX = targetX;
            TargetZ = targetZ;
            Distance = distance;
            PitchDegrees = pitchDegrees;
            LookHeight = lookHeight;
            Fits = fits;
        }

        public float TargetX { get; }

        public float TargetZ { get; }

        /// <summary>Distance behind the target along the fixed pitch.</summary>
        public float Distance { get; }

        /// <summary>The stage's own fixed pitch — fit never moves it.</summary>
        public float PitchDegrees { get; }

        /// <summary>Height of the point the camera looks at, above the stage pivot.</summary>
        public float LookHeight { get; }

        /// <summary>True when the shot contains every required frame rectangle at <see cref="Distance"/>.</summary>
        public bool Fits { get; }

        /// <summary>
        /// A shot that does not fit is marked with OVERFLOW in its text.
        /// </summary>
        public override string ToString() =>
            $"hold(({TargetX:0.##}, {TargetZ:0.##}) d={Distance:0.##} pitch={PitchDegrees:0.#} look={LookHeight:0.##}{(Fits ? string.Empty : " OVERFLOW")})";
    }

    /// <summary>
    /// A rectangle on the stage's (X, depth) floor plane for the framing math,
    /// such as a seat's body or its announce panel.
    /// </summary>
    public readonly struct VoteCombatFramingBox
    {
        /// <summary>
        /// X and Z give the center of the box, while Width and Height give its full extents on the
        /// stage.
        /// </summary>
        public VoteCombatFramingBox(float x, float z, float width, float height)
        {
            X = x;
            Z = z;
            Width = width;
            Height = height;
        }

        /// <summary>Horizontal center on the stage.</summary>
        public float X { get; }

        /// <summary>Depth on the stage.</summary>
        public float Z { get; }

        /// <summary>Horizontal extent.</summary>
        public float Width { get; }

        /// <summary>Depth extent.</summary>
        public float Height { get; }

        public override string ToString() =>
            $"box({X:0.##}, {Z:0.##}, {Width:0.##}x{Height:0.##})";
    }
}
