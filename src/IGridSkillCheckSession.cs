using Syretec;
using Syretec.Dungeon;

/// <summary>
/// The per-run skill-check services the grid manager reads.
/// </summary>
public interface IGridSkillCheckSession
{
    /// <summary>
    /// These three services belong to the current run, so a reference kept across runs points at
    /// stale state.
    /// </summary>
    GridSkillCheckMemory SkillCheckMemory { get; }
    SkillCheckInFlightTracker SkillCheckInFlightTracker { get; }
    PartyProgression Progression { get; }
}

/// <summary>
/// Wind-up and recovery of a swing.
/// </summary>
public interface IGridSwingChoreographer
{
    System.Threading.Tasks.Task PlayWindUp(string actorId, string actionId, string targetObjectId);
    System.Threading.Tasks.Task PlayFollowThrough(string actorId, string actionId, string targetObjectId);
}
