using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Lays the vote-combat arena floor (the shared "Shared/VoteCombatArenaFloor" prefab) into the
    /// current room, once; the dressing, lighting and backdrop measurement build on it.
    /// </summary>
    public static class VoteCombatArenaFloor
    {
        public const string PrefabField = "Shared/VoteCombatArenaFloor";
        public const string ObjectName = "VoteCombatArenaFloor";

        /// <summary>The floor in the current room, laid now if it is not there yet; null when it cannot be.</summary>
        public static GameObject Lay(GridManager grid)
        {
            if (grid == null || grid.CurrentRoomContainer == null) return null;
            Transform room = grid.CurrentRoomContainer.transform;
            Transform existing = room.Find(ObjectName);
            if (existing != null) return existing.gameObject;
            GameObject model = GridPrefabService.Instance.GetRoomObjectPrefab(PrefabField, "votecombat_arena");
            if (model == null)
            {
                Debug.LogWarning("[VoteCombatStage] '" + PrefabField + "' is not loaded; the arena keeps the room's own floor");
                return null;
            }
            GameObject floor = Object.Instantiate(model, room);
            floor.name = ObjectName;
            return floor;
        }
    }
}
