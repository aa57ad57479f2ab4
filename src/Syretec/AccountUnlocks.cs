using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVik.FirebaseRest;
using Syretec;

namespace Syretec
{
    /// <summary>
    /// The whole of the account-unlock machinery behind one seam: the declaration store
    /// (<see cref="Loadouts"/>), what account items grant a player (<see cref="StartingItems"/>),
    /// the Game Over buy pass (<see cref="Shop"/>) and the quest reward
    /// (<see cref="QuestReward"/>) — with its PUBLISH closure bound once, here.
    /// <para>A room swap tears all of it down through <see cref="CloseOffers"/> and
    /// <see cref="ResetSession"/>.</para>
    /// </summary>
    public sealed class AccountUnlocks
    {
        private readonly Action<Dictionary<string, object>> publish;
        private UnlockGrantsClient grants;

        public AccountUnlocks(PlayerInventoryService inventory, Func<bool> gridFlowPack,
            Action<Dictionary<string, object>, WriteDelivery> publish,
            Func<string> roomCode, Func<IReadOnlyDictionary<string, Player>> players,
            Func<IReadOnlyList<NarratorDialogue>, System.Collections.IEnumerator> speak,
            Func<Syretec.RewardReveal.RewardRevealContent, System.Collections.IEnumerator> reveal)
        {
            // Checked here because the wrapped closure below would otherwise fail only later, on
            // its first publish.
            if (publish == null) throw new ArgumentNullException(nameof(publish));
            // Bound ONCE: every publish from here is durable.
            this.publish = patch =>
            {
                publish(patch, WriteDelivery.Durable);
            };

            // Loadouts is initialized by its property initializer, which runs before this
            // constructor body.
            StartingItems = new AccountStartingItems(Loadouts, inventory, gridFlowPack);
            // Both take a getter rather than the client, so a later SetFunctionsCommunicator
            // reaches them without rebuilding either.
            Shop = new UnlockShop(() => grants, this.publish, roomCode, players);
            QuestReward = new QuestRewardBeat(() => grants, this.publish, roomCode, players, speak, reveal);
        }

        /// <summary>Who is wearing what.</summary>
        public AccountLoadouts Loadouts { get; } = new AccountLoadouts();

        /// <summary>What a player's account items grant them.</summary>
        public AccountStartingItems StartingItems { get; }

        /// <summary>The Game Over buy pass.</summary>
        public UnlockShop Shop { get; }

        /// <summary>The Success-only quest reward.</summary>
        public QuestRewardBeat QuestReward { get; }

        /// <summary>Null leaves no grants client, and the pass and the reward then grant nothing.</summary>
        public void SetFunctionsCommunicator(IFunctionsCommunicator functions)
        {
            grants = functions != null ? new UnlockGrantsClient(functions) : null;
        }

        /// <summary>
        /// Retires whatever the dying life left behind: a quest reward still waiting on its grant,
        /// and an open buy pass.
        /// </summary>
        public void CloseOffers()
        {
            QuestReward.Abandon();
            Shop.Close();
        }

        /// <summary>
        /// A new life: closes the offers, clears the starting-items bookkeeping, and drops the
        /// session-cached dice art.
        /// </summary>
        public void ResetSession()
        {
            CloseOffers();
            StartingItems.ResetSession();
            DiceStyleCompositor.ClearCache();
            // Both dice-art caches are cleared with the session, alongside the starting-items
            // bookkeeping.
            DiceSkinInpainter.ClearCache();
        }

        /// <summary>One human returned under a new id: the starting-items bookkeeping follows.</summary>
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            StartingItems.Rekey(oldPlayerId, newPlayerId);
        }

        /// <summary>Publishes the demo prize announcement; null is ignored.</summary>
        public void PublishDemoPrize(Dictionary<string, object> notice)
        {
            if (notice == null) return;
            publish(new Dictionary<string, object> { { "demoPrize", notice } });
        }
    }
}
