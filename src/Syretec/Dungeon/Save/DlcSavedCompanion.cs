using System;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Persistent state for one companion. Shares the grid+stats payload on
    /// the DlcSavedCombatant base with DlcSavedCharacter and adds the
    /// companion's runtime id and display name. Companions are saved in
    /// their own slot-level list rather than through the character roster.
    /// </summary>
    [Serializable]
    public class DlcSavedCompanion : DlcSavedCombatant
    {
        // Runtime companion id from CompanionParty.
        public string companionId;

        // Display label taken from the captured model.
        public string displayName;
    }
}
