/*
 * Works out how many votes a card needs before it activates, given a rule and the number of
 * eligible voters, and finds the next rule up a fixed ladder that asks for more votes. An
 * ActivationRule pairs a kind with Min, and Min is read only by the Fixed kind. The rule-based
 * RequiredVotes hands off to the kind-based overload. NextStricterRule probes that overload once
 * per ladder step.
 */
using System;

namespace Syretec.VoteCombat.Core
{
    public sealed class ActivationRule
    {
        public ActivationRule(ActivationRuleKind kind, int min = 1)
        {
            Kind = kind;
            Min = min;
        }

        public ActivationRuleKind Kind { get; }

        
        /// <summary>
        /// Only the Fixed kind reads this value, and it is clamped to between 1 and the voter
        /// count, so it never sets a threshold above the number of voters.
        /// </summary>
        public int Min { get; }

        
        
        
        
        public static readonly ActivationRule One = new ActivationRule(ActivationRuleKind.One);

        
        public static readonly ActivationRule Auto = new ActivationRule(ActivationRuleKind.Auto);
    }

    public static class ActivationEvaluator
    {
        
        
        
        
        public static readonly ActivationRuleKind[] Ladder =
        {
            ActivationRuleKind.One, ActivationRuleKind.Few, ActivationRuleKind.Half,
            ActivationRuleKind.Majority, ActivationRuleKind.All
        };

        /// <summary>
        /// A null rule needs exactly one vote, the same as the One kind.
        /// </summary>
        public static int RequiredVotes(ActivationRule rule, int baseCount)
        {
            if (rule == null) return 1;
            return RequiredVotes(rule.Kind, rule.Min, baseCount);
        }

        /// <summary>
        /// Auto and Never need no votes, so they return 0 before the count is checked. A voter
        /// count of zero or less also gives 0. With n=5 the kinds give Few (5+2)/3=2, Half 3,
        /// Majority 3 and All 5. With n=4, Half gives 2 and Majority gives 3.
        /// </summary>
        public static int RequiredVotes(ActivationRuleKind kind, int min, int baseCount)
        {
            if (kind == ActivationRuleKind.Auto || kind == ActivationRuleKind.Never) return 0;

            int n = Math.Max(0, baseCount);
            if (n == 0) return 0;

            switch (kind)
            {
                case ActivationRuleKind.One: return 1;
                case ActivationRuleKind.Few: return (n + 2) / 3; // ceil(n/3)
                case ActivationRuleKind.Half: return (n + 1) / 2; // ceil(n/2)
                case ActivationRuleKind.Majority: return n / 2 + 1; // more than half
                case ActivationRuleKind.All: return n;
                // With min 7 and n=4 the result is 4. With min 0 the result is 1.
                case ActivationRuleKind.Fixed: return Math.Max(1, Math.Min(min, n));
                default: return 1;
            }
        }

        
        
        
        
        /// <summary>
        /// Returns the first ladder kind that needs more votes than currentThreshold. With n=6 and
        /// threshold 3, One needs 1, Few 2, Half 3 and Majority 4, so it returns Majority. It
        /// returns null when even All is not stricter, or when baseCount is 0, because every kind
        /// then needs 0.
        /// </summary>
        public static ActivationRuleKind? NextStricterRule(int currentThreshold, int baseCount)
        {
            foreach (var step in Ladder)
                if (RequiredVotes(step, 1, baseCount) > currentThreshold) return step;
            return null;
        }
    }
}
