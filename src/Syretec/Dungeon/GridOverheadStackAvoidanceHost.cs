/*
 * Calls the stack avoidance tick each LateUpdate, after default-order scripts.
 */
using UnityEngine;

namespace Syretec.Dungeon
{
    [DefaultExecutionOrder(200)]
    public class GridOverheadStackAvoidanceHost : MonoBehaviour
    {
        private void LateUpdate() =>
            GridOverheadStackAvoidanceSystem.Tick(Time.deltaTime);
    }
}
