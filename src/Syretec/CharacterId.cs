/*
 * Static lookup data for characters, quest packs and quests: two read-only character sets, a
 * portrait alias map, and string identifier constants with arrays that gather them. All of it is
 * built once when each class is first used. No other state is kept, and nothing here needs its
 * members called in any order.
 */
using System.Collections.Generic;

namespace Syretec
{
    // Named sets of CharacterIds: characters hidden from player-facing lists and
    // utility slots that are not real NPCs. Filter by these sets rather than by
    // enum ordering.
    public static class CharacterIdSets
    {
        public static readonly IReadOnlyList<CharacterId> Hidden = new[]
        {
            CharacterId.AbrahamLincoln,
            CharacterId.Narrator,
        };

        /// <summary>
        /// None is in this set, so a filter that drops utility ids also drops the empty value.
        /// </summary>
        public static readonly IReadOnlyList<CharacterId> Utility = new[]
        {
            CharacterId.None,
            CharacterId.Other,
            CharacterId.Custom,
            CharacterId.GameMaster,
        };
    }

    // Stable string identifiers for the three quest packs (RenraVo,
    // LionsLabyrinth, CreatorContent).
    public static class GamePackId
    {
        /// <summary>
        /// Each string equals its constant's name. Changing a string changes what stored or
        /// compared identifiers must match, even if the name stays the same.
        /// </summary>
        public const string RenraVo      = "RenraVo";
        public const string LionsLabyrinth  = "LionsLabyrinth";
        public const string CreatorContent  = "CreatorContent";

        /// <summary>
        /// All is listed by hand in declaration order. A new pack constant needs adding here as
        /// well.
        /// </summary>
        public static readonly string[] All = { RenraVo, LionsLabyrinth, CreatorContent };
    }

    public static class PortraitAliases
    {
        /// <summary>
        /// Each key is drawn with its value's portrait art, so FighterGoblin uses Goblin's art. The
        /// map resolves one step only. A missing key makes TryGetValue return false, and the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly IReadOnlyDictionary<CharacterId, CharacterId> ArtOf =
            new Dictionary<CharacterId, CharacterId>
            {
                { CharacterId.Eloil,      CharacterId.ArcherGuide },
                { CharacterId.FighterGoblin, CharacterId.Goblin },
            };
    }

    // Stable string quest identifiers.
    public static class QuestId
    {
        public const string RescueMission = "RescueMission";
        public const string Pirates = "Pirates";
        public const string HuntMoonlitWolf = "HuntMoonlitWolf";
        public const string EscortHauntedCaravan = "EscortHauntedCaravan";
        public const string MidnightMasquerade = "MidnightMasquerade";
        public const string BloodBelfry = "BloodBelfry";
        public const string Gnome = "Gnome";
        public const string TheNightmareCreature = "TheNightmareCreature";
        public const string ToadTrouble = "ToadTrouble";
        public const string GuildMixup = "GuildMixup";
        public const string LanternThief = "LanternThief";
        public const string WishingWell = "WishingWell";
        public const string TavernRuffians = "TavernRuffians";
        public const string MissingMuffinsMystery = "MissingMuffinsMystery";
        public const string ScarlettsFate = "ScarlettsFate";
        public const string TheImpossibleShot = "TheImpossibleShot";
        public const string SeekingTheCure = "SeekingTheCure";
        public const string TrinketStoreHeist = "TrinketStoreHeist";
        public const string MakeYourOwn = "MakeYourOwn";

        /// <summary>
        /// The array holds all 19 constants in declaration order. A new quest constant must be
        /// appended here by hand.
        /// </summary>
        public static readonly string[] All = {
            RescueMission, Pirates, HuntMoonlitWolf, EscortHauntedCaravan,
            MidnightMasquerade, BloodBelfry, Gnome, TheNightmareCreature,
            ToadTrouble, GuildMixup, LanternThief, WishingWell,
            TavernRuffians, MissingMuffinsMystery, ScarlettsFate,
            TheImpossibleShot, SeekingTheCure, TrinketStoreHeist,
            MakeYourOwn,
        };
    }
}
