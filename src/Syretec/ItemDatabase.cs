/*
 * Defines how items are identified and graded: a four-step rarity scale and a static table of
 * string item identifiers. Each identifier constant holds a string identical to its own name, so
 * the constant and the literal text give the same key. The values are compile-time constants, so
 * any assembly that references them embeds the string directly.
 */
using UnityEngine;
using MoreMountains.Tools;

namespace Syretec
{
	/// <summary>
	/// Rarity tiers in ascending order. With no explicit values, the underlying integers are Common
	/// = 0, Uncommon = 1, Rare = 2 and VeryRare = 3. A numeric comparison such as rarity &gt;= Rare
	/// follows this order, and inserting a member in the middle shifts every later value.
	/// </summary>
	public enum ItemRarity
	{
		Common,
		Uncommon,
		Rare,
		VeryRare
	}

	/// <summary>
	/// A static holder with only constants and no state. Because each value equals its member name,
	/// nameof(LionsItemID.JarOfHoney) and LionsItemID.JarOfHoney give the same string, and keeping
	/// that pairing for new entries lets lookups by either form agree.
	/// </summary>
	public static class LionsItemID
	{
		public const string ContestPainting = "ContestPainting";
		public const string JarOfHoney = "JarOfHoney";
		/// <summary>
		/// This is the only identifier here with an underscore, and its value keeps it.
		/// </summary>
		public const string Hat_Gold = "Hat_Gold";
		public const string KnightsBlade = "KnightsBlade";
		public const string ElvenBow = "ElvenBow";
		public const string SagesStaff = "SagesStaff";
		public const string ChainmailVest = "ChainmailVest";
		public const string SwiftBoots = "SwiftBoots";
		public const string LuckyCharm = "LuckyCharm";
		public const string BruteRing = "BruteRing";
		/// <summary>
		/// The four map pieces differ only in their two-letter compass suffix (NW, NE, SW, SE), so
		/// any code that builds them from a prefix must use exactly these uppercase endings.
		/// </summary>
		public const string MapPieceNW = "MapPieceNW";
		public const string MapPieceNE = "MapPieceNE";
		public const string MapPieceSW = "MapPieceSW";
		public const string MapPieceSE = "MapPieceSE";
		/// <summary>
		/// Book identifiers share the prefix Book, both here and in a second group further down, so
		/// a prefix test on "Book" matches both groups and no other entry.
		/// </summary>
		public const string BookDarkSorcery = "BookDarkSorcery";
		public const string BookTimeOfGreenery = "BookTimeOfGreenery";
		public const string BookAncientRunes = "BookAncientRunes";
		public const string BookGoldenLions = "BookGoldenLions";
		public const string BookLabyrinthHistory = "BookLabyrinthHistory";
		public const string BookShelvingManual = "BookShelvingManual";
		public const string SoldiersSabre = "SoldiersSabre";
		public const string WoodcuttersHatchet = "WoodcuttersHatchet";
		public const string HuntersShortbow = "HuntersShortbow";
		public const string HedgeWizardsCane = "HedgeWizardsCane";
		public const string Widowbite = "Widowbite";
		public const string DuellistsRapier = "DuellistsRapier";
		public const string AbbotsMorningstar = "AbbotsMorningstar";
		public const string TricksterWand = "TricksterWand";
		public const string HeadsmansAxe = "HeadsmansAxe";
		public const string WhisperingLongbow = "WhisperingLongbow";
		public const string StaffOfTheDeepLibrary = "StaffOfTheDeepLibrary";
		public const string LionfangBlade = "LionfangBlade";
		public const string PaddedJerkin = "PaddedJerkin";
		public const string ScholarsRobe = "ScholarsRobe";
		public const string BrigandsLeathers = "BrigandsLeathers";
		public const string LionGuardScale = "LionGuardScale";
		public const string AegisOfTheFallenKnight = "AegisOfTheFallenKnight";
		public const string LeatherCap = "LeatherCap";
		public const string CircletOfClarity = "CircletOfClarity";
		public const string HelmOfTheBoar = "HelmOfTheBoar";
		public const string ThinkingCap = "ThinkingCap";
		public const string JestersMotley = "JestersMotley";
		public const string HoodOfShadows = "HoodOfShadows";
		public const string TravelersTrousers = "TravelersTrousers";
		public const string GreavesOfTheGolem = "GreavesOfTheGolem";
		public const string DancersLeggings = "DancersLeggings";
		public const string MuddyClogs = "MuddyClogs";
		public const string MarchersBoots = "MarchersBoots";
		public const string SwampstridersWaders = "SwampstridersWaders";
		public const string WindstepBoots = "WindstepBoots";
		public const string AmuletOfVigor = "AmuletOfVigor";
		public const string RingOfTheZephyr = "RingOfTheZephyr";
		public const string SagesPendant = "SagesPendant";
		public const string GildedBrooch = "GildedBrooch";
		public const string ThievesKnot = "ThievesKnot";
		public const string LockpickersCharm = "LockpickersCharm";
		public const string OwlEyeTalisman = "OwlEyeTalisman";
		public const string CatspawCharm = "CatspawCharm";
		public const string LiarsLocket = "LiarsLocket";
		public const string DreadIronPendant = "DreadIronPendant";
		public const string VerdantSprig = "VerdantSprig";
		public const string SilverTongueAmulet = "SilverTongueAmulet";
		public const string MartyrsBand = "MartyrsBand";
		public const string LionsHeartMedallion = "LionsHeartMedallion";
		public const string TravelersRation = "TravelersRation";
		public const string GreaterHealthPotion = "GreaterHealthPotion";
		public const string SuperiorHealthPotion = "SuperiorHealthPotion";
		public const string RevivalPotion = "RevivalPotion";
		public const string QuicksilverDraught = "QuicksilverDraught";
		public const string OxbloodTonic = "OxbloodTonic";
		public const string ShadowveilPhial = "ShadowveilPhial";
		public const string StoneskinBrew = "StoneskinBrew";
		public const string BlessedWater = "BlessedWater";
		/// <summary>
		/// MysteryBrewFoul begins with the full MysteryBrew string, so a StartsWith or Contains
		/// match on MysteryBrew also hits it; compare whole identifiers to tell them apart.
		/// </summary>
		public const string MysteryBrew = "MysteryBrew";
		public const string MysteryBrewFoul = "MysteryBrewFoul";
		public const string PhialOfInvisibility = "PhialOfInvisibility";
		public const string BookBeastsBelow = "BookBeastsBelow";
		public const string BookCartographersLament = "BookCartographersLament";
		public const string BookBramsLedger = "BookBramsLedger";
		public const string BookPotionsPrimer = "BookPotionsPrimer";
		public const string BookSongOfTheFirstLion = "BookSongOfTheFirstLion";
		public const string TarnishedSpoon = "TarnishedSpoon";
		public const string MysteriousEgg = "MysteriousEgg";
		public const string GildedAcorn = "GildedAcorn";
		public const string BootsOfCowardice = "BootsOfCowardice";
		public const string WackyGizmo = "WackyGizmo";
		public const string NuclearBomb = "NuclearBomb";
		public const string SpringheelBoots = "SpringheelBoots";
	}
}
