/*
 * Builds the list of game-selection settings shown for a pack. For picks a fixed set by pack id
 * and returns an empty list for any other id. Each PackSetting couples a title key, a kind, a
 * choice count and a label function with a getter and setter. The getter and setter read and write
 * one GameSettings value as a choice index.
 */
using System.Collections.Generic;

namespace Syretec.GameSelection
{
    public static class PackModeSettings
    {
        public const string TurnLimitKey = "settings.turnLimit";
        public const string TurnsKey = "gameSelection.turns";
        public const string DungeonMasterKey = "gameSelection.dungeonMaster";
        public const string DungeonMasterCpuKey = "gameSelection.dungeonMasterCpu";
        public const string DungeonMasterPlayerKey = "gameSelection.dungeonMasterPlayer";
        public const string PlayerDungeonMasterNoteKey = "gameSelection.playerDungeonMasterNote";
        public const string DifficultyKey = "gameSelection.difficulty";
        public const string DifficultyRelaxedKey = "gameSelection.difficultyRelaxed";
        public const string DifficultyChallengeKey = "gameSelection.difficultyChallenge";
        public const string UnlimitedRestsKey = "gameSelection.unlimitedRests";
        public const string LimitedRestsKey = "gameSelection.limitedRests";
        public const string FriendlyFireKey = "gameSelection.friendlyFire";
        public const string CombatKey = "gameSelection.combat";
        public const string CombatNoteKey = "gameSelection.combatNote";
        public const string CombatOffNoteKey = "gameSelection.combatOffNote";
        public const string ContentRatingKey = "settings.contentRating";

        public static IReadOnlyList<PackSetting> For(string packId)
        {
            // A new list is built on each call. The order of the Add calls is the order returned;
            // for example, RenraVo yields turn limit, dungeon master, combat, then content rating.
            var settings = new List<PackSetting>();
            switch (packId)
            {
                case "RenraVo":
                    settings.Add(TurnLimit());
                    settings.Add(DungeonMaster());
                    settings.Add(Combat());
                    settings.Add(ContentRating());
                    break;
                case "LionsLabyrinth":
                    settings.Add(Difficulty());
                    settings.Add(FriendlyFire());
                    settings.Add(ContentRating());
                    break;
            }
            return settings;
        }

        static PackSetting TurnLimit()
        {
            // Choice i stands for TurnLimitOptions[i], so the choice count and labels follow that
            // list. Each label is the pluralized turns string for that limit.
            var limits = GameSettings.TurnLimitOptions;
            return new PackSetting(
                TurnLimitKey,
                PackSettingKind.Choice,
                limits.Count,
                choice => Localization.TPlural(TurnsKey, limits[choice]),
                () => GameSettings.TurnLimitChoice,
                choice => GameSettings.TurnLimitChoice = choice,
                wraps: false);
        }

        static PackSetting DungeonMaster()
        {
            // Choice 0 is CPU and 1 is player, stored as EnablePlayerGm; both choices show the
            // same note key.
            return new PackSetting(
                DungeonMasterKey,
                PackSettingKind.Choice,
                2,
                choice => Localization.T(choice == 0 ? DungeonMasterCpuKey : DungeonMasterPlayerKey),
                () => GameSettings.EnablePlayerGm ? 1 : 0,
                choice => GameSettings.EnablePlayerGm = choice == 1,
                wraps: true,
                noteKey: _ => PlayerDungeonMasterNoteKey);
        }

        static PackSetting Difficulty()
        {
            // The mapping is inverted. Choice 0, relaxed, sets AllowUnlimitedCamps true, and
            // choice 1, challenge, sets it false. The getter mirrors this, so a stored true reads
            // back as 0.
            return new PackSetting(
                DifficultyKey,
                PackSettingKind.Choice,
                2,
                choice => Localization.T(choice == 0 ? DifficultyRelaxedKey : DifficultyChallengeKey),
                () => GameSettings.AllowUnlimitedCamps ? 0 : 1,
                choice => GameSettings.AllowUnlimitedCamps = choice == 0,
                wraps: true,
                noteKey: choice => choice == 0 ? UnlimitedRestsKey : LimitedRestsKey);
        }

        static PackSetting Combat()
        {
            // A toggle where 1 means on. Its note changes with the state, while FriendlyFire below
            // has no note.
            return new PackSetting(
                CombatKey,
                PackSettingKind.Toggle,
                2,
                choice => Localization.T(choice == 1 ? "common.on" : "common.off"),
                () => GameSettings.EnableCombat ? 1 : 0,
                choice => GameSettings.EnableCombat = choice == 1,
                wraps: false,
                noteKey: choice => choice == 1 ? CombatNoteKey : CombatOffNoteKey);
        }

        static PackSetting FriendlyFire()
        {
            return new PackSetting(
                FriendlyFireKey,
                PackSettingKind.Toggle,
                2,
                choice => Localization.T(choice == 1 ? "common.on" : "common.off"),
                () => GameSettings.FriendlyFireEnabled ? 1 : 0,
                choice => GameSettings.FriendlyFireEnabled = choice == 1,
                wraps: false);
        }

        static PackSetting ContentRating()
        {
            var all = ContentRatingExtensions.All;
            // Choices index ContentRatingExtensions.All. The getter finds the current rating with
            // Array.IndexOf, which returns -1 if that rating is not in the array.
            return new PackSetting(
                ContentRatingKey,
                PackSettingKind.Choice,
                all.Length,
                choice => Localization.T(all[choice].LocalizationKey()),
                () => System.Array.IndexOf(all, GameSettings.ContentRating),
                choice => GameSettings.ContentRating = all[choice],
                wraps: true);
        }
    }
}
