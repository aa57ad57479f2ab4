using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// Where the ballot receiver hands each phone's ballot write. The engine implements it
    /// directly; the host's sink wraps the engine slot and adds the lock-in and reevaluate hooks.
    /// </summary>
    public interface IBallotSink
    {
        /// <summary>Turn number ballots must carry to be accepted (0 before the first turn).</summary>
        int CurrentTurn { get; }

        /// <summary>Voters that currently hold an effective ballot on the turn.</summary>
        IReadOnlyCollection<string> VotersWithBallots { get; }

        /// <summary>The voter's whole ballot for the turn, stamped with its arrival order.</summary>
        void Submit(string voterId, Ballot ballot, long arrivalTicks);

        /// <summary>Drops everything the voter holds on the turn.</summary>
        void Withdraw(string voterId);
    }
}
