/*
 * Names every combat and grid action by a string id. Each constant's value is spelled exactly like
 * its identifier, so the values are all distinct, and an id read from data equals a constant only
 * if its case matches. Because these are const, their values are copied into each calling assembly
 * at compile time, so changing one means rebuilding every dependent.
 */
namespace Syretec
{
    /// <summary>
    /// Static and made only of constants, so it holds no state and is never instantiated.
    /// </summary>
    public static class ActionID
    {
        /// <summary>
        /// Ids here are PascalCase, unlike the lowerCamel strings in ActionRestTier,
        /// AudienceEntryStatus and the grid action constants, so a value from one family never
        /// equals one from another under ordinal comparison.
        /// </summary>
        public const string Strike = "Strike";
        public const string Defend = "Defend";
        public const string HolyStrike = "HolyStrike";
        public const string Smite = "Smite";
        public const string LayOnHands = "LayOnHands";
        public const string DivineShield = "DivineShield";
        public const string Consecrate = "Consecrate";
        public const string DivineMark = "DivineMark";
        public const string DivineGuidance = "DivineGuidance";
        public const string DivineIntervention = "DivineIntervention";
        public const string ArcaneBolt = "ArcaneBolt";
        public const string Fireball = "Fireball";
        public const string FrostNova = "FrostNova";
        public const string MagicMissile = "MagicMissile";
        public const string ArcaneShield = "ArcaneShield";
        public const string MageHand = "MageHand";
        public const string Grease = "Grease";
        public const string MinorIllusion = "MinorIllusion";
        public const string Stab = "Stab";
        public const string Backstab = "Backstab";
        public const string PoisonBlade = "PoisonBlade";
        public const string Evasion = "Evasion";
        public const string Invisibility = "Invisibility";
        public const string FanOfKnives = "FanOfKnives";
        public const string Isolate = "Isolate";
        public const string SleightOfHand = "SleightOfHand";
        public const string Pickpocket = "Pickpocket";
        public const string Disguise = "Disguise";
        public const string PlayDead = "PlayDead";
        public const string HeavyStrike = "HeavyStrike";
        public const string ShieldBash = "ShieldBash";
        public const string Cleave = "Cleave";
        public const string TrollSweep = "TrollSweep";
        public const string BattleCry = "BattleCry";
        public const string Heave = "Heave";
        public const string Fortify = "Fortify";
        public const string Challenge = "Challenge";
        public const string Hex = "Hex";
        public const string LifeDrain = "LifeDrain";
        public const string Weaken = "Weaken";
        public const string DarkPact = "DarkPact";
        public const string SpeakToDead = "SpeakToDead";
        public const string SpellOfStoopid = "SpellOfStoopid";
        public const string ShadowBolt = "ShadowBolt";
        public const string LightningBolt = "LightningBolt";
        public const string Earthquake = "Earthquake";
        public const string WindGust = "WindGust";
        public const string StoneSkin = "StoneSkin";
        public const string ChainLightning = "ChainLightning";
        public const string ArrowShot = "ArrowShot";
        public const string AimedShot = "AimedShot";
        public const string Multishot = "Multishot";
        public const string GuideArrowStorm = "GuideArrowStorm";
        public const string GuideRapidVolley = "GuideRapidVolley";
        public const string PinDown = "PinDown";
        public const string NaturesGift = "NaturesGift";
        public const string HuntersQuarry = "HuntersQuarry";
        public const string SummonAnimal = "SummonAnimal";
        /// <summary>
        /// CombatEventType also has a Heal member; its ToString yields "Heal", which equals this
        /// id, though the two are separate types.
        /// </summary>
        public const string Heal = "Heal";
        public const string PrayerOfHealing = "PrayerOfHealing";
        public const string HolyLight = "HolyLight";
        public const string BittersweetBlessing = "BittersweetBlessing";
        public const string Sanctuary = "Sanctuary";
        public const string Revive = "Revive";
        public const string SummonFood = "SummonFood";
        public const string HolyShield = "HolyShield";
        public const string GhostlyTouch = "GhostlyTouch";
        public const string Wail = "Wail";
        public const string PhaseShift = "PhaseShift";
        public const string SoulSiphon = "SoulSiphon";
        public const string Terrify = "Terrify";
        public const string ViciousMockery = "ViciousMockery";
        public const string InspiringBallad = "InspiringBallad";
        public const string SongOfRest = "SongOfRest";
        public const string Captivate = "Captivate";
        public const string ThunderingCrescendo = "ThunderingCrescendo";
        public const string GrandFinale = "GrandFinale";
        public const string ThrowVoice = "ThrowVoice";
        public const string DissTrack = "DissTrack";
        public const string NowYouSeeMe = "NowYouSeeMe";
        public const string Taunt = "Taunt";
        public const string Protect = "Protect";
        public const string Jinx = "Jinx";
        public const string Portal = "Portal";
        public const string Clairvoyance = "Clairvoyance";
        public const string SwordSlash = "SwordSlash";
        public const string AxeChop = "AxeChop";
        public const string DaggerStab = "DaggerStab";
        public const string BowShot = "BowShot";
        public const string StaffBlast = "StaffBlast";
        public const string WandZap = "WandZap";
        public const string MaceSmash = "MaceSmash";
        public const string LuteStrum = "LuteStrum";
        /// <summary>
        /// GameConstants.UnarmedActionId holds the same text as a separate constant; if either is
        /// edited alone, a check using one will no longer match the other.
        /// </summary>
        public const string UnarmedStrike = "UnarmedStrike";
        /// <summary>
        /// Differs from GridActionEffect.Withdraw, whose value is "withdraw"; C#'s default string
        /// equality is ordinal and case-sensitive, so the two never compare equal.
        /// </summary>
        public const string Withdraw = "Withdraw";
        public const string Push = "Push";
        public const string Bite = "Bite";
        public const string Swallow = "Swallow";
        public const string TailSwipe = "TailSwipe";
        public const string MoltenVenom = "MoltenVenom";
        public const string EntangledGround = "EntangledGround";
        public const string Run = "Run";
        /// <summary>
        /// Likewise differs from GridActionMovement.Jump ("jump") only by case, so plain equality
        /// treats them as different strings.
        /// </summary>
        public const string Jump = "Jump";
        public const string NuclearBomb = "NuclearBomb";
        public const string BarrelExplosion = "BarrelExplosion";
        public const string Chomp = "Chomp";
        public const string Splash = "Splash";
        public const string AcidSpit = "AcidSpit";
        public const string Windstorm = "Windstorm";
        /// <summary>
        /// Last entry, but order carries no meaning for const strings, unlike enum members, so a
        /// new id can go anywhere in the class.
        /// </summary>
        public const string Bloodthirst = "Bloodthirst";
    }
}
