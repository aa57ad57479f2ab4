using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class WantedPosterCatalog
{
    public const string ResourceName = "WantedPosters";
    // Keep this last-accessed image catalog, but check application state at each access so
    // switching between play mode and the editor in one process cannot reuse the catalog
    // from the wrong mode.
    private static WantedPosterCatalog cached;

    public static WantedPosterCatalog Load()
    {
        // Outside play mode the catalog is reloaded on every call.
        if (cached != null && Application.isPlaying) return cached;
        var text = Resources.Load<TextAsset>(ResourceName);
        // A missing resource yields an empty catalog instead of null, so Select then returns null.
        cached = text == null ? new WantedPosterCatalog() : JsonUtility.FromJson<WantedPosterCatalog>(text.text);
        if (text != null)
            // Only the parsed catalog is kept; the source text asset is unloaded.
            Resources.UnloadAsset(text);
        return cached;
    }

    public WantedPosterDefinition[] images = Array.Empty<WantedPosterDefinition>();

    /// <summary>Choose an accepted image for a room's poster occurrence.</summary>
    public WantedPosterDefinition Select(string roomId, int selectionIndex)
    {
        if (images == null || images.Length == 0)
            return null;

        // One seeded sequence per room picks the image each occurrence receives, and
        // consecutive occurrences in one room always receive distinct images.
        var accepted = new List<WantedPosterDefinition>();
        var used = new HashSet<string>();
        // Images with blank addresses are skipped and repeated addresses keep only their first
        // entry.
        foreach (var image in images)
            if (image != null && !string.IsNullOrWhiteSpace(image.address) && used.Add(image.address))
                accepted.Add(image);
        if (accepted.Count == 0)
            return null;
        // Seeding from the room id alone makes every call for a room replay the same sequence,
        // whatever the selection index.
        var random = new System.Random(StableStringHash.Hash(roomId + ":wanted-images"));
        int first = random.Next(accepted.Count);
        // Even indices get the first pick and odd indices the second, so occurrences 0 and 1
        // differ while 0 and 2 repeat.
        if (accepted.Count == 1 || selectionIndex % 2 == 0)
            return accepted[first];
        int second = random.Next(accepted.Count - 1);
        // Drawing from one fewer and skipping over first keeps the second pick distinct; with 3
        // images, first 1 and draw 1 gives index 2.
        return accepted[second < first ? second : second + 1];
    }
}

[Serializable]
public sealed class WantedPosterDefinition
{
    public string address;
    public WantedPosterPrintRegions regions;
    // Display aspect (width / height) of the poster's printed image, used to fit it on the paper.
    public float aspect = 1f;
}

[Serializable]
public sealed class WantedPosterPrintRegions
{
    // Normalized rectangles on the source image: header, portrait, caption.
    public Rect header;
    public Rect portrait;
    public Rect caption;
}

/// <summary>Converts imported poster source rectangles into display-aspect texture transforms.</summary>
public static class WantedPosterLayout
{
    // Every print layout leaves the same top space; the portrait alone fills which part is left.
    public static WantedPosterPrintRegions FitRegions(WantedPosterPrintRegions source, float imageAspect,
        float pageAspect, float paperBottom)
    {
        var header = FitRegion(source.header, OnPaper(new Rect(0.15f, 0.75f, 0.7f, 0.115f), paperBottom),
            imageAspect, pageAspect, 1f);
        var caption = FitRegion(source.caption, OnPaper(new Rect(0.14f, 0.19f, 0.72f, 0.13f), paperBottom),
            imageAspect, pageAspect, 0f);
        // The portrait fills the gap left between caption and header, with a 0.04 margin on each
        // side.
        float portraitTop = caption.yMax + 0.04f;
        var under = new Rect(0.125f, portraitTop, 0.75f, header.yMin - 0.04f - portraitTop);
        return new WantedPosterPrintRegions
        {
            header = header,
            portrait = FitRegion(source.portrait, under, imageAspect, pageAspect, 0.5f),
            caption = caption,
        };
    }

    /// <summary>
    /// Fits a source image rectangle inside a placement area, keeping its ratio.
    /// </summary>
    public static Rect FitRegion(Rect source, Rect area, float imageAspect, float pageAspect, float verticalAlignment)
    {
        // The region's ratio on the page; a 0.5 by 0.25 region of a square image gives 2.
        float sourcePageAspect = imageAspect * source.width / source.height;
        // Width is capped by whichever of the area's width or height binds first, so the region
        // never overflows the area.
        float sourceWidth = Mathf.Min(area.width, area.height * sourcePageAspect / pageAspect);
        float sourceHeight = sourceWidth * pageAspect / sourcePageAspect;
        // The fit is centred horizontally; verticalAlignment 0 sits at the bottom, 1 at the top.
        return new Rect(area.x + (area.width - sourceWidth) * 0.5f,
            area.y + (area.height - sourceHeight) * verticalAlignment, sourceWidth, sourceHeight);
    }

