using System.Collections.Generic;

public partial class CinematicShotPlanner
{
    public readonly partial struct ShotPlan
    {
        private static readonly string[] NoSubjects = new string[0];

        /// <param name="kind">The shot to frame.</param>
        /// <param name="subjects">Whose ids are framed; null reads as none.</param>
        public ShotPlan(ShotKind kind, IReadOnlyList<string> subjects)
        {
            Kind = kind;
            Subjects = subjects ?? NoSubjects;
        }
    }
}
