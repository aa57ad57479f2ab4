using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Wire;

namespace Syretec.VoteCombat.Host
{
    /// <summary>Everything a planning-phase ballot write touches, against one engine slot.</summary>
    internal sealed class VoteCombatBallotSink : IBallotSink
    {
        private readonly Func<VoteCombatEngine> engine;
        private readonly Action<string> lockedIn;

        public VoteCombatBallotSink(Func<VoteCombatEngine> engine, Action<string> lockedIn = null)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.lockedIn = lockedIn;
        }

        /// <summary>
        /// The engine is read through the factory on each call, so the sink follows whichever
        /// engine currently fills the slot.
        /// </summary>
        public int CurrentTurn => engine()?.CurrentTurn ?? 0;

        public IReadOnlyCollection<string> VotersWithBallots =>
            engine()?.VotersWithBallots ?? Array.Empty<string>();

        /// <summary>True once a write changed reevaluation-relevant state since the last clear.</summary>
        public bool ReevaluateRequested { get; private set; }

        /// <summary>Apply one write to the engine, report a voter that just locked in, and set the
        /// reevaluate latch when the voter's ballot changed.</summary>
        public void Submit(string voterId, Ballot ballot, long arrivalTicks)
        {
            VoteCombatEngine e = engine();
            if (e == null || string.IsNullOrEmpty(voterId)) return;
            // The ballot is copied before submitting because the engine may change the same
            // dictionary in place.
            Dictionary<string, int> before = Copy(e.Turn?.BallotOf(voterId));
            bool wasLocked = e.Turn?.IsLockedIn(voterId) ?? false;
            e.SubmitBallot(voterId, ballot, arrivalTicks);
            // Comparison ignores zero and negative counts, so a write that only adds empty entries
            // does not request reevaluation.
            if (!Same(before, e.Turn?.BallotOf(voterId))) ReevaluateRequested = true;
            // Fires only on the transition into locked-in, not on later writes from an already
            // locked voter.
            if (!wasLocked && e.Turn?.IsLockedIn(voterId) == true) lockedIn?.Invoke(voterId);
        }

        /// <summary>The toggle-off branch; always requests a reevaluation.</summary>
        public void Withdraw(string voterId)
        {
            VoteCombatEngine e = engine();
            if (e == null || string.IsNullOrEmpty(voterId)) return;
            e.WithdrawBallot(voterId);
            // Set even when the voter had no ballot, since the withdrawal is not compared against
            // previous state.
            ReevaluateRequested = true;
        }

        /// <summary>Consume the latch.</summary>
        public bool TakeReevaluateRequest()
        {
            bool requested = ReevaluateRequested;
            ReevaluateRequested = false;
            return requested;
        }

        /// <summary>Drop a stale latch at the start of a turn.</summary>
        public void ResetTurn()
        {
            ReevaluateRequested = false;
        }

        private static Dictionary<string, int> Copy(IReadOnlyDictionary<string, int> votes)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (votes == null) return result;
            foreach (KeyValuePair<string, int> pair in votes)
                if (pair.Value > 0) result[pair.Key] = pair.Value;
            return result;
        }

        private static bool Same(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b)
        {
            Dictionary<string, int> left = Copy(a), right = Copy(b);
            if (left.Count != right.Count) return false;
            foreach (KeyValuePair<string, int> pair in left)
                if (!right.TryGetValue(pair.Key, out int other) || other != pair.Value) return false;
            return true;
        }
    }
}