    /// <summary>
    /// Texture scale and offset that fit the whole image inside the paper's print area.
    /// </summary>
    public static Vector4 TextureTransform(float pageAspect, float imageAspect, float paperBottom = 0f)
    {
        var fitted = FitRegion(new Rect(0f, 0f, 1f, 1f), OnPaper(new Rect(0.125f, 0.135f, 0.75f, 0.73f),
            paperBottom), imageAspect, pageAspect, 0.5f);
        // Inverting the fitted rectangle gives the _ST scale and offset; a fitted width of 0.5 at
        // x 0.25 gives scale 2 and offset -0.5.
        return new Vector4(1f / fitted.width, 1f / fitted.height,
            -fitted.x / fitted.width, -fitted.y / fitted.height);
    }

    /// <summary>
    /// Placement areas are authored on the clear sheet; this ratio-preserving mapping puts them
    /// on the paper above its torn bottom.
    /// </summary>
    private static Rect OnPaper(Rect area, float paperBottom) =>
        new Rect(area.x, paperBottom + area.y * (1f - paperBottom), area.width,
            area.height * (1f - paperBottom));
}

/// <summary>Chooses one or two room-dependent poster sites.</summary>
public static class WantedPosterPlanner
{
    public static System.Collections.Generic.List<WallDecorationPlacement> Plan(string roomId,
        System.Collections.Generic.IReadOnlyList<GridWallAutotile.WallSegment> segments,
        System.Collections.Generic.IReadOnlyList<WallDecorationPlacement> fixtures,
        System.Collections.Generic.ICollection<(int x, int y)> freestandingCells = null)
    {
        // Keep walls free of fixtures separate from walls shared with fixtures. Shared walls are
        // only used when the free walls cannot supply enough sites.
        var preferred = new System.Collections.Generic.List<(GridWallAutotile.WallSegment segment, float along)>();
        var reserved = new System.Collections.Generic.List<(GridWallAutotile.WallSegment segment, float along)>();
        foreach (var segment in segments)
        {
            if (!WallDecorationCatalog.IsEligible(WallDecorationType.WantedPosters, segment) ||
                WallDecorationCatalog.IsFreestanding(segment, freestandingCells))
                continue;
            var positions = new System.Collections.Generic.List<float>();
            foreach (var fixture in fixtures)
                if (TryAlong(fixture, segment, out float along))
                    positions.Add(along);
            if (positions.Count == 0)
            {
                preferred.Add((segment, segment.Length * 0.5f));
                continue;
            }

            // A shared wall offers sites at least one cell away from every fixture on it.
            var selected = new System.Collections.Generic.List<float>();
            // Candidate sites are cell centres; a site exactly one cell from a fixture is still
            // allowed.
            for (float along = 0.5f; along < segment.Length; along += 1f)
                if (positions.TrueForAll(at => System.Math.Abs(at - along) >= 1f))
                    selected.Add(along);
            if (selected.Count > 0)
                reserved.Add((segment, selected[GridDeterministicSelection.Index(selected.Count, roomId,
                    segment.X, segment.Y, segment.RotationDeg, "poster-offset")]));
        }

        // Each room asks for one or two posters.
        int count = 1 + GridDeterministicSelection.Index(2, roomId, "poster-count");
        var selectedSites = GridDeterministicSelection.Sample(preferred, count, roomId, "poster-walls");
        if (selectedSites.Count < count)
            selectedSites.AddRange(GridDeterministicSelection.Sample(reserved,
                count - selectedSites.Count, roomId, "poster-shared-walls"));
        var placements = new System.Collections.Generic.List<WallDecorationPlacement>();
        foreach (var site in selectedSites)
            placements.Add(new WallDecorationPlacement(site.segment, WallDecorationType.WantedPosters,
                site.along, GridDeterministicSelection.Index(2, roomId, placements.Count, "poster-mesh"),
                placements.Count));

        return placements;
    }

    private static bool TryAlong(WallDecorationPlacement fixture, GridWallAutotile.WallSegment segment, out float along)
    {
        var source = fixture.Segment;
        bool horizontal = segment.RotationDeg % 180 == 0;
        float oriented = horizontal ? source.X - segment.X : source.Y - segment.Y;
        along = oriented + (fixture.AlongCells ?? source.Length * 0.5f);
        // A fixture counts only on the same rotation and line; both ends of the segment are
        // included.
        return source.RotationDeg == segment.RotationDeg && (horizontal ? source.Y == segment.Y : source.X == segment.X) &&
            along >= 0f && along <= segment.Length;
    }
}
