/*
 * Runs the reward part of a Game Over as a coroutine. Run gathers the narrator lines and, when the
 * reward is earned, asks Grant for an item. Grant picks the item at once so the TV can reveal it,
 * then starts GrantThenTellAsync without awaiting it. That task calls the grants client, waits at
 * most NoticeTimeout and publishes a notice naming only the confirmed holders. The session counter
 * is shared between them: Grant captures it, Abandon bumps it, and a mismatch when the answer
 * arrives keeps the phones untold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVik;
using MelsaVik.FirebaseRest;
using Syretec;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The quest reward: on a successful quest, one item is drawn from the catalog, granted to
    /// every human in the room in a single call, and revealed on the TV. The phones are told
    /// only about the players the grant confirmed, and only while the same Game Over lasts.
    /// </summary>
    public sealed class QuestRewardBeat
    {
        public const string NoticeKey = "questReward";

        /// <summary>How long the grant may take before the phones are not told.</summary>
        public static readonly TimeSpan NoticeTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Read through a delegate at each grant, so a client set after construction is the one
        /// used.
        /// </summary>
        private readonly Func<UnlockGrantsClient> grants;
        private readonly Action<Dictionary<string, object>> publish;
        private readonly Func<string> roomCode;
        private readonly Func<IReadOnlyDictionary<string, Player>> players;
        private readonly Func<IReadOnlyList<NarratorDialogue>, IEnumerator> speak;
        private readonly Func<Syretec.RewardReveal.RewardRevealContent, IEnumerator> reveal;
        /// <summary>
        /// Optional seams: when null, the constructor falls back to the full item catalog,
        /// UnlockGrantsClient.NewId and Task.Delay.
        /// </summary>
        private readonly Func<IEnumerable<Item>> catalog;
        private readonly Func<string> newId;
        private readonly Func<TimeSpan, Task> delay;
        /// <summary>
        /// Bumped by Abandon and compared only for equality, so a wrap-around on overflow does no
        /// harm.
        /// </summary>
        private int session;

        public QuestRewardBeat(Func<UnlockGrantsClient> grants, Action<Dictionary<string, object>> publish,
            Func<string> roomCode, Func<IReadOnlyDictionary<string, Player>> players,
            Func<IReadOnlyList<NarratorDialogue>, IEnumerator> speak,
            Func<Syretec.RewardReveal.RewardRevealContent, IEnumerator> reveal,
            Func<IEnumerable<Item>> catalog = null, Func<string> newId = null, Func<TimeSpan, Task> delay = null)
        {
            this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
            this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
            this.roomCode = roomCode ?? throw new ArgumentNullException(nameof(roomCode));
            this.players = players ?? throw new ArgumentNullException(nameof(players));
            this.speak = speak ?? throw new ArgumentNullException(nameof(speak));
            this.reveal = reveal ?? throw new ArgumentNullException(nameof(reveal));
            this.catalog = catalog ?? (() => ItemCatalog.All.Values);
            this.newId = newId ?? UnlockGrantsClient.NewId;
            this.delay = delay ?? Task.Delay;
        }

        /// <summary>Only a successful quest outside the demo labyrinth earns a reward.</summary>
        public static bool Applies(QuestState state, bool steamDemoLabyrinthRun)
        {
            return state == QuestState.Success && !steamDemoLabyrinthRun;
        }

        /// <summary>
        /// A null playerIds becomes an empty list, so the notice always carries a list.
        /// </summary>
        public static Dictionary<string, object> BuildNotice(string id, string itemId, IEnumerable<string> playerIds)
        {
            return new Dictionary<string, object>
            {
                { "id", id },
                { "itemId", itemId },
                { "playerIds", (playerIds ?? Enumerable.Empty<string>()).Cast<object>().ToList() },
            };
        }

        /// <summary>The distinct players the grant confirmed for this item, in ordinal order.</summary>
        public static List<string> GrantedPlayers(GrantRoomUnlocksResult result, string itemId)
        {
            // A failed or empty result gives an empty list, and GrantThenTellAsync then publishes
            // nothing.
            if (result == null || !result.Succeeded || result.Granted == null) return new List<string>();

            // Example: grants (b,X), (a,X), (b,X), (c,Y) with itemId X give [a, b]. Entries for
            // other items and blank ids are dropped, duplicates collapse, and the rest are sorted
            // ordinally.
            return result.Granted
                .Where(grant => grant != null && grant.ItemId == itemId && !string.IsNullOrEmpty(grant.PlayerId))
                .Select(grant => grant.PlayerId)
                .Distinct()
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Ends the current Game Over: a grant still in flight no longer tells the phones.</summary>
        public void Abandon()
        {
            session++;
        }

        /// <summary>
        /// Grant runs only when earned. On null (not earned, no room, no recipients or nothing
        /// pickable), the verdict and closing lines are spoken in one call, and nothing is spoken
        /// if both are empty.
        /// </summary>
        public IEnumerator Run(NarratorDialogue? verdict, IReadOnlyList<NarratorDialogue> closing, bool earned)
        {
            var lines = new List<NarratorDialogue>();
            if (verdict.HasValue) lines.Add(verdict.Value);

            Item reward = earned ? Grant() : null;
            if (reward == null)
            {
                if (closing != null) lines.AddRange(closing);
                if (lines.Count > 0) yield return speak(lines);
                yield break;
            }

            // With a reward, the closing lines wait until after the reveal, so the reward line
            // leads straight into it.
            lines.Add(NarratorDialogue.QuestReward);
            yield return speak(lines);
            yield return reveal(Syretec.RewardReveal.RewardRevealContent.ForItem(reward));
            if (closing != null && closing.Count > 0) yield return speak(closing);
        }

        private Item Grant()
        {
            string room = roomCode();
            List<string> recipients = UnlockGrantsClient.HumanRecipients(players());
            // Without a room code or any recipients, no item is picked and the TV shows no reward.
            if (string.IsNullOrEmpty(room) || recipients.Count == 0) return null;

            string id = newId();
            // The pick is seeded from the room code and this grant's id.
            Item reward = QuestRewardPicker.Pick(catalog(), UnlockableItems.SeedFor(room, id));
            if (reward == null)
            {
                Debug.LogWarning("[QuestRewardBeat] The catalog has nothing a quest may reward; no reward this time.");
                return null;
            }

            // Not awaited, so the reveal uses the returned item whatever the grant later answers.
            // The current session is passed by value so that a later Abandon can be detected.
            _ = GrantThenTellAsync(grants(), room, id, reward.id, recipients, session);
            return reward;
        }

        private async Task GrantThenTellAsync(UnlockGrantsClient client, string room, string id, string itemId,
            List<string> recipients, int askedIn)
        {
            // When the grants delegate yields null, the item has already gone to the TV, and only
            // this log records that nothing was granted.
            if (client == null)
            {
                Debug.LogWarning($"[QuestRewardBeat] No Cloud Functions client: '{itemId}' (grant {id}) is shown on the TV but neither granted nor announced.");
                return;
            }

            if (recipients.Count > 16)
            {
                Debug.LogWarning($"[QuestRewardBeat] {recipients.Count} players; a grant carries {16}, so the first ones get '{itemId}'.");
            }
            // Only the first 16 recipients are asked. With 18 players, for example, the last 2 get
            // nothing and are left out of the notice.
            List<string> asked = recipients.Take(16).ToList();

            List<string> holders;
            try
            {
                Task<GrantRoomUnlocksResult> call = client.GrantRoomUnlocksAsync(room, id, NoticeKey,
                    asked.Select(playerId => new UnlockGrant(playerId, itemId)).ToList());
                // The wait is skipped when the call has already finished. The delay only bounds
                // this wait; the call itself keeps running.
                if (!call.IsCompleted) await Task.WhenAny(call, delay(NoticeTimeout));
                if (!call.IsCompleted)
                {
                    Debug.LogWarning($"[QuestRewardBeat] Grant {id} of '{itemId}' gave no answer in {NoticeTimeout.TotalSeconds:0} s; the phones are not told.");
                    // The late call is left running. Only a fault is logged, which also observes
                    // its exception.
                    call.ContinueWith(
                        late => Debug.LogWarning("[QuestRewardBeat] The late grant " + id + " failed: " + late.Exception?.GetBaseException().Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }

                // The call is complete by this point, so the await just unwraps the result or
                // rethrows its exception into the catch below.
                GrantRoomUnlocksResult result = await call;
                holders = GrantedPlayers(result, itemId);
                Debug.Log($"[QuestRewardBeat] Grant {id} of '{itemId}': {result?.Status}, {holders.Count} of {asked.Count} players hold it, {result?.Skipped?.Count ?? 0} skipped");
            }
            catch (Exception e)
            {
                // Catches both a throw from GrantRoomUnlocksAsync itself and a faulted call.
                Debug.LogWarning("[QuestRewardBeat] Grant " + id + " of '" + itemId + "' failed; the phones are not told: " + e.Message);
                return;
            }

            if (holders.Count == 0) return;
            // A changed session means Abandon ran while the call was in flight, so the Game Over
            // this grant belonged to is over.
            if (askedIn != session)
            {
                Debug.Log("[QuestRewardBeat] Grant " + id + " of '" + itemId + "' answered after Game Over ended; the phones are not told.");
                return;
            }

            // The notice goes under NoticeKey and lists only the confirmed holders.
            publish(new Dictionary<string, object> { { NoticeKey, BuildNotice(id, itemId, holders) } });
        }
    }
}
