using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec;

/// <summary>
/// Keeps an active dialogue's camera-side neighbours from occluding its
/// subject: characters and room objects in the footprint in front of the
/// subject fade while a hold is open, and releasing the hold restores them.
/// Holds are tracked by id so one hold's release never restores a character
/// another open hold still fades. A watchdog coroutine releases any hold
/// whose deadline passed or whose predicate keeps reading dead.
/// </summary>
public class GridDialogueOcclusionFader
{
    // Footprint relative to each subject cell, in grid cells: SideReach
    // columns either side and FrontReach rows in front of it. The subject's
    // own cells are never part of it, so the subject never fades.
    public const int SideReach = 2;

    public const int FrontReach = 2;
    public const string FocusedDialogueHoldId = "focused-dialogue";
    const float WatchdogPollSeconds = 10f;
    const int WatchdogStrikesToRelease = 2;
    readonly GridManager gridManager;

    // Failsafe: one coroutine per fader, started on first hold, polling
    // every WatchdogPollSeconds of realtime, exiting when the last hold is
    // gone.
    Coroutine watchdog;

    // Test seams: headless specs drive the full logic chain without a scene
    // or a Character pipeline.
    internal GridLogic LogicForTests;
    internal GridCoordinateConverter CoordinatesForTests;
    internal Func<string, bool, bool> FadeApplierForTests;

    // Test seam for the cinematic-suspension edges.
    // Signature matches FadeApplierForTests: (characterId, suspended).
    internal Action<string, bool> SuspensionApplierForTests;

    readonly Dictionary<string, FadeHold> holds = new Dictionary<string, FadeHold>();

    // Characters currently on the cinematic camera: a faded one among them
    // gets its dialogue occlusion suspended.
    readonly HashSet<string> cinematicSubjects = new HashSet<string>();
    readonly List<string> cinematicDiffScratch = new List<string>();

    GridLogic Logic => LogicForTests ?? (gridManager != null ? gridManager.Logic : null);
    GridCoordinateConverter Coordinates => CoordinatesForTests ?? (gridManager != null ? gridManager.Coordinates : null);

    public GridDialogueOcclusionFader(GridManager gridManager)
    {
        this.gridManager = gridManager;
    }

    public bool HasActiveFades
    {
        get
        {
            foreach (FadeHold hold in holds.Values)
            {
                if (hold.FadedIds.Count > 0)
                    return true;
            }

            return false;
        }
    }

    /// <summary>Opens (or refreshes) a fade hold around a speaking NPC.</summary>
    public void FadeAroundSpeaker(string holdId, string speakerId, IEnumerable<string> alsoExclude = null,
        Func<bool> stillNeeded = null, float maxHoldRealtimeSeconds = 0f)
    {
        GridLogic logic = Logic;
        if (logic == null || string.IsNullOrEmpty(holdId) || string.IsNullOrEmpty(speakerId))
            return;

        // Room objects (NPCs) first, then players.
        List<(int x, int y)> cells = null;
        // A room object with a valid position wins over a player sharing the id.
        if (logic.TryGetObject(speakerId, out RoomObjectState host) && host?.Pos != null && host.Pos.Length >= 2)
        {
            cells = GridLogic.ExpandMultiCellPositions(host.Pos, host.Size);
        }
        else if (logic.GetPlayerPosition(speakerId) != null)
        {
            cells = logic.GetEntityCells(speakerId);
        }

        if (cells == null || cells.Count == 0)
            return;

        // The speaker is always excluded, so it never fades even if its cells fall in another
        // subject's footprint.
        var exclude = new List<string> { speakerId };
        if (alsoExclude != null)
            exclude.AddRange(alsoExclude);

        FadeAroundCells(holdId, cells, exclude, stillNeeded, maxHoldRealtimeSeconds);
    }

