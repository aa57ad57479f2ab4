/*
 * Looks up a VoteCardActionFact by action id through its one method, Of.
 */
namespace Syretec.VoteCombat.Data
{
    public interface IVoteCardActionFacts
    {
        VoteCardActionFact Of(string actionId);
    }
}
