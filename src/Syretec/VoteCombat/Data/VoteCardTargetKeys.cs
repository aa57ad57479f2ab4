/*
 * Turns card targeting rules, effect recipients and step target types into string keys, and
 * decides whether a target falls on the player side. The enemy and ally keys are worded from the
 * player side. When the acting side is Enemy, the methods mirror them: an enemy actor's foe
 * becomes a Player key and its ally becomes an Enemy key. The actorLed flag chooses between Itself
 * and the voter or caster wording for self-targets. The shorter overloads treat an Enemy acting
 * side as actor-led. The IsPlayerSide methods follow the same branches as the key methods, so a
 * key and its side stay consistent.
 */
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    public static class VoteCardTargetKeys
    {
        /// <summary>
        /// Every key below starts with this prefix. All contains every key constant except Prefix
        /// itself.
        /// </summary>
        public const string Prefix = "voteCombat.target.";
        
        public const string ARandomEnemy = Prefix + "aRandomEnemy";
        public const string TheWeakestEnemy = Prefix + "theWeakestEnemy";
        public const string TheBiggestEnemy = Prefix + "theBiggestEnemy";
        public const string TheStrongestEnemy = Prefix + "theStrongestEnemy";
        public const string TheRichestEnemy = Prefix + "theRichestEnemy";
        public const string ThePoorestEnemy = Prefix + "thePoorestEnemy";
        public const string AllEnemies = Prefix + "allEnemies";
        public const string AllEnemiesButOne = Prefix + "allEnemiesButOne";
        public const string ADeadEnemy = Prefix + "aDeadEnemy";
        public const string TheRichestDeadEnemy = Prefix + "theRichestDeadEnemy";
        public const string DeadEnemies = Prefix + "deadEnemies";
        
        public const string ARandomAlly = Prefix + "aRandomAlly";
        public const string TheWeakestAlly = Prefix + "theWeakestAlly";
        public const string ThePoorestAlly = Prefix + "thePoorestAlly";
        public const string AllAllies = Prefix + "allAllies";
        public const string ADeadAlly = Prefix + "aDeadAlly";
        public const string TheRichestDeadAlly = Prefix + "theRichestDeadAlly";
        public const string DeadAllies = Prefix + "deadAllies";
        
        public const string ARandomPlayer = Prefix + "aRandomPlayer";
        public const string TheWeakestPlayer = Prefix + "theWeakestPlayer";
        public const string TheBiggestPlayer = Prefix + "theBiggestPlayer";
        public const string TheStrongestPlayer = Prefix + "theStrongestPlayer";
        public const string TheRichestPlayer = Prefix + "theRichestPlayer";
        public const string AllPlayers = Prefix + "allPlayers";
        public const string AllPlayersButOne = Prefix + "allPlayersButOne";
        public const string Everyone = Prefix + "everyone";
        
        /// <summary>
        /// These keys carry no side of their own.
        /// </summary>
        public const string EachVoter = Prefix + "eachVoter";
        public const string TheVoter = Prefix + "theVoter";
        public const string TheCaster = Prefix + "theCaster";
        public const string Itself = Prefix + "itself";
        public const string ThePile = Prefix + "thePile";
        /// <summary>
        /// These unprefixed random keys come only from ForStepTarget for step-level random picks.
        /// The "a..." forms, such as ARandomEnemy, come from card target rules.
        /// </summary>
        public const string RandomEnemy = Prefix + "randomEnemy";
        public const string RandomAlly = Prefix + "randomAlly";
        public const string RandomPlayer = Prefix + "randomPlayer";

        
        /// <summary>
        /// An actor-led effect targets Itself. Otherwise it targets TheVoter.
        /// </summary>
        public static string SelfKey(bool actorLed) => actorLed ? Itself : TheVoter;

        
        /// <summary>
        /// When the effect is not actor-led, the result is TheCaster only if the card names a
        /// required character and is not single-voter. A null card gives TheVoter.
        /// </summary>
        public static string SelfKeyFor(VoteCardDefinition card, bool actorLed)
        {
            if (actorLed) return Itself;
            return (card == null || card.RequiresCharacter == null || card.SingleVoter) ? TheVoter : TheCaster;
        }

        
        /// <summary>
        /// In this overload actorLed is true exactly when the acting side is Enemy.
        /// </summary>
        public static string ForTargetRule(CardTargetRule rule, CombatSide actingSide)
            => ForTargetRule(rule, actingSide, actingSide == CombatSide.Enemy);

        /// <summary>
        /// The mapping mirrors for enemy actors. For example, SingleAlly gives ARandomAlly for a
        /// Player actor but ARandomEnemy for an Enemy actor, and LowestHpEnemy gives
        /// TheWeakestPlayer for an Enemy actor.
        /// </summary>
        public static string ForTargetRule(CardTargetRule rule, CombatSide actingSide, bool actorLed)
        {
            bool player = actingSide == CombatSide.Player;
            switch (rule)
            {
                // The null returned for None and for unmatched rules is replaced by the self key
                // in ForRecipient and ForStepTarget.
                case CardTargetRule.None: return null;
                case CardTargetRule.Self: return SelfKey(actorLed);
                case CardTargetRule.Voters: return EachVoter;

                case CardTargetRule.SingleEnemy: return player ? ARandomEnemy : ARandomPlayer;
                case CardTargetRule.LowestHpEnemy: return player ? TheWeakestEnemy : TheWeakestPlayer;
                case CardTargetRule.HighestHpEnemy: return player ? TheBiggestEnemy : TheBiggestPlayer;
                case CardTargetRule.StrongestEnemy: return player ? TheStrongestEnemy : TheStrongestPlayer;
                case CardTargetRule.RichestEnemy: return player ? TheRichestEnemy : TheRichestPlayer;
                case CardTargetRule.AllEnemies: return player ? AllEnemies : AllPlayers;
                case CardTargetRule.AllEnemiesButOne: return player ? AllEnemiesButOne : AllPlayersButOne;

                case CardTargetRule.SingleAlly: return player ? ARandomAlly : ARandomEnemy;
                case CardTargetRule.LowestHpAlly: return player ? TheWeakestAlly : TheWeakestEnemy;
                case CardTargetRule.PoorestAlly: return player ? ThePoorestAlly : ThePoorestEnemy;
                case CardTargetRule.AllAllies: return player ? AllAllies : AllEnemies;
                case CardTargetRule.DeadAlly: return player ? ADeadAlly : ADeadEnemy;
                case CardTargetRule.RichestDeadAlly: return player ? TheRichestDeadAlly : TheRichestDeadEnemy;

                case CardTargetRule.Everyone: return Everyone;
                default: return null;
            }
        }

        
        public static string ForRecipient(EffectRecipient recipient, CardTargetRule cardTarget, CombatSide actingSide)
            => ForRecipient(recipient, cardTarget, actingSide, actingSide == CombatSide.Enemy);

        public static string ForRecipient(EffectRecipient recipient, CardTargetRule cardTarget, CombatSide actingSide, bool actorLed)
        {
            bool player = actingSide == CombatSide.Player;
            switch (recipient)
            {
                case EffectRecipient.Target:
                    // If the card has no usable target rule, Target falls back to the actor's self
                    // key.
                    return ForTargetRule(cardTarget, actingSide, actorLed) ?? SelfKey(actorLed);
                case EffectRecipient.Voters: return EachVoter;
                case EffectRecipient.Actor: return SelfKey(actorLed);
                case EffectRecipient.Allies: return player ? AllAllies : AllEnemies;
                case EffectRecipient.Opponents: return player ? AllEnemies : AllPlayers;
                case EffectRecipient.DeadAllies: return player ? DeadAllies : DeadEnemies;
                case EffectRecipient.PoorestAlly: return player ? ThePoorestAlly : ThePoorestEnemy;
                case EffectRecipient.LootPile: return ThePile;
                case EffectRecipient.Everyone: return Everyone;
                // Recipients that match no case default to Everyone, whereas ForTargetRule returns
                // null for unmatched rules.
                default: return Everyone;
            }
        }

        
        public static string ForStepTarget(TargetType stepTarget, CardTargetRule cardTarget, CombatSide actingSide, bool actorLed)
        {
            bool player = actingSide == CombatSide.Player;
            switch (stepTarget)
            {
                case TargetType.Self:
                case TargetType.Actor:
                    // On a Voters card, a Self or Actor step reaches every voter instead of the
                    // single self key.
                    if (cardTarget == CardTargetRule.Voters) return EachVoter;
                    return SelfKey(actorLed);
                case TargetType.RandomEnemy: return player ? RandomEnemy : RandomPlayer;
                case TargetType.RandomAlly: return player ? RandomAlly : RandomEnemy;
                default:
                    return ForTargetRule(cardTarget, actingSide, actorLed) ?? SelfKey(actorLed);
            }
        }

        /// <summary>
        /// Follows the same branches as ForStepTarget. For example, an Enemy actor with a
        /// RandomEnemy step gets the RandomPlayer key, and this returns true.
        /// </summary>
        public static bool IsPlayerSideStep(TargetType stepTarget, CardTargetRule cardTarget, CombatSide actingSide)
        {
            bool player = actingSide == CombatSide.Player;
            switch (stepTarget)
            {
                case TargetType.Self:
                case TargetType.Actor: return player || cardTarget == CardTargetRule.Voters;
                case TargetType.RandomEnemy: return !player;
                case TargetType.RandomAlly: return player;
                default: return IsPlayerSideTarget(cardTarget, actingSide);
            }
        }

        
        /// <summary>
        /// Voters always count as player side. Actor and the ally-type recipients follow the acting
        /// side, and Opponents is the reverse. LootPile, Everyone and unmatched recipients return
        /// false.
        /// </summary>
        public static bool IsPlayerSide(EffectRecipient recipient, CardTargetRule cardTarget, CombatSide actingSide)
        {
            bool player = actingSide == CombatSide.Player;
            switch (recipient)
            {
                case EffectRecipient.Target: return IsPlayerSideTarget(cardTarget, actingSide);
                case EffectRecipient.Voters: return true;
                case EffectRecipient.Actor:
                case EffectRecipient.Allies:
                case EffectRecipient.DeadAllies:
                case EffectRecipient.PoorestAlly: return player;
                case EffectRecipient.Opponents: return !player;
                default: return false;
            }
        }

        /// <summary>
        /// For a Player actor, the enemy rules give false and the ally rules, None and Self give
        /// true. An Enemy actor inverts every answer. Everyone and unmatched rules give false.
        /// </summary>
        private static bool IsPlayerSideTarget(CardTargetRule rule, CombatSide actingSide)
        {
            bool player = actingSide == CombatSide.Player;
            switch (rule)
            {
                case CardTargetRule.SingleEnemy:
                case CardTargetRule.LowestHpEnemy:
                case CardTargetRule.HighestHpEnemy:
                case CardTargetRule.StrongestEnemy:
                case CardTargetRule.RichestEnemy:
                case CardTargetRule.AllEnemies:
                case CardTargetRule.AllEnemiesButOne: return !player;

                case CardTargetRule.None:
                case CardTargetRule.Self:
                case CardTargetRule.SingleAlly:
                case CardTargetRule.LowestHpAlly:
                case CardTargetRule.PoorestAlly:
                case CardTargetRule.AllAllies:
                case CardTargetRule.DeadAlly:
                case CardTargetRule.RichestDeadAlly: return player;

                case CardTargetRule.Voters: return true;
                default: return false;
            }
        }

        
        /// <summary>
        /// Lists all 34 target key constants, one entry each.
        /// </summary>
        public static readonly string[] All =
        {
            ARandomEnemy, TheWeakestEnemy, TheBiggestEnemy, TheStrongestEnemy, TheRichestEnemy, ThePoorestEnemy,
            AllEnemies, AllEnemiesButOne, ADeadEnemy, TheRichestDeadEnemy, DeadEnemies,
            ARandomAlly, TheWeakestAlly, ThePoorestAlly, AllAllies, ADeadAlly, TheRichestDeadAlly, DeadAllies,
            ARandomPlayer, TheWeakestPlayer, TheBiggestPlayer, TheStrongestPlayer, TheRichestPlayer,
            AllPlayers, AllPlayersButOne,
            Everyone, EachVoter, TheVoter, TheCaster, Itself, ThePile,
            RandomEnemy, RandomAlly, RandomPlayer
        };
    }
}
