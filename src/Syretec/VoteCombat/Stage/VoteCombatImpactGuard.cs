using System;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Snapshot of the stage session epoch and the actor rig epoch taken at
    /// construction; <see cref="Passes"/> reports whether both are unchanged
    /// and the optional validity check still holds.
    /// </summary>
    public sealed class VoteCombatImpactGuard
    {
        private readonly Func<int> sessionEpoch;
        private readonly Func<int> actorRigEpoch;
        private readonly Func<bool> stillValid;

        public VoteCombatImpactGuard(Func<int> sessionEpoch, Func<int> actorRigEpoch, Func<bool> stillValid)
        {
            // Without a source, each epoch is fixed at a constant, so that check always passes.
            this.sessionEpoch = sessionEpoch ?? (() => 0);
            this.actorRigEpoch = actorRigEpoch ?? (() => -1);
            // A null check counts as still valid.
            this.stillValid = stillValid;
            Epoch = this.sessionEpoch();
            ActorRigEpoch = this.actorRigEpoch();
        }

        public int Epoch { get; }
        public int ActorRigEpoch { get; }
        public string LastFailure { get; private set; }

        /// <summary>
        /// Checks run in order and the first failure is kept in LastFailure; a pass clears it.
        /// </summary>
        public bool Passes()
        {
            if (sessionEpoch() != Epoch)
            {
                LastFailure = "stage session changed";
                return false;
            }
            if (actorRigEpoch() != ActorRigEpoch)
            {
                LastFailure = "actor rig replaced or removed";
                return false;
            }
            if (stillValid != null && !stillValid())
            {
                LastFailure = "no longer valid";
                return false;
            }
            LastFailure = null;
            return true;
        }
    }
}
