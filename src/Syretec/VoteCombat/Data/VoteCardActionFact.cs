using Syretec.VoteCombat.Core;
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The card's outcome — what its action does beyond types and damage.
    /// </summary>
    public sealed class VoteCardActionFact
    {
        /// <summary>
        /// Shared outcome for a card that applies no status, heals nothing and deals no damage; it
        /// has no steps.
        /// </summary>
        public static readonly VoteCardActionFact Nothing = new VoteCardActionFact(
            status: null, statusDuration: 0, heals: false, damages: false);

        public VoteCardActionFact(
            StatusAilmentType? status, int statusDuration, bool heals, bool damages,
            IReadOnlyList<VoteCardActionStepFact> steps = null)
        {
            Status = status;
            StatusDuration = statusDuration;
            Heals = heals;
            Damages = damages;
            // A null step list becomes empty, so callers can loop over Steps without a null check.
            Steps = steps ?? Array.Empty<VoteCardActionStepFact>();
        }

        /// <summary>The ailment this outcome puts on a side, or null when it applies none.</summary>
        public StatusAilmentType? Status { get; }

        /// <summary>The duration stamped with <see cref="Status"/>, or 0 when it has none.</summary>
        public int StatusDuration { get; }

        /// <summary>Whether this outcome restores Hit Points.</summary>
        public bool Heals { get; }

        /// <summary>Whether this outcome deals damage.</summary>
        public bool Damages { get; }

        /// <summary>The effect steps the action applies. Empty when there are none.</summary>
        public IReadOnlyList<VoteCardActionStepFact> Steps { get; }
    }

    /// <summary>
    /// One authored magnitude carried by an action step: a stamped power (0 = none stamped), or "scales" — a value resolved per use at fire time.
    /// </summary>
    public sealed class VoteCardActionStepFact
    {
        /// <summary>
        /// A step can have both Power 0 and Scales true; CarriesMagnitude covers both cases.
        /// </summary>
        public VoteCardActionStepFact(TargetType target, bool heals, int power, bool scales,
            IReadOnlyList<VoteCardActionStatusFact> statuses = null)
        {
            Target = target;
            Heals = heals;
            Power = power;
            Scales = scales;
            // A null status list becomes empty, so the step still reads as carrying no ailments.
            Statuses = statuses ?? Array.Empty<VoteCardActionStatusFact>();
        }

        /// <summary>Which side the step lands on.</summary>
        public TargetType Target { get; }

        /// <summary>True for a Heal step, false for Damage.</summary>
        public bool Heals { get; }

        /// <summary>The step's scalar power. Zero when the step carries no scalar.</summary>
        public int Power { get; }

        /// <summary>True when the step's value is resolved per use at fire time, so it has no fixed number to report.</summary>
        public bool Scales { get; }

        /// <summary>Whether the step carries a magnitude: a positive power or a scaling value.</summary>
        public bool CarriesMagnitude => Power > 0 || Scales;

        /// <summary>The ailments this step puts on its own target. Empty when the step carries none.</summary>
        public IReadOnlyList<VoteCardActionStatusFact> Statuses { get; }
    }

    /// <summary>
    /// The ailment one caused status step puts on its target: which one, and its duration (0 when none was stamped).
    /// </summary>
    public sealed class VoteCardActionStatusFact
    {
        /// <summary>
        /// The duration is stored as given; 0 means no duration was stamped.
        /// </summary>
        public VoteCardActionStatusFact(StatusAilmentType status, int duration)
        {
            Status = status;
            Duration = duration;
        }

        public StatusAilmentType Status { get; }
        public int Duration { get; }
    }
}
