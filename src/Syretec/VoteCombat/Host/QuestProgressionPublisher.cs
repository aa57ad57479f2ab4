using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>Best-effort room writes of quest progression: per-player aggregates and the shared party reward.
    /// Every write is skipped while the room service is missing or disconnected.</summary>
    public sealed class QuestProgressionPublisher
    {
        /// <summary>
        /// May be null; every publish then does nothing.
        /// </summary>
        private readonly RoomService roomService;

        public QuestProgressionPublisher(RoomService roomService)
        {
            this.roomService = roomService;
        }

        /// <summary>Best-effort patch of one player's progression aggregate; no-op without a player id or node.</summary>
        public void PublishPlayer(string playerId, Dictionary<string, object> node)
        {
            if (roomService == null || !roomService.IsConnected) return;
            Dictionary<string, object> patch = BuildPlayerPatch(playerId, node);
            if (patch == null) return;
            // Delivery is best effort, so a dropped patch is not retried here.
            roomService.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }

        /// <summary>The once-per-quest party reward: one shared node everyone reads at exit.</summary>
        public void PublishShared(long partyXp)
        {
            if (roomService == null || !roomService.IsConnected) return;
            roomService.ApplyPatch(BuildSharedPatch(partyXp), MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }

        /// <summary>One-key room patch for a player's progression aggregate; null for no player id.</summary>
        public static Dictionary<string, object> BuildPlayerPatch(string playerId,
            Dictionary<string, object> node)
        {
            // An empty or null player id would build a path with an empty segment, so no patch is
            // built.
            if (string.IsNullOrEmpty(playerId) || node == null) return null;
            return new Dictionary<string, object> { { PlayerProgressionPath(playerId), node } };
        }

        /// <summary>Room-relative key of the shared once-per-quest party reward every player reads at exit.</summary>
        public const string SharedPartyXpPath = "shared/progression/partyXp";

        /// <summary>Room patch of the shared once-per-quest party reward.</summary>
        public static Dictionary<string, object> BuildSharedPatch(long partyXp)
        {
            return new Dictionary<string, object> { { SharedPartyXpPath, partyXp } };
        }

        /// <summary>Room node holding one player's progression aggregate.</summary>
        public static string PlayerProgressionPath(string playerId)
        {
            return $"playerGameData/{playerId}/progression";
        }
    }
}
