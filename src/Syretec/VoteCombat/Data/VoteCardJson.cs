/*
 * Holds the Json shape of a card effect, with its dice as a nested list, and a fixed catalog of
 * string keys for the descriptions an effect reads as. The effect and dice types are plain public
 * fields whose initial values Newtonsoft.Json leaves in place when the Json omits a field. The
 * catalog builds each description key from one shared prefix, gathers those keys in one array, and
 * offers two checks that pick out small groups of keys.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Newtonsoft.Json;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Json form of a card effect, one field per setting.
    /// </summary>
    public sealed class VoteCardEffectJson
    {
        /// <summary>
        /// Has no initial value, so Json without it leaves the enum's zero value.
        /// </summary>
        public EventEffectKind effect;
        public int amount;
        /// <summary>
        /// False when omitted.
        /// </summary>
        public bool useMagnitude;
        /// <summary>
        /// Nullable, so an absent status reads as null rather than as the enum's zero value.
        /// </summary>
        public StatusAilmentType? statusType;
        /// <summary>
        /// Stays 1 when omitted; any value given in the Json replaces it, 0 included.
        /// </summary>
        public int statusDuration = 1;
        /// <summary>
        /// Null when omitted, as with statusType.
        /// </summary>
        public CharacterStat? stat;
        public string itemId;
        /// <summary>
        /// Defaults to Voters, while from below has no initial value and takes the enum's zero
        /// value.
        /// </summary>
        public EffectRecipient to = EffectRecipient.Voters;
        public EffectRecipient from;
        /// <summary>
        /// Null when the Json gives no result.
        /// </summary>
        public EndCombatResult? result;
        /// <summary>
        /// Null, not an empty list, when the Json has no dice.
        /// </summary>
        public List<VoteCardDiceJson> dice;
        /// <summary>
        /// Null when omitted.
        /// </summary>
        public string nameKey;
    }

    /// <summary>
    /// One dice entry in an effect: which die and how many of it.
    /// </summary>
    public sealed class VoteCardDiceJson
    {
        public DiceType type;
        /// <summary>
        /// Stays 1 when omitted, so an entry with only a type reads as a single die.
        /// </summary>
        public int count = 1;
    }

    /// <summary>
    /// Stable keys for the description an effect reads as on its card.
    /// </summary>
    public static class VoteCardDescriptionKeys
    {
        /// <summary>
        /// Every description key below begins with this; the constants join at compile time, so
        /// DamageTo is "voteCombat.desc.damageTo" and changing Prefix changes every key built from
        /// it.
        /// </summary>
        public const string Prefix = "voteCombat.desc.";

        public const string DamageTo = Prefix + "damageTo";
        public const string StatDamage = Prefix + "statDamage";
        public const string DiceDamage = Prefix + "diceDamage";
        public const string PerVoter = Prefix + "perVoter";
        public const string PerBlocker = Prefix + "perBlocker";
        public const string PerBlockerStat = Prefix + "perBlockerStat";
        public const string Heal = Prefix + "heal";
        public const string HealSelfEach = Prefix + "healSelfEach";
        public const string Revive = Prefix + "revive";
        public const string Action = Prefix + "action";
        public const string ActionOnly = Prefix + "actionOnly";
        public const string UseAction = Prefix + "useAction";
        public const string UseActionOnly = Prefix + "useActionOnly";
        public const string ActionStunsPlayer = Prefix + "actionStunsPlayer";
        public const string Status = Prefix + "status";
        public const string StatusOneTurn = Prefix + "statusOneTurn";
        public const string Poison = Prefix + "poison";
        public const string PoisonOneTurn = Prefix + "poisonOneTurn";
        public const string Weaken = Prefix + "weaken";
        public const string WeakenOneTurn = Prefix + "weakenOneTurn";
        public const string Strengthen = Prefix + "strengthen";
        public const string StrengthenOneTurn = Prefix + "strengthenOneTurn";
        public const string Mark = Prefix + "mark";
        public const string MarkOneTurn = Prefix + "markOneTurn";
        public const string Shield = Prefix + "shield";
        public const string ShieldOneTurn = Prefix + "shieldOneTurn";
        public const string Untouchable = Prefix + "untouchable";
        public const string UntouchableOneTurn = Prefix + "untouchableOneTurn";
        public const string Guard = Prefix + "guard";
        public const string GuardOneTurn = Prefix + "guardOneTurn";
        public const string Root = Prefix + "root";
        public const string RootOneTurn = Prefix + "rootOneTurn";
        public const string Stun = Prefix + "stun";
        public const string StunOneTurn = Prefix + "stunOneTurn";
        public const string StunPlayer = Prefix + "stunPlayer";
        public const string Fragile = Prefix + "fragile";
        public const string Gold = Prefix + "gold";
        public const string GoldToPile = Prefix + "goldToPile";
        public const string LootPile = Prefix + "lootPile";
        public const string LootPileAll = Prefix + "lootPileAll";
        public const string Plunder = Prefix + "plunder";
        public const string StealFrom = Prefix + "stealFrom";
        public const string StealAllFrom = Prefix + "stealAllFrom";
        public const string EachVoterGives = Prefix + "eachVoterGives";
        public const string PurseToPile = Prefix + "purseToPile";
        public const string GoldOfVoter = Prefix + "goldOfVoter";
        public const string Kill = Prefix + "kill";
        public const string KillBoss = Prefix + "killBoss";
        public const string SelfSacrifice = Prefix + "selfSacrifice";
        public const string MaxRollKills = Prefix + "maxRollKills";
        public const string MaxRollBoss = Prefix + "maxRollBoss";
        public const string MinRollKillsVoters = Prefix + "minRollKillsVoters";
        public const string Rename = Prefix + "rename";
        public const string Flee = Prefix + "flee";
        public const string EnemiesFlee = Prefix + "enemiesFlee";
        public const string Nothing = Prefix + "nothing";
        public const string NeedsCharacter = Prefix + "needsCharacter";
        public const string Spared = Prefix + "spared";
        public const string BlockedBy = Prefix + "blockedBy";
        public const string LootBody = Prefix + "lootBody";
        /// <summary>
        /// Does not use Prefix and is not listed in All.
        /// </summary>
        public const string EnemyUnknown = "voteCombat.enemy.unknown";

        /// <summary>
        /// Lists each of the 60 Prefix-built keys exactly once, grouped by kind; a key added above
        /// shows up here only if it is also added by hand.
        /// </summary>
        public static readonly string[] All =
        {
            DamageTo, StatDamage, DiceDamage, PerVoter, PerBlocker, PerBlockerStat,
            Heal, HealSelfEach, Revive,
            Action, ActionOnly, UseAction, UseActionOnly, ActionStunsPlayer,
            Status, StatusOneTurn, Poison, PoisonOneTurn, Weaken, WeakenOneTurn,
            Strengthen, StrengthenOneTurn, Mark, MarkOneTurn,
            Shield, ShieldOneTurn, Untouchable, UntouchableOneTurn, Guard, GuardOneTurn,
            Root, RootOneTurn,
            Stun, StunOneTurn, StunPlayer, Fragile,
            Gold, GoldToPile, LootPile, LootPileAll, Plunder, StealFrom, StealAllFrom,
            EachVoterGives, PurseToPile, GoldOfVoter,
            Kill, KillBoss, SelfSacrifice, MaxRollKills, MaxRollBoss, MinRollKillsVoters,
            Rename, Flee, EnemiesFlee, Nothing, NeedsCharacter, Spared, BlockedBy, LootBody
        };

        /// <summary>
        /// True only for an exact, case-sensitive match with one of these three keys; null or any
        /// other key gives false.
        /// </summary>
        public static bool IsChrome(string key) =>
            key == NeedsCharacter || key == Spared || key == BlockedBy;

        /// <summary>
        /// True for KillBoss and MaxRollBoss only, so their plain forms Kill and MaxRollKills give
        /// false.
        /// </summary>
        public static bool IsBossForm(string key) => key == KillBoss || key == MaxRollBoss;
    }
}
