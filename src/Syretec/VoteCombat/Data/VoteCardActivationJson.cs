using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>The ACTIVATION half of a vote card's rule: rule is the discriminator and min the threshold where it counts (1 by default).</summary>
    public sealed class VoteCardActivationJson
    {
        public ActivationRuleKind rule;
        /// <summary>
        /// A JSON file that leaves out "min" keeps this default of 1.
        /// </summary>
        public int min = 1;
    }
}