    /// <summary>
    /// Opens (or refreshes) a fade hold around a world position: the subject
    /// is the grid cell under that position plus whatever stands on it, and
    /// neighbours are whatever occludes that spot from the camera.
    /// </summary>
    public void FadeAroundWorldPosition(string holdId, Vector3 worldPosition, IEnumerable<string> alsoExclude = null,
        Func<bool> stillNeeded = null, float maxHoldRealtimeSeconds = 0f)
    {
        GridLogic logic = Logic;
        GridCoordinateConverter coordinates = Coordinates;
        if (logic == null || coordinates == null || string.IsNullOrEmpty(holdId))
            return;

        (int x, int y) center = coordinates.WorldToGrid(worldPosition);
        var subjectCells = new List<(int x, int y)> { center };
        var exclude = new List<string>();
        if (alsoExclude != null)
            exclude.AddRange(alsoExclude);

        // Anything standing on the centre cell becomes part of the subject, so it is excluded and
        // its whole footprint blocks fading.
        foreach (RoomObjectState obj in logic.GetObjectsAt(center.x, center.y))
        {
            if (obj?.Pos != null && obj.Pos.Length >= 2)
            {
                exclude.Add(obj.Id);
                foreach (var cell in GridLogic.ExpandMultiCellPositions(obj.Pos, obj.Size))
                {
                    if (!subjectCells.Contains(cell))
                        subjectCells.Add(cell);
                }
            }
        }

        foreach (KeyValuePair<string, (int x, int y, string face)> player in logic.AllPlayerPositions)
        {
            if (logic.EntityCovers(player.Key, center.x, center.y))
            {
                exclude.Add(player.Key);
                foreach (var cell in logic.GetEntityCells(player.Key))
                {
                    if (!subjectCells.Contains(cell))
                        subjectCells.Add(cell);
                }
            }
        }

        FadeAroundCells(holdId, subjectCells, exclude, stillNeeded, maxHoldRealtimeSeconds);
    }

    public void ReleaseHold(string holdId)
    {
        if (string.IsNullOrEmpty(holdId) || !holds.TryGetValue(holdId, out FadeHold hold))
            return;

        holds.Remove(holdId);

        // A character stays faded while any other open hold still lists it.
        foreach (string id in hold.FadedIds)
        {
            if (!IsFadedByAnyHold(id))
                TryApplyFade(id, false);
        }
    }

    public void ReleaseAll()
    {
        if (holds.Count == 0)
            return;

        // Union first so a character shared by several holds is restored once.
        var faded = new HashSet<string>();
        foreach (FadeHold hold in holds.Values)
            faded.UnionWith(hold.FadedIds);

        holds.Clear();

        foreach (string id in faded)
            TryApplyFade(id, false);
    }

    /// <summary>
    /// Updates which characters are on the cinematic camera: faded ones that
    /// left get their suspension lifted, faded ones that joined get suspended.
    /// </summary>
    public void SetCinematicOnCameraSubjects(IReadOnlyList<string> subjects)
    {
        // Collected into scratch first because cinematicSubjects cannot be changed while it is
        // being enumerated.
        cinematicDiffScratch.Clear();
        foreach (string id in cinematicSubjects)
        {
            if (!ContainsId(subjects, id))
                cinematicDiffScratch.Add(id);
        }
        foreach (string id in cinematicDiffScratch)
        {
            cinematicSubjects.Remove(id);
            if (IsFadedByAnyHold(id))
                ApplySuspension(id, false);
        }
        if (subjects == null)
            return;
        foreach (string id in subjects)
        {
            // Add returns false for ids already tracked, so only newcomers are suspended.
            if (string.IsNullOrEmpty(id) || !cinematicSubjects.Add(id))
                continue;
            if (IsFadedByAnyHold(id))
                ApplySuspension(id, true);
        }
    }

    // IReadOnlyList<string> has no IndexOf.
    static bool ContainsId(IReadOnlyList<string> subjects, string id)
    {
        if (subjects == null)
            return false;
        for (int i = 0; i < subjects.Count; i++)
        {
            if (subjects[i] == id) return true;
        }
        return false;
    }

