/*
 * Keeps one badge per occupied enterable, keyed by object id and driven entirely by
 * HandleOccupancyChanged. A positive count creates an Entry and starts an asynchronous banner
 * spawn; later changes refresh the portraits on the existing banner, and a count of zero or below
 * dismisses it. Because the spawn awaits, the Entry's Spawning flag keeps it in the dictionary
 * until the spawn finishes. The spawn then rechecks Count and ownership and drops any banner no
 * longer wanted. Placement, facing and transparency follow the exit direction inferred from the
 * object's grid position, and the slot count comes from the majority threshold of living voters.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Syretec.Dungeon {
/// <summary>
/// Shows an in-world presence badge (vertical banner with occupant
/// portraits and empty slots) above an enterable while players are inside
/// it. Attaches as soon as occupancy appears and stays until occupancy
/// returns to zero.
/// </summary>
public class GridEnterableOccupantBadgeService
{
    /// <summary>
    /// Heights above the enterable: south exits sit low, portals use their own height, and every
    /// other exit uses the default.
    /// </summary>
    const float BadgeYPositionAboveCellDefault = 2.5f;
    const float BadgeYPositionAboveCellSouthExit = 0.5f;
    const float BadgeYPositionAboveCellPortal = 1.5f;
    /// <summary>
    /// World units the badge is pulled back from a north, east or west exit toward the room
    /// interior; south exits and portals get no offset.
    /// </summary>
    const float BadgeInwardOffset = 1f;
    const float SouthExitVisibleAlpha = 0.75f;
    const float BadgeSwayAmplitude = 0.08f;
    const float BadgeSwayDuration = 2.2f;
    const float BadgeBackgroundColorAlpha = 0.6f;
    const float BadgeSlideInDistance = 1.5f;
    const float BadgeSlideInDuration = 0.45f;
    /// <summary>
    /// The UI-unit sizes below convert to cells through UiUnitsPerCell in ResolveBadgeWidthCells.
    /// </summary>
    const float BadgePortraitVerticalOffsetUi = 3f;
    const float BadgeHeightCells = 1.05f;
    const float BadgePortraitSizeUi = 75.6f;
    const float BadgePortraitSpacingUi = 4f;
    const float BadgeWidthPaddingUi = 40f;
    const float UiUnitsPerCell = 100f;

    readonly GridManager gridManager;
    readonly GridEnterableExitCoordinator enterableCoordinator;
    readonly System.Func<string, CharacterId> characterOf;
    readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

    /// <summary>
    /// Optional; it is passed to the living-voter count as given, including when null.
    /// </summary>
    readonly System.Func<string, bool> isPlayerDead;

    public GridEnterableOccupantBadgeService(
        GridManager gridManager,
        GridEnterableExitCoordinator enterableCoordinator,
        System.Func<string, CharacterId> characterOf,
        System.Func<string, bool> isPlayerDead = null)
    {
        this.gridManager = gridManager;
        this.enterableCoordinator = enterableCoordinator;
        this.characterOf = characterOf;
        this.isPlayerDead = isPlayerDead;
    }

    /// <summary>
    /// Counts of zero or below for ids with no entry are ignored, so only enterables that have been
    /// occupied get an entry.
    /// </summary>
    public void HandleOccupancyChanged(string objectId, int count)
    {
        if (string.IsNullOrEmpty(objectId)) return;

        if (!entries.TryGetValue(objectId, out Entry entry))
        {
            if (count <= 0) return; // idle zero fan-out for never-occupied enterables
            entry = new Entry();
            entries[objectId] = entry;
        }

        // previousCount is zero for a new entry, so the first positive count always plays the
        // sound and counts as growth.
        int previousCount = entry.Count;
        entry.Count = count;

        if (count <= 0)
        {
            if (entry.Banner != null) DismissBadge(entry.Banner);
            entry.Banner = null;
            entry.OccupantIds.Clear();
            // An entry with a spawn in flight stays, with Count at zero, so SpawnBadgeAsync sees
            // it and dismisses the banner it receives.
            if (!entry.Spawning) entries.Remove(objectId);
            return;
        }

        // The sound and bouncing portraits happen only when the count rises; a drop or an
        // unchanged count refreshes quietly.
        bool countGrew = count > previousCount;
        if (countGrew)
        {
            SoundEffectManager.Instance?.PlaySound(
                SoundEffectCommon.UI_Percussion_Guiro_2.ToSoundEffectKey(),
                volume: 0.8f,
                pitch: Random.Range(0.9f, 1f));
        }

        if (entry.Banner != null)
        {
            ApplyBadgeContent(entry.Banner, objectId, entry, bounceNewOccupants: countGrew);
            return;
        }

        // Changes that arrive while a spawn is running only update Count; the spawn renders the
        // current occupants once it finishes.
        if (!entry.Spawning)
        {
            entry.Spawning = true;
            _ = SpawnBadgeAsync(objectId, entry);
        }
    }

    /// <summary>
    /// Position, direction, alpha and width are resolved before the await, from the state at spawn
    /// time. If the position cannot be resolved, no banner is made; an entry with a positive count
    /// then stays with no banner and no spawn, so the next positive change tries again.
    /// </summary>
    async System.Threading.Tasks.Task SpawnBadgeAsync(string objectId, Entry entry)
    {
        Direction exitDirection = ResolveExitDirection(objectId);
        Vector3? badgeWorldPosition = ResolveBadgeWorldPosition(objectId, exitDirection);
        float alpha = exitDirection == Direction.South ? SouthExitVisibleAlpha : 1f;
        float widthCells = ResolveBadgeWidthCells(ResolveRequiredCount());
        WorldTextBanner banner = badgeWorldPosition.HasValue
            ? await WorldTextBanner.SpawnAsync(
                badgeWorldPosition.Value,
                " ",
                WorldTextBanner.PanelOrientation.Vertical,
                widthCells,
                BadgeHeightCells,
                maxCanvasGroupAlpha: alpha)
            : null;
        entry.Spawning = false;

        // ClearAll may have dropped this entry and a newer one may hold the id by now; only this
        // spawn's own entry is removed.
        bool ownsId = entries.TryGetValue(objectId, out Entry current) && current == entry;
        if (banner == null)
        {
            if (entry.Count <= 0 && ownsId) entries.Remove(objectId);
            return;
        }

        // Only parent the banner under a live room container; otherwise drop it.
        GameObject roomContainer = gridManager != null ? gridManager.CurrentRoomContainer : null;
        // Occupancy may have reached zero while the banner loaded, and in that case the new banner
        // is dismissed at once.
        if (entry.Count <= 0 || roomContainer == null)
        {
            banner.Dismiss();
            if (ownsId) entries.Remove(objectId);
            return;
        }

        // Passing true for worldPositionStays keeps the computed world position under the
        // container.
        banner.transform.SetParent(roomContainer.transform, true);
        ApplyExitFacingRotation(banner, exitDirection);
        banner.SetAlwaysOnTop();
        banner.SetBackgroundColorAlpha(BadgeBackgroundColorAlpha);
        // A fresh entry's OccupantIds is still empty here, so every current occupant bounces in.
        ApplyBadgeContent(banner, objectId, entry, bounceNewOccupants: true);
        banner.PlaySlideInFromBelow(
            BadgeSlideInDistance,
            BadgeSlideInDuration,
            Ease.OutBack,
            onComplete: () => banner.StartVerticalSway(BadgeSwayAmplitude, BadgeSwayDuration));

        // From here on, HandleOccupancyChanged updates this banner in place instead of spawning a
        // new one.
        entry.Banner = banner;
    }

    void ApplyBadgeContent(
        WorldTextBanner banner,
        string objectId,
        Entry entry,
        bool bounceNewOccupants)
    {
        if (banner == null || entry == null) return;

        List<string> occupants = enterableCoordinator != null
            ? enterableCoordinator.Occupancy.OccupantsOf(objectId)
            : new List<string>();
        // Collects the indices of occupants missing from the previous update. With occupants [a,
        // b, c] and a previous set {a}, indices 1 and 2 bounce.
        var bounceIndices = new List<int>();
        if (bounceNewOccupants)
        {
            for (int i = 0; i < occupants.Count; i++)
            {
                if (!entry.OccupantIds.Contains(occupants[i]))
                {
                    bounceIndices.Add(i);
                }
            }
        }

        // The set is replaced even when no bounce was asked for, so the next growth compares
        // against the current occupants.
        entry.OccupantIds.Clear();
        foreach (string occupantId in occupants) entry.OccupantIds.Add(occupantId);

        // Width follows the required count, not the occupant count, so the badge keeps its size as
        // players enter.
        int required = ResolveRequiredCount();
        banner.SetSize(ResolveBadgeWidthCells(required), BadgeHeightCells);
        banner.SetText(" ", animate: true);
        banner.SetPortraits(
            ResolvePortraitSlots(objectId, occupants, required),
            BadgePortraitSizeUi,
            BadgePortraitVerticalOffsetUi,
            bounceIndices);
    }

    /// <summary>
    /// Majority threshold of the living voters known from live room data.
    /// </summary>
    int ResolveRequiredCount() {
        return GridExitResolver.MajorityThreshold(GridExitResolver.CountLivingVoters(
            gridManager?.Logic?.AllPlayerPositions,
            enterableCoordinator?.Occupancy.PlayersInsideByObject,
            isPlayerDead));
    }

    /// <summary>
    /// Each required slot adds one portrait width, gaps go between slots, padding is added, and the
    /// UI total converts to cells; at least one slot is always sized. For required 3: 3×75.6 + 2×4
    /// + 40 = 274.8, or 2.748 cells. For required 0: 75.6 + 40 = 115.6, or 1.156 cells.
    /// </summary>
    float ResolveBadgeWidthCells(int required) {
        int portraitCount = Mathf.Max(1, required);
        float totalPortraitWidthUi =
            (portraitCount * BadgePortraitSizeUi) +
            (Mathf.Max(0, portraitCount - 1) * BadgePortraitSpacingUi) +
            BadgeWidthPaddingUi;
        return totalPortraitWidthUi / UiUnitsPerCell;
    }

    /// <summary>
    /// Occupant portraits come first in occupancy order, and empty slots then pad the list up to
    /// required; with required 3 and one occupant, that gives one portrait and two empty slots.
    /// Occupants beyond required still get slots, so the list can be longer than required. An
    /// occupant with no portrait shows the empty sprite, and is left out only when that sprite is
    /// null too.
    /// </summary>
    List<Sprite> ResolvePortraitSlots(string objectId, List<string> occupantIds, int required) {
        var slots = new List<Sprite>();
        Sprite emptySlot = PortraitSpriteLibrary.EmptySlot;
        if (occupantIds != null && characterOf != null) {
            foreach (string occupantId in occupantIds) {
                Sprite sprite = PortraitSpriteLibrary.Get(characterOf(occupantId)) ?? emptySlot;
                if (sprite != null) {
                    slots.Add(sprite);
                }
            }
        }

        while (slots.Count < required && emptySlot != null) {
            slots.Add(emptySlot);
        }

        return slots;
    }

    /// <summary>
    /// Zeroing Count and clearing the dictionary makes an in-flight spawn see a count of zero and
    /// no ownership, so it dismisses its banner without touching a newer entry.
    /// </summary>
    public void ClearAll()
    {
        foreach (Entry entry in entries.Values)
        {
            if (entry.Banner != null) DismissBadge(entry.Banner);
            entry.Banner = null;
            entry.Count = 0;
        }
        entries.Clear();
    }

    /// <summary>
    /// Slides down using the same distance and duration as the slide-in.
    /// </summary>
    void DismissBadge(WorldTextBanner banner)
    {
        if (banner == null) return;

        banner.DismissSlidingDown(
            BadgeSlideInDistance,
            BadgeSlideInDuration,
            Ease.InBack);
    }

    /// <summary>
    /// Missing objects or positions fall back to North, portals always count as South, and other
    /// objects infer the exit from their position and the grid size.
    /// </summary>
    Direction ResolveExitDirection(string objectId)
    {
        GridLogic logic = gridManager?.Logic;
        if (logic == null || !logic.TryGetObject(objectId, out RoomObjectState state)) return Direction.North;
        if (state.Pos == null || state.Pos.Length < 2) return Direction.North;
        if (state.Type == "portal") return Direction.South;
        return GridExitResolver.InferExitDirection(state.Pos[0], state.Pos[1], logic.Width, logic.Height);
    }

    Vector3? ResolveBadgeWorldPosition(string objectId, Direction exitDirection)
    {
        GridLogic logic = gridManager?.Logic;
        if (logic == null || !logic.TryGetObject(objectId, out RoomObjectState state)) return null;
        if (state.Pos == null || state.Pos.Length < 2) return null;

        // Missing or short size arrays count as 1, and sizes below 1 are raised to 1.
        int sizeX = state.Size != null && state.Size.Length >= 2 ? Mathf.Max(1, state.Size[0]) : 1;
        int sizeY = state.Size != null && state.Size.Length >= 2 ? Mathf.Max(1, state.Size[1]) : 1;

        // c1 and c2 are the first and last covered cells, and their midpoint centers the badge
        // across the object; an object at x 4 with size 3 spans cells 4 to 6 and centers between
        // them.
        Vector3 c1 = gridManager.Coordinates.GridToWorld(state.Pos[0], state.Pos[1]);
        Vector3 c2 = gridManager.Coordinates.GridToWorld(state.Pos[0] + sizeX - 1, state.Pos[1] + sizeY - 1);
        Vector3 widthCenter = (c1 + c2) * 0.5f;
        // Portals skip the inward offset and use their own height.
        if (state.Type == "portal") return widthCenter + Vector3.up * BadgeYPositionAboveCellPortal;
        float yOffset = exitDirection == Direction.South
            ? BadgeYPositionAboveCellSouthExit
            : BadgeYPositionAboveCellDefault;
        Vector3 badge = widthCenter + Vector3.up * yOffset;

        // South exits get no horizontal offset, only the lower height.
        switch (exitDirection)
        {
            case Direction.North: badge.z -= BadgeInwardOffset; break;
            case Direction.East: badge.x -= BadgeInwardOffset; break;
            case Direction.West: badge.x += BadgeInwardOffset; break;
        }

        return badge;
    }

    void ApplyExitFacingRotation(WorldTextBanner banner, Direction exitDirection)
    {
        if (banner == null) return;
        // East and West exits turn the badge by 90 degrees in opposite directions; North, South
        // and portals keep zero yaw.
        float yawDegrees = exitDirection switch
        {
            Direction.East => 90f,
            Direction.West => -90f,
            _ => 0f
        };
        banner.transform.rotation = Quaternion.Euler(0f, yawDegrees, 0f);
    }

    /// <summary>
    /// Count is the last reported occupancy. Banner is set only after a spawn succeeds. OccupantIds
    /// holds the occupants from the last content update and is used to find new arrivals.
    /// </summary>
    sealed class Entry
    {
        public int Count;
        public WorldTextBanner Banner;
        public bool Spawning;
        public readonly HashSet<string> OccupantIds = new HashSet<string>();
    }
}
}
