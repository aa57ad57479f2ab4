using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// One manually-authored layout of target zones (a single parent containing the regular zones and
/// the golden zone). The layouts live under the same parent and are picked between at random by
/// <see cref="TargetZoneMap"/> when a round begins.
/// </summary>
public class TargetZoneLayout : MonoBehaviour
{
    public DiceTargetZone GoldenZone => goldenZone;
    public IReadOnlyList<DiceTargetZone> RegularZones => regularZones;

    // Caches every zone under this layout, splitting out the golden zone.
    public void DiscoverZones()
    {
        DiceTargetZone[] zones = GetComponentsInChildren<DiceTargetZone>(true);
        // If several zones are marked golden, only the first one found counts; the others are left
        // out of both lists.
        goldenZone = zones.FirstOrDefault(z => z.IsGoldenZone);
        regularZones = zones.Where(z => !z.IsGoldenZone).ToList();
    }

    public List<DiceTargetZone> GetAllZones()
    {
        // Returns a fresh list with regular zones first and the golden zone last, so callers may
        // change it freely.
        List<DiceTargetZone> zones = new List<DiceTargetZone>(regularZones);

        if (goldenZone != null)
            zones.Add(goldenZone);

        return zones;
    }

    private DiceTargetZone goldenZone;
    private List<DiceTargetZone> regularZones = new List<DiceTargetZone>();
}