    void ApplySuspension(string characterId, bool suspended)
    {
        // With the fade test seam set, suspension goes only to its own seam and never touches
        // scene visuals.
        if (FadeApplierForTests != null)
        {
            SuspensionApplierForTests?.Invoke(characterId, suspended);
            return;
        }
        GridCharacterVisualManager manager = gridManager != null ? gridManager.CharacterVisuals : null;
        if (manager == null) return;
        if (!manager.TryGetSpeakerVisual(characterId, out GridCharacterVisual visual)) return;
        visual.SetDialogueOcclusionSuspended(suspended);
    }

    void FadeAroundCells(string holdId, List<(int x, int y)> subjectCells, List<string> excludeIds,
        Func<bool> stillNeeded, float maxHoldRealtimeSeconds)
    {
        GridLogic logic = Logic;
        if (logic == null || subjectCells == null || subjectCells.Count == 0)
            return;

        if (!holds.TryGetValue(holdId, out FadeHold hold))
        {
            hold = new FadeHold();
            holds[holdId] = hold;
        }

        // A refresh with no predicate keeps the earlier one.
        hold.StillNeeded = stillNeeded ?? hold.StillNeeded;

        // A refresh restarts the dead-poll count and, when given, the
        // deadline.
        hold.DeadPolls = 0;
        // A zero or negative limit leaves any earlier deadline as it was; new holds never expire
        // by time.
        if (maxHoldRealtimeSeconds > 0f)
            hold.ExpiresAtRealtime = Time.realtimeSinceStartup + maxHoldRealtimeSeconds;

        if (excludeIds != null)
        {
            foreach (string id in excludeIds)
            {
                if (!string.IsNullOrEmpty(id))
                    hold.ExcludedIds.Add(id);
            }
        }

        HashSet<(int x, int y)> occluding = ComputeOccludingCells(subjectCells);
        List<string> candidates = FindCharacterCandidateIds(logic, occluding);

        foreach (string id in candidates)
        {
            // Exclusions accumulate over refreshes, so an id excluded once is never faded by this
            // hold.
            if (hold.ExcludedIds.Contains(id) || hold.FadedIds.Contains(id))
                continue;

            // An id another hold already fades is recorded here without fading it again; a failed
            // fade is not recorded, so a later refresh retries it.
            bool fade = IsFadedByAnyHold(id) || TryApplyFade(id, true);
            if (fade)
                hold.FadedIds.Add(id);
        }

        EnsureWatchdog();
    }

    internal static HashSet<(int x, int y)> ComputeOccludingCells(IReadOnlyList<(int x, int y)> subjectCells)
    {
        var subject = new HashSet<(int x, int y)>(subjectCells);
        var occluding = new HashSet<(int x, int y)>();

        foreach (var sc in subjectCells)
        {
            int sx = sc.x;
            int sy = sc.y;
            // Rows from FrontReach in front up to the subject's own row; with both reaches at 2
            // each subject cell spans 5 columns by 3 rows, 15 cells less the subject's own.
            for (int dy = -FrontReach; dy <= 0; dy++)
            {
                for (int dx = -SideReach; dx <= SideReach; dx++)
                {
                    var cell = (sx + dx, sy + dy);
                    if (!subject.Contains(cell))
                        occluding.Add(cell);
                }
            }
        }

        return occluding;
    }

    /// <summary>
    /// Candidate fade ids over the occluding cells: players with any occupied
    /// cell among them (the whole body fades), and visible room objects found
    /// at those cells.
    /// </summary>
    internal static List<string> FindCharacterCandidateIds(GridLogic logic, HashSet<(int x, int y)> cells)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>();

        foreach (KeyValuePair<string, (int x, int y, string face)> kv in logic.AllPlayerPositions)
        {
            foreach (var cell in logic.GetEntityCells(kv.Key))
            {
                // One occluding cell is enough to take the whole body; seen stops a multi-cell
                // player from being listed twice.
                if (cells.Contains(cell) && seen.Add(kv.Key))
                {
                    ids.Add(kv.Key);
                    break;
                }
            }
        }

