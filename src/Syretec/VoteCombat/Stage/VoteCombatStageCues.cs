using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Maps resolver beats to stage SFX ids. No Unity; no sound calls.
    /// </summary>
    public static class VoteCombatStageCues
    {
        /// <summary>The cheer requires three or more voters on a single play.</summary>
        private const int CheerVoterThreshold = 3;

        /// <summary>
        /// Blocked beats always carry the hit and impact pair; a null beat still gets both, only
        /// without the party cheer.
        /// </summary>
        public static IReadOnlyList<VoteCombatSfxCue> ForBlocked(BlockedBeat beat)
        {
            List<VoteCombatSfxCue> cues = new List<VoteCombatSfxCue>
            {
                VoteCombatSfxCue.BlockHit,
                VoteCombatSfxCue.BlockImpact
            };
            if (beat != null && beat.WholePartyBlocked)
            {
                cues.Add(VoteCombatSfxCue.WholePartyBlockCheer);
            }
            return cues;
        }

        /// <summary>
        /// The voters the resolver grouped into a request: the cheering voters and the
        /// representative's vote (which the resolver lists separately).
        /// </summary>
        public static int VoterCount(CardPlayRequest request)
        {
            // A missing request counts as no voters, so it never reaches the cheer threshold.
            if (request == null)
            {
                return 0;
            }
            int count = request.CheeringVoterIds.Count;
            // The representative is added only when it is not already among the cheering ids, so
            // one voter is never counted twice: cheering [a, b] with representative b gives 2,
            // with representative c gives 3.
            if (!string.IsNullOrEmpty(request.RepresentativeVoterId)
                && !Contains(request.CheeringVoterIds, request.RepresentativeVoterId))
            {
                count++;
            }
            return count;
        }

        public static IReadOnlyList<VoteCombatSfxCue> ForCard(CardPlayRequest request)
        {
            List<VoteCombatSfxCue> cues = new List<VoteCombatSfxCue>();
            // With the threshold at 3, two voters get an empty list rather than a cheer.
            if (VoterCount(request) >= CheerVoterThreshold)
            {
                cues.Add(VoteCombatSfxCue.VoterCheer);
            }
            return cues;
        }

        public static IReadOnlyList<VoteCombatSfxCue> ForFizzle()
        {
            return new[] { VoteCombatSfxCue.Fizzle };
        }

        /// <summary>The dice reveal sting.</summary>
        public static IReadOnlyList<VoteCombatSfxCue> ForDice()
        {
            return new[] { VoteCombatSfxCue.DiceReveal };
        }

        /// <summary>
        /// The max-face flourish, or <c>null</c> when no die rolled its ceiling.
        /// </summary>
        public static string DiceMaxFaceKeyFor(DiceShowRequest request)
        {
            return request != null && request.AnyMaxFace ? DiceMaxFaceSound.ToSoundEffectKey() : null;
        }

        /// <summary>The one-shot that accompanies the max-face flourish.</summary>
        public static readonly SoundEffectCommon DiceMaxFaceSound =
            SoundEffectCommon.Object_Launcher_Dice_Critical_Success;

        public static IReadOnlyList<VoteCombatSfxCue> ForRevive()
        {
            return new[] { VoteCombatSfxCue.Revive };
        }

        public static IReadOnlyList<VoteCombatSfxCue> ForFlee()
        {
            return new[] { VoteCombatSfxCue.FleeWoosh };
        }

        /// <summary>
        /// On the death flourish: the ghost transformation when the human side goes,
        /// and a loot tinkle whenever the spoils pile grew. <paramref name="pileBefore"/>
        /// is the pile before this death was folded in.
        /// </summary>
        public static IReadOnlyList<VoteCombatSfxCue> ForDeath(DeathBeat beat, LootPileSnapshot pileBefore)
        {
            List<VoteCombatSfxCue> cues = new List<VoteCombatSfxCue>();
            if (beat == null)
            {
                return cues;
            }
            if (beat.IsHuman)
            {
                cues.Add(VoteCombatSfxCue.GhostTransform);
            }
            // Either signal is enough for the tinkle: gold handed to the pile, or a pile that grew
            // in gold or item count compared with the snapshot taken before this death.
            if (beat.GoldToPile > 0 || PileGrew(pileBefore, beat.PileAfter))
            {
                cues.Add(VoteCombatSfxCue.LootTinkle);
            }
            return cues;
        }

        /// <summary>The encounter's own sting, once the encounter has resolved.</summary>
        public static IReadOnlyList<VoteCombatSfxCue> ForEnd(EncounterOutcome outcome)
        {
            // A null outcome and any result other than win or loss both yield an empty array,
            // never null.
            if (outcome == null)
            {
                return new VoteCombatSfxCue[0];
            }
            switch (outcome.Result)
            {
                case CombatResult.Win:
                    return new[] { VoteCombatSfxCue.Victory };
                case CombatResult.Loss:
                    return new[] { VoteCombatSfxCue.Defeat };
                default:
                    return new VoteCombatSfxCue[0];
            }
        }

        /// <summary>True when the after pile holds more than the before pile.</summary>
        public static bool PileGrew(LootPileSnapshot before, LootPileSnapshot after)
        {
            if (after == null)
            {
                return false;
            }
            // A missing before pile counts as zero gold and zero items, so any positive after pile
            // counts as growth.
            int goldBefore = before != null ? before.Gold : 0;
            if (after.Gold > goldBefore)
            {
                return true;
            }
            // Only total stack size is compared, so swapping one item for another of equal count
            // does not count as growth.
            return ItemTotal(after) > ItemTotal(before);
        }

        /// <summary>Total positive stack sizes in a pile; a missing pile holds none.</summary>
        public static int ItemTotal(LootPileSnapshot pile)
        {
            if (pile == null || pile.Items == null)
            {
                return 0;
            }
            int total = 0;
            foreach (KeyValuePair<string, int> stack in pile.Items)
            {
                // Zero and negative stacks are skipped so they cannot cancel out real items in the
                // total.
                if (stack.Value > 0)
                {
                    total += stack.Value;
                }
            }
            return total;
        }

        private static bool Contains(IReadOnlyList<string> ids, string id)
        {
            foreach (string candidate in ids)
            {
                if (candidate == id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
