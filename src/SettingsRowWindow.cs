using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The arithmetic of a scrolled row list: row extents measured from the list's top, the offsets the window may
/// rest on (row tops), which rows a resting window draws and which of them are cut teasers.
/// </summary>
public sealed class SettingsRowWindow
{
    private readonly List<float> tops = new List<float>();
    private readonly List<float> bottoms = new List<float>();
    private readonly List<bool> headings = new List<bool>();
    private readonly List<bool> joined = new List<bool>();

    public float Height { get; private set; }

    public int Count
    {
        get { return tops.Count; }
    }

    public void Reset(float height)
    {
        Height = height;
        tops.Clear();
        bottoms.Clear();
        headings.Clear();
        joined.Clear();
    }

    public void Add(float top, float bottom, bool heading = false, bool joinsAbove = false)
    {
        tops.Add(top);
        bottoms.Add(bottom);
        headings.Add(heading);
        joined.Add(joinsAbove);
    }

    public float Top(int i)
    {
        return tops[i];
    }

    public float Bottom(int i)
    {
        return bottoms[i];
    }

    /// The furthest rest: the first row top at or past the point where the last row's bottom meets the window's.
    public float LastOffset
    {
        get
        {
            if (Count == 0) return 0f;
            float needed = bottoms[Count - 1] - Height;
            // A list that fits within half a unit never scrolls.
            if (needed <= 0.5f) return 0f;
            for (int i = 1; i < Count; i++)
            {
                // Joined rows are never rests, so the window never opens between a row and the one
                // it joins.
                if (tops[i] >= needed - 0.5f && !joined[i]) return tops[i];
            }
            // With no usable top past the need, the last row's top is the fallback.
            return tops[Count - 1];
        }
    }

    public List<float> Rests()
    {
        // Offset 0 is always the first rest, even when row 0 is joined.
        List<float> rests = new List<float> { 0f };
        float last = LastOffset;
        for (int i = 1; i < Count; i++)
        {
            float top = tops[i];
            // Rests past the furthest one are cut, so stepping never overshoots.
            if (top > last + 0.5f) break;
            if (!joined[i] && top > rests[rests.Count - 1] + 0.5f) rests.Add(top);
        }
        return rests;
    }

    /// The first and last rows wholly inside the window at this offset, trailing headings left out.
    public (int, int) Drawn(float at)
    {
        int first = -1;
        // With no row fully inside, first is -1 and last -2, so a loop from first to last runs
        // zero times.
        int last = -2;
        for (int i = 0; i < Count; i++)
        {
            if (tops[i] - at < -0.5f || bottoms[i] - at > Height + 0.5f) continue;
            if (first < 0) first = i;
            last = i;
        }
        while (last > first && last < Count - 1 && headings[last]) last--;
        return (first, last);
    }

    /// The drawn rows minus the teasers at either end.
    public (int, int) Whole(float at)
    {
        (int first, int last) = Drawn(at);
        if (first < 0) return (first, last);
        // Ends at the list's own start or end are whole, not teasers.
        if (first > 0) first++;
        if (last < Count - 1) last--;
        return (first, last);
    }

    public bool IsTeaser(int index, float at)
    {
        (int first, int last) = Drawn(at);
        if (first < 0 || index < first || index > last) return false;
        return (index == first && first > 0) || (index == last && last < Count - 1);
    }

    /// The rest nearest to the current one that shows the row whole with as many of the margin's neighbours as fit.
    public float Keep(int index, int margin, float from)
    {
        List<float> rests = Rests();
        // Margins shrink one at a time until some rest fits the row and its neighbours.
        for (int m = margin; m >= 0; m--)
        {
            int low = Mathf.Max(0, index - m);
            int high = Mathf.Min(Count - 1, index + m);
            float best = float.NaN;
            foreach (float rest in rests)
            {
                (int first, int last) = Whole(rest);
                if (low >= first && high <= last)
                {
                    if (float.IsNaN(best) || Mathf.Abs(rest - from) < Mathf.Abs(best - from)) best = rest;
                }
            }
            if (!float.IsNaN(best)) return best;
        }
        // No rest shows even the row alone, so it falls back to the row's top, held within the
        // furthest rest.
        return Mathf.Min(tops[index], LastOffset);
    }

    /// The rest showing the row whole that puts it nearest the window's middle.
    public float Centre(int index, float from)
    {
        // The offset at which the row's middle meets the window's; e.g. top 300, bottom 340,
        // height 200 gives 220.
        float ideal = (tops[index] + bottoms[index] - Height) / 2f;
        // When no rest shows the row whole, the offset stays put.
        float best = from;
        float bestDistance = float.MaxValue;
        foreach (float rest in Rests())
        {
            (int first, int last) = Whole(rest);
            if (index >= first && index <= last)
            {
                float distance = Mathf.Abs(rest - ideal);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = rest;
                }
            }
        }
        return best;
    }

    public float Step(float from, int direction)
    {
        float result = from;
        foreach (float rest in Rests())
        {
            if (direction > 0 && rest > from + 0.5f) return rest;
            // Going up keeps the last rest below the current, i.e. the nearest one.
            if (direction < 0 && rest < from - 0.5f) result = rest;
        }
        return result;
    }
}
