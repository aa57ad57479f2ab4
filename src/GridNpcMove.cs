using System.Collections;
using System.Threading;
using UnityEngine;
using Syretec;

/// <summary>
/// Reusable mechanics for a scripted, non-control-based move: an arcing animation and a
/// context-aware commit that keeps the live grid authoritative while mirroring
/// the authored room RoomData so SaveWorld() survives a room transition.
/// </summary>
public static class GridNpcMove
{
    /// <summary>
    /// Eases-out from the visual's current world position to <paramref name="end"/> along
    /// a parabolic arc (peaking at the midpoint), then snaps exactly to <paramref name="end"/>
    /// at duration end. Yields once per frame — run via StartCoroutine(...).
    /// </summary>
    public static IEnumerator ArcTo(GridCharacterVisual visual, Vector3 end, float duration, float arcHeight)
    {
        if (visual == null) yield break;
        Vector3 start = visual.transform.position;

        // The loop stops early if the visual is destroyed mid-arc. When duration is zero or less,
        // the body never runs and the visual jumps to the end.
        for (float elapsed = 0f; elapsed < duration && visual != null; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            // The ease-out eases as 1-(1-t)^2. At t=0.5 about 75% of the distance is covered while
            // the lift peaks.
            Vector3 p = Vector3.Lerp(start, end, 1f - (1f - t) * (1f - t)); // ease-out on the XZ travel
            // The sine lift is zero at both ends, so the arc starts and lands at the lerped
            // height.
            p.y += Mathf.Sin(t * Mathf.PI) * arcHeight;                      // parabolic lift
            visual.transform.position = p;
            yield return null;
        }

        // The final frame usually stops short of t=1, so the position snaps to the end.
        if (visual != null) visual.transform.position = end; // guarantee exact arrival
    }

    /// <summary>
    /// Moves a room-bound NPC to an exact grid cell. The live grid (GridLogic +
    /// Firebase) is the source of truth at runtime; <paramref name="authoredIn"/>
    /// are the same NPC's authored RoomData objects — the template room and, when
    /// already cloned, the live dungeon instance — kept in sync as belt-and-
    /// suspenders so SaveWorld() cache cleanups can't silently strand the NPC in
    /// its original room.
    /// </summary>
    public static void CommitCell(GridExplorationContext context, string objectId,
        (int x, int y) cell, params RoomData[] authoredIn)
    {
        GridLogic logic = context?.GridManager?.Logic;
        if (logic != null && logic.TryGetObject(objectId, out RoomObjectState state))
        {
            // A new array is assigned instead of mutating the existing one, so no other holder of
            // the old array sees the change.
            state.Pos = new[] { cell.x, cell.y };
            logic.SetObject(state);
            // UpdateObject is not awaited and cannot be cancelled. A missing communicator skips
            // the remote update but keeps the local grid change.
            context.GridCommunicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state), CancellationToken.None);
        }

        // Null rooms and rooms that don't hold the object are skipped, so callers can pass the
        // template room and a clone that may not exist yet.
        foreach (RoomData room in authoredIn)
        {
            RoomObject authored = room?.GetObject(objectId);
            if (authored != null) authored.pos = new[] { cell.x, cell.y };
        }
    }
}
