/*
 * Defines the localization keys for vote-card face text as string constants in four families
 * (verbs, units, scopes and notes), each built from its family's prefix plus a short suffix.
 * Because every key is a const concatenation, each value is fixed at compile time. Four static
 * arrays gather each family, and All() joins them into one array in the order verbs, units,
 * scopes, notes. IsPerHead and PerHeadSign classify two of the note keys so a count attached to
 * them can be shown with a sign.
 */
using System;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The localization key space for vote-card faces: verbs, units,
    /// scopes and notes, each under its own prefix.
    /// </summary>
    public static class VoteCardFaceKeys
    {
        /// <summary>
        /// Every verb key starts with this prefix, so VerbDeal is "voteCombat.face.verb.deal";
        /// changing it re-keys all 65 verbs at once, and since these are const, assemblies that
        /// reference them embed the old value until rebuilt.
        /// </summary>
        public const string VerbPrefix = "voteCombat.face.verb.";
        /// <summary>
        /// Prefix for the ten unit keys; UnitCoin, for example, becomes
        /// "voteCombat.face.unit.coin".
        /// </summary>
        public const string UnitPrefix = "voteCombat.face.unit.";
        /// <summary>
        /// Prefix for recipient keys; ScopeEveryone becomes "voteCombat.face.scope.everyone".
        /// </summary>
        public const string ScopePrefix = "voteCombat.face.scope.";
        /// <summary>
        /// Prefix for trailing note keys; NoteTimes becomes "voteCombat.face.note.times".
        /// </summary>
        public const string NotePrefix = "voteCombat.face.note.";

        // Verbs.
        public const string VerbDeal = VerbPrefix + "deal";
        /// <summary>
        /// Many verbs come as two separate keys, such as heal and heals or stun and stuns. Nothing
        /// in this class maps one form to the other, so each form needs its own entry wherever keys
        /// are resolved.
        /// </summary>
        public const string VerbAttacksFor = VerbPrefix + "attacksFor";
        public const string VerbDealStat = VerbPrefix + "dealStat";
        public const string VerbAttacksForStat = VerbPrefix + "attacksForStat";
        public const string VerbHeal = VerbPrefix + "heal";
        public const string VerbHeals = VerbPrefix + "heals";
        public const string VerbRevive = VerbPrefix + "revive";
        public const string VerbRevives = VerbPrefix + "revives";
        public const string VerbCast = VerbPrefix + "cast";
        public const string VerbCasts = VerbPrefix + "casts";
        public const string VerbCastFor = VerbPrefix + "castFor";
        public const string VerbCastsFor = VerbPrefix + "castsFor";
        public const string VerbUse = VerbPrefix + "use";
        public const string VerbUses = VerbPrefix + "uses";
        public const string VerbTakeDamage = VerbPrefix + "takeDamage";
        public const string VerbTakesDamage = VerbPrefix + "takesDamage";
        public const string VerbStun = VerbPrefix + "stun";
        public const string VerbStuns = VerbPrefix + "stuns";
        /// <summary>
        /// Stun and stunVote are distinct keys with distinct suffixes, so a face line has to pick
        /// one explicitly.
        /// </summary>
        public const string VerbStunVote = VerbPrefix + "stunVote";
        public const string VerbStunsVote = VerbPrefix + "stunsVote";
        public const string VerbWeaken = VerbPrefix + "weaken";
        public const string VerbWeakens = VerbPrefix + "weakens";
        public const string VerbPoison = VerbPrefix + "poison";
        public const string VerbPoisons = VerbPrefix + "poisons";
        public const string VerbStrengthen = VerbPrefix + "strengthen";
        public const string VerbStrengthens = VerbPrefix + "strengthens";
        public const string VerbMark = VerbPrefix + "mark";
        public const string VerbMarks = VerbPrefix + "marks";
        public const string VerbShield = VerbPrefix + "shield";
        public const string VerbShields = VerbPrefix + "shields";
        public const string VerbGuard = VerbPrefix + "guard";
        public const string VerbGuards = VerbPrefix + "guards";
        public const string VerbUntouchable = VerbPrefix + "untouchable";
        public const string VerbGoesUntouchable = VerbPrefix + "goesUntouchable";
        public const string VerbRoot = VerbPrefix + "root";
        public const string VerbRoots = VerbPrefix + "roots";
        public const string VerbInflict = VerbPrefix + "inflict";
        public const string VerbInflicts = VerbPrefix + "inflicts";
        public const string VerbFragile = VerbPrefix + "fragile";
        /// <summary>
        /// Some verbs, like fragile, plunder, chipIn, dropPurse, sacrifice, nothing and die, have
        /// only a single key, with no second form.
        /// </summary>
        public const string VerbGain = VerbPrefix + "gain";
        public const string VerbGains = VerbPrefix + "gains";
        public const string VerbAddToPile = VerbPrefix + "addToPile";
        public const string VerbAddsToPile = VerbPrefix + "addsToPile";
        public const string VerbGrab = VerbPrefix + "grab";
        public const string VerbGrabs = VerbPrefix + "grabs";
        public const string VerbTakePile = VerbPrefix + "takePile";
        public const string VerbTakesPile = VerbPrefix + "takesPile";
        public const string VerbPlunder = VerbPrefix + "plunder";
        public const string VerbSteal = VerbPrefix + "steal";
        public const string VerbSteals = VerbPrefix + "steals";
        public const string VerbStealAll = VerbPrefix + "stealAll";
        public const string VerbStealsAll = VerbPrefix + "stealsAll";
        public const string VerbChipIn = VerbPrefix + "chipIn";
        public const string VerbDropPurse = VerbPrefix + "dropPurse";
        public const string VerbKill = VerbPrefix + "kill";
        public const string VerbKills = VerbPrefix + "kills";
        public const string VerbSacrifice = VerbPrefix + "sacrifice";
        public const string VerbLootBody = VerbPrefix + "lootBody";
        public const string VerbLootsBody = VerbPrefix + "lootsBody";
        public const string VerbFlee = VerbPrefix + "flee";
        public const string VerbEnemiesFlee = VerbPrefix + "enemiesFlee";
        public const string VerbNothing = VerbPrefix + "nothing";
        public const string VerbDie = VerbPrefix + "die";
        public const string VerbRename = VerbPrefix + "rename";
        public const string VerbRenames = VerbPrefix + "renames";

        // Units (damage, gold, turns, stats).
        public const string UnitDamage = UnitPrefix + "dmg";
        /// <summary>
        /// Suffixes need not match member names: UnitDamage, just above, uses the suffix dmg, so
        /// its key is "voteCombat.face.unit.dmg", not "voteCombat.face.unit.damage".
        /// </summary>
        public const string UnitHp = UnitPrefix + "hp";
        public const string UnitCoin = UnitPrefix + "coin";
        /// <summary>
        /// Coin and turn each have a singular and a plural key. This class does not choose between
        /// them by count.
        /// </summary>
        public const string UnitCoins = UnitPrefix + "coins";
        public const string UnitTurn = UnitPrefix + "turn";
        public const string UnitTurns = UnitPrefix + "turns";
        /// <summary>
        /// The four stat units use the same suffix as their member name, in lower case.
        /// </summary>
        public const string UnitStrength = UnitPrefix + "strength";
        public const string UnitWisdom = UnitPrefix + "wisdom";
        public const string UnitSpeed = UnitPrefix + "speed";
        public const string UnitCharisma = UnitPrefix + "charisma";

        // Recipients.
        public const string ScopeAllEnemies = ScopePrefix + "allEnemies";
        /// <summary>
        /// Some scope suffixes carry a preposition, as in toPoorestAlly, fromPile and
        /// fromAllPlayers. Those prepositions are part of the key text, not separate keys.
        /// </summary>
        public const string ScopeAllPlayers = ScopePrefix + "allPlayers";
        public const string ScopeAllAllies = ScopePrefix + "allAllies";
        public const string ScopeAllEnemiesButOne = ScopePrefix + "allEnemiesButOne";
        public const string ScopeAllPlayersButOne = ScopePrefix + "allPlayersButOne";
        public const string ScopeDeadAllies = ScopePrefix + "deadAllies";
        public const string ScopeDeadEnemies = ScopePrefix + "deadEnemies";
        public const string ScopeEveryone = ScopePrefix + "everyone";
        public const string ScopeEachVoter = ScopePrefix + "eachVoter";
        public const string ScopeTheVoter = ScopePrefix + "theVoter";
        public const string ScopeTheCaster = ScopePrefix + "theCaster";
        public const string ScopeItself = ScopePrefix + "itself";
        public const string ScopeRandomEnemy = ScopePrefix + "randomEnemy";
        public const string ScopeRandomAlly = ScopePrefix + "randomAlly";
        public const string ScopeRandomPlayer = ScopePrefix + "randomPlayer";
        public const string ScopeToPoorestAlly = ScopePrefix + "toPoorestAlly";
        public const string ScopeToPoorestEnemy = ScopePrefix + "toPoorestEnemy";
        public const string ScopeFromPile = ScopePrefix + "fromPile";
        public const string ScopeToPile = ScopePrefix + "toPile";
        public const string ScopeFromAllPlayers = ScopePrefix + "fromAllPlayers";
        public const string ScopeFromAllEnemies = ScopePrefix + "fromAllEnemies";

        // Notes.
        public const string NotePerVoter = NotePrefix + "perVoter";
        /// <summary>
        /// NotePerBlockerStat is separate from NotePerBlocker, and IsPerHead below does not treat
        /// it as per-head.
        /// </summary>
        public const string NotePerBlocker = NotePrefix + "perBlocker";
        public const string NotePerBlockerStat = NotePrefix + "perBlockerStat";
        /// <summary>
        /// The roll notes come as pairs for the max and min roll, plus NoteMaxRollBoss for the boss
        /// case.
        /// </summary>
        public const string NoteMaxRollKills = NotePrefix + "maxRollKills";
        public const string NoteMinRollKills = NotePrefix + "minRollKills";
        public const string NoteVoterGold = NotePrefix + "voterGold";
        public const string NoteTimes = NotePrefix + "times";
        public const string NoteBossNoKill = NotePrefix + "bossNoKill";
        public const string NoteMaxRollBoss = NotePrefix + "maxRollBoss";
        public const string NoteNoVote = NotePrefix + "noVote";
        public const string NoteSkipsCard = NotePrefix + "skipsCard";
        public const string NoteWeakened = NotePrefix + "weakened";
        public const string NoteStrengthened = NotePrefix + "strengthened";
        public const string NoteShielded = NotePrefix + "shielded";
        public const string NoteUntouchable = NotePrefix + "untouchable";
        public const string NoteMarked = NotePrefix + "marked";
        public const string NotePoisoned = NotePrefix + "poisoned";
        public const string NoteGuarded = NotePrefix + "guarded";
        public const string NoteNewName = NotePrefix + "newName";

        /// <summary>
        /// Holds each of the 65 verb constants exactly once, in the same order as they are declared
        /// above.
        /// </summary>
        public static readonly string[] Verbs = new[]
        {
            VerbDeal, VerbAttacksFor, VerbDealStat, VerbAttacksForStat,
            VerbHeal, VerbHeals, VerbRevive, VerbRevives,
            VerbCast, VerbCasts, VerbCastFor, VerbCastsFor,
            VerbUse, VerbUses, VerbTakeDamage, VerbTakesDamage,
            VerbStun, VerbStuns, VerbStunVote, VerbStunsVote,
            VerbWeaken, VerbWeakens, VerbPoison, VerbPoisons,
            VerbStrengthen, VerbStrengthens, VerbMark, VerbMarks,
            VerbShield, VerbShields, VerbGuard, VerbGuards,
            VerbUntouchable, VerbGoesUntouchable, VerbRoot, VerbRoots,
            VerbInflict, VerbInflicts, VerbFragile,
            VerbGain, VerbGains, VerbAddToPile, VerbAddsToPile,
            VerbGrab, VerbGrabs, VerbTakePile, VerbTakesPile,
            VerbPlunder, VerbSteal, VerbSteals, VerbStealAll, VerbStealsAll,
            VerbChipIn, VerbDropPurse,
            VerbKill, VerbKills, VerbSacrifice, VerbLootBody, VerbLootsBody,
            VerbFlee, VerbEnemiesFlee, VerbNothing, VerbDie,
            VerbRename, VerbRenames,
        };

        /// <summary>
        /// Holds all ten unit constants, in declaration order.
        /// </summary>
        public static readonly string[] Units = new[]
        {
            UnitDamage, UnitHp, UnitCoin, UnitCoins,
            UnitTurn, UnitTurns, UnitStrength, UnitWisdom, UnitSpeed, UnitCharisma,
        };

        /// <summary>
        /// Holds all 21 scope constants, but not in declaration order: the three random scopes come
        /// last here, after ScopeFromAllEnemies. Anything that depends on position sees this order.
        /// </summary>
        public static readonly string[] Scopes = new[]
        {
            ScopeAllEnemies, ScopeAllPlayers, ScopeAllAllies,
            ScopeAllEnemiesButOne, ScopeAllPlayersButOne,
            ScopeDeadAllies, ScopeDeadEnemies,
            ScopeEveryone, ScopeEachVoter, ScopeTheVoter, ScopeTheCaster, ScopeItself,
            ScopeToPoorestAlly, ScopeToPoorestEnemy, ScopeFromPile, ScopeToPile,
            ScopeFromAllPlayers, ScopeFromAllEnemies,
            ScopeRandomEnemy, ScopeRandomAlly, ScopeRandomPlayer,
        };

        /// <summary>
        /// Holds all 19 note constants. NoteNewName is placed right after NoteNoVote rather than
        /// last, so positions differ from the declaration order.
        /// </summary>
        public static readonly string[] Notes = new[]
        {
            NotePerVoter, NotePerBlocker, NotePerBlockerStat, NoteMaxRollKills, NoteMinRollKills,
            NoteVoterGold, NoteTimes, NoteBossNoKill, NoteMaxRollBoss, NoteNoVote, NoteNewName,
            NoteSkipsCard, NoteWeakened, NoteStrengthened, NoteShielded, NoteUntouchable,
            NoteMarked, NotePoisoned, NoteGuarded,
        };

        /// <summary>
        /// Builds a new 115-element array on each call. Callers can change the result without
        /// touching the four static arrays.
        /// </summary>
        public static string[] All()
        {
            // The length is the sum of the four families: 65 + 10 + 21 + 19 = 115.
            var all = new string[Verbs.Length + Units.Length + Scopes.Length + Notes.Length];
            Verbs.CopyTo(all, 0);
            // Each family is copied at the running total of the lengths before it: units start at
            // index 65, scopes at 75 and notes at 96.
            Units.CopyTo(all, Verbs.Length);
            Scopes.CopyTo(all, Verbs.Length + Units.Length);
            Notes.CopyTo(all, Verbs.Length + Units.Length + Scopes.Length);
            return all;
        }

        // Per-head notes: per voter counts up, per blocker counts down.
        public static bool IsPerHead(string noteKey)
        {
            // String == compares by value and is case-sensitive. A null key returns false, and so
            // does every note key other than these two.
            return noteKey == NotePerVoter || noteKey == NotePerBlocker;
        }

        public static string PerHeadSign(string noteKey)
        {
            // Does not check IsPerHead itself. Any key other than NotePerBlocker, including
            // NotePerVoter, NoteTimes or null, yields "+".
            return noteKey == NotePerBlocker ? "-" : "+";
        }
    }
}
