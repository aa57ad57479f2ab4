/*
 * Handles a player picking up a room item. HandlePickup detaches the spawned object from the
 * room's object registry and tells its GridInteractable about the pickup. It then starts an
 * animation, without awaiting it, in which the item jumps toward the player and shrinks to
 * nothing. The object is destroyed once the tween completes or is killed.
 */
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace Syretec.Dungeon
{
    public static class GridItemPickupManager
    {
        private const float TweenDuration = 0.55f;
        private const float ArcApexHeight = 1.6f;
        private const float TargetHeightOffset = 0.7f;

        public static void HandlePickup(GridManager gridManager, string playerId, string objectId)
        {
            if (gridManager == null)
                return;

            // An unknown or already-detached object id stops the pickup here, before any animation
            // starts.
            if (!gridManager.RoomObjects.TryDetachSpawnedObject(objectId, out var pickup))
                return;

            pickup.GetComponent<GridInteractable>()?.OnPickedUp();

            // The visual may be missing. The item then jumps in place instead of flying to the
            // player.
            gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var targetVisual);
            _ = AnimateAndDestroyAsync(pickup, targetVisual);

            Debug.Log($"[GridItemPickupManager] Item '{objectId}' picked up by '{playerId}', animating despawn");
        }

        private static async Task AnimateAndDestroyAsync(GameObject pickup, GridCharacterVisual targetVisual)
        {
            if (pickup == null)
                return;

            var targetPosition = pickup.transform.position;
            if (targetVisual != null)
                targetPosition = targetVisual.transform.position + Vector3.up * TargetHeightOffset;

            // SetLink ties the tween's life to the pickup object. If the object is destroyed
            // early, the tween is killed and OnKill still releases the wait.
            var seq = DOTween.Sequence().SetTarget(pickup).SetLink(pickup);
            seq.Append(pickup.transform.DOJump(targetPosition, ArcApexHeight, numJumps: 1, TweenDuration));
            seq.Join(pickup.transform.DOScale(Vector3.zero, TweenDuration).SetEase(Ease.InCubic));

            bool done = false;
            seq.OnComplete(() => done = true);
            seq.OnKill(() => done = true);

            // The loop polls once per yield until completion or kill sets the flag.
            while (!done)
                await Task.Yield();

            // Unity's null check also covers an object that was already destroyed during the
            // animation.
            if (pickup != null)
                Object.Destroy(pickup);
        }
    }
}
