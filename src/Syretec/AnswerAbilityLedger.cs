namespace Syretec
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The answer hand's run-scoped spend ledger. A player's remaining uses of an ability
    /// resolve as catalogUses - spendsThisRun[player][ability], floored at 0.
    /// </summary>
    public class AnswerAbilityLedger
    {
        readonly Func<string, CharacterId> characterFor;
        readonly Func<string, int> levelFor;
        readonly Func<string, AnswerAbility> resolve;
        readonly Func<CharacterId, IReadOnlyList<AnswerAbility>> availableFor;
        readonly Action<string, Dictionary<string, int>> publish;
        /// <summary>
        /// Holds only players who have spent; anyone absent is at the full catalog count.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, int>> remaining =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

        /// <summary>Whether the round currently accepts abilities.</summary>
        public bool RoundOpen { get; set; }

        public AnswerAbilityLedger(
            Func<string, CharacterId> characterFor,
            Func<string, AnswerAbility> resolve = null,
            Func<CharacterId, IReadOnlyList<AnswerAbility>> availableFor = null,
            Action<string, Dictionary<string, int>> publish = null,
            Func<string, int> levelFor = null)
        {
            // characterFor is required; the other sources default to the catalog, and publish may
            // stay null.
            this.characterFor = characterFor ?? throw new ArgumentNullException(nameof(characterFor));
            // Without a level source every player counts as level 1.
            this.levelFor = levelFor ?? (_ => 1);
            this.resolve = resolve ?? AnswerAbilityCatalog.Resolve;
            this.availableFor = availableFor ?? (cid => AnswerAbilityCatalog.ForCharacter(cid));
            this.publish = publish;
        }

        /// <summary>Uses remaining for this player+ability this run: catalogUses - spendsThisRun, floored at 0.</summary>
        public int Remaining(string playerId, string abilityId)
        {
            var ability = resolve(abilityId);
            // Unknown and unlimited abilities both report int.MaxValue, so neither is ever blocked
            // for running out of uses.
            if (ability == null || ability.IsUnlimited) return int.MaxValue;
            // A null or empty player is never looked up in the ledger and reads as full uses.
            if (!string.IsNullOrEmpty(playerId) &&
                remaining.TryGetValue(playerId, out var perPlayer) &&
                perPlayer.TryGetValue(abilityId, out var left))
                return left;
            return ability.UsesPerRun;
        }

        /// <summary>
        /// Whether <paramref name="abilityId"/> can be declared on <paramref name="playerId"/>'s
        /// answer right now. On <c>false</c>, <paramref name="reason"/> says why.
        /// </summary>
        public bool CanAttach(string playerId, string abilityId, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(abilityId))
            {
                reason = "no ability";
                return false;
            }

            if (!RoundOpen)
            {
                reason = "the round does not accept abilities";
                return false;
            }

            // This check uses the resolve source; the owned entry found below supplies the unlock
            // level.
            if (resolve(abilityId) == null)
            {
                reason = "unknown ability";
                return false;
            }

            var cid = characterFor(playerId);
            AnswerAbility ability = null;
            foreach (var owned in availableFor(cid))
                if (owned.Id == abilityId)
                {
                    ability = owned;
                    break;
                }

            if (ability == null)
            {
                reason = $"{cid} cannot use it";
                return false;
            }

            // An ability unlocks at the lowest level its character's pool names it.
            var level = Math.Max(1, levelFor(playerId));
            if (ability.UnlockLevel > level)
            {
                reason = $"locked until level {ability.UnlockLevel} (the player is level {level})";
                return false;
            }

            if (Remaining(playerId, abilityId) <= 0)
            {
                reason = "no uses left this run";
                return false;
            }

            return true;
        }

        /// <summary>Strips an illegal attachment from an answer.</summary>
        public bool Sanitize(Answer answer)
        {
            // Returns false both when nothing is attached and when an attachment was stripped, so
            // false alone does not mean a stripping.
            if (answer == null || string.IsNullOrEmpty(answer.Ability))
                return false;

            if (CanAttach(answer.PlayerId, answer.Ability, out var reason))
                return true;

            Debug.LogWarning($"[AnswerAbilityLedger] Stripping ability '{answer.Ability}' from {answer.PlayerId}'s answer: {reason}");
            // Only the ability is cleared; the rest of the answer is left as it was.
            answer.Ability = null; // the pick stands; the rider does not
            return false;
        }

        /// <summary>
        /// The winning answer's spend: each attached ability, filed under its author.
        /// Unlimited abilities pass through free; limited ones step the ledger down, floored
        /// at 0. Returns the resolved spends in order.
        /// </summary>
        public List<AnswerAbility> Spend(Answer winner)
        {
            var spent = new List<AnswerAbility>();
            if (winner == null) return spent;

            // Each rider is charged to its own PlayerId, which may differ from the winner's
            // author.
            foreach (var rider in winner.AttachedAbilities())
            {
                var ability = SpendOne(rider.PlayerId, rider.Ability);
                if (ability != null) spent.Add(ability);
            }

            return spent;
        }

        AnswerAbility SpendOne(string playerId, string abilityId)
        {
            var ability = resolve(abilityId);
            if (ability == null) return null;

            // Unlimited abilities and riders without a player are returned but never written to
            // the ledger.
            if (!ability.IsUnlimited && !string.IsNullOrEmpty(playerId))
            {
                if (!remaining.TryGetValue(playerId, out var perPlayer))
                {
                    perPlayer = new Dictionary<string, int>(StringComparer.Ordinal);
                    remaining[playerId] = perPlayer;
                }

                // Reads before writing, so a first spend starts from the catalog count: 3 uses
                // become 2.
                var current = Remaining(playerId, ability.Id);
                perPlayer[ability.Id] = Math.Max(0, current - 1);
                Debug.Log($"[AnswerAbilityLedger] {playerId} spent {ability.Id}: {perPlayer[ability.Id]} use(s) left this run");

                // Publish the player's remaining uses as soon as they change.
                publish?.Invoke(playerId, RemainingFor(playerId));
            }

            return ability;
        }

        /// <summary>
        /// <paramref name="playerId"/>'s remaining uses of each limited ability they can use.
        /// Unlimited abilities stay absent, matching <see cref="Remaining"/>.
        /// </summary>
        public Dictionary<string, int> RemainingFor(string playerId)
        {
            var wire = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var ability in availableFor(characterFor(playerId)))
                if (!ability.IsUnlimited)
                    wire[ability.Id] = Remaining(playerId, ability.Id);
            return wire;
        }

        /// <summary>
        /// Moves a player's spends to a new id; the old entry is removed first, and any spends
        /// already under the new id are overwritten.
        /// </summary>
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId)
                return;
            if (!remaining.TryGetValue(oldPlayerId, out var perPlayer))
                return;
            remaining.Remove(oldPlayerId);
            remaining[newPlayerId] = perPlayer;
        }

        /// <summary>Clears ledgers at run start.</summary>
        public void ResetRun()
        {
            // Closes the round too, so the caller must open it again before abilities are
            // accepted.
            remaining.Clear();
            RoundOpen = false;
        }
    }
}