        foreach (var cell in cells)
        {
            foreach (RoomObjectState obj in logic.GetObjectsAt(cell.x, cell.y))
            {
                // Hidden objects are skipped; ids already found as players are not repeated.
                if (obj != null && !obj.Hidden && seen.Add(obj.Id))
                    ids.Add(obj.Id);
            }
        }

        return ids;
    }

    bool IsFadedByAnyHold(string id)
    {
        foreach (FadeHold hold in holds.Values)
        {
            if (hold.FadedIds.Contains(id))
                return true;
        }

        return false;
    }

    bool TryApplyFade(string characterId, bool faded)
    {
        bool applied;
        if (FadeApplierForTests != null)
        {
            applied = FadeApplierForTests(characterId, faded);
        }
        else
        {
            GridCharacterVisualManager manager = gridManager != null ? gridManager.CharacterVisuals : null;
            if (manager == null)
                return false;

            if (!manager.TryGetSpeakerVisual(characterId, out GridCharacterVisual visual))
                return false;

            // Fades over 0.25 seconds.
            visual.SetDialogueOcclusionFaded(faded, 0.25f);
            applied = true;
        }

        // A newly faded character already on the cinematic camera is suspended at once.
        if (applied && faded && cinematicSubjects.Contains(characterId))
            ApplySuspension(characterId, true);
        return applied;
    }

    // Started-if-absent at the end of every hold-opening call; needs an
    // active grid manager to host the coroutine.
    void EnsureWatchdog()
    {
        // At most one watchdog; none when no holds are open.
        if (watchdog != null || holds.Count == 0)
            return;
        // Without an active manager no watchdog runs, so only an explicit release clears the
        // holds.
        if (gridManager == null || !gridManager.isActiveAndEnabled)
            return;

        watchdog = gridManager.StartCoroutine(WatchdogLoop());
    }

    IEnumerator WatchdogLoop()
    {
        // Holds are polled only after each wait, so a hold lasts at least one full poll after its
        // deadline.
        while (holds.Count > 0)
        {
            yield return new WaitForSecondsRealtime(WatchdogPollSeconds);
            ReleaseDeadHolds(Time.realtimeSinceStartup);
        }

        watchdog = null;
    }

    internal void ReleaseDeadHolds(float nowRealtime)
    {
        var dead = new List<string>();
        foreach (KeyValuePair<string, FadeHold> entry in holds)
        {
            FadeHold hold = entry.Value;
            // Default deadline is positive infinity, so only holds given a limit expire here.
            if (nowRealtime >= hold.ExpiresAtRealtime)
            {
                dead.Add(entry.Key);
                continue;
            }
            bool stillLive;
            try
            {
                stillLive = hold.StillNeeded == null || hold.StillNeeded.Invoke();
            }
            catch (Exception)
            {
                stillLive = false; // a throwing predicate counts as dead
            }
            // Any live read resets the count; with a 10 second poll and two strikes, a dead
            // predicate releases the hold after about 20 seconds.
            hold.DeadPolls = stillLive ? 0 : hold.DeadPolls + 1;
            if (hold.DeadPolls >= WatchdogStrikesToRelease)
                dead.Add(entry.Key);
        }

        // Released after the loop because ReleaseHold removes from the dictionary being
        // enumerated.
        foreach (string holdId in dead)
        {
            Debug.LogWarning($"[GridDialogueOcclusionFader] Fade hold '{holdId}' outlived its dialogue — failsafe restoring its faded characters");
            ReleaseHold(holdId);
        }
    }

    sealed class FadeHold
    {
        public Func<bool> StillNeeded;
        public readonly HashSet<string> FadedIds = new HashSet<string>();
        public readonly HashSet<string> ExcludedIds = new HashSet<string>();

        /// <summary>Watchdog: a hold that can't release itself goes after this long.</summary>
        public float ExpiresAtRealtime = float.PositiveInfinity;

        // Consecutive polls with the predicate read dead; strikes at two
        // (see ReleaseDeadHolds).
        public int DeadPolls;
    }
}
