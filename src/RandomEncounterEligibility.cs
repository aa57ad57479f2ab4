using Syretec.Dungeon;

public static class RandomEncounterEligibility
{
    /// <summary>
    /// All conditions must hold: a DLC pack, no camp, no room behavior, and a known plain hallway
    /// that is not the start section.
    /// </summary>
    public static bool IsEligible(bool isDlcPack, bool isCampActive, bool hasRoomBehavior,
        DungeonLayout layout, string sectionId)
    {
        if (!isDlcPack)
            return false;
        if (isCampActive)
            return false; // never ambush during camp
        if (hasRoomBehavior)
            return false;
        if (layout == null || string.IsNullOrEmpty(sectionId))
            return false;
        DungeonSection section = layout.GetSection(sectionId);
        if (section == null)
            return false;
        if (!section.IsPlainHallway)
            return false; // rooms keep their intentional encounters
        // The start section never gets an ambush.
        if (sectionId == layout.StartSectionId)
            return false;
        return true;
    }
}
