/// <summary>
/// Static catalogue of Addressable asset paths, grouped by domain.
///
/// Keep this as the single source of truth: call sites should reach into
/// the nested groups (e.g. <see cref="Address.Menu.RewardReveal"/>) instead
/// of re-typing path strings, so a later move of the Addressables group only
/// requires editing this file.
/// </summary>
public static class Address
{
    // Shared roots. Each nested class chains onto one of these so the group
    // folder can be relocated by editing a single line per root.
    private const string UIRoot = "Assets/MelsaVik/Addressable Groups/UIPrefabs";
    private const string MenuRoot = UIRoot + "/Menus";
    private const string SkillGamesRoot = "Assets/MelsaVik/Addressable Groups/SkillGames";
    private const string EnvironmentObjectsRoot = "Assets/MelsaVik/Addressable Groups/EnvironmentObjects";

    /// <summary>Tavern-poster close-up art, one file per backer.</summary>
    public static class TavernPosters
    {
        public const string CloseUpFolder = "Assets/MelsaVik/Art/WantedPosters/TavernCloseUps";

        /// <summary>
        /// The backer name is used as the file name, with .png appended, without any escaping.
        /// </summary>
        public static string CloseUp(string backer) => CloseUpFolder + "/" + backer + ".png";
    }

    /// <summary>Top-level menu panels.</summary>
    public static class Menu
    {
        public const string Credits = MenuRoot + "/CreditsMenu.prefab";
        public const string CutsceneTitle = MenuRoot + "/CutsceneTitleMenu.prefab";
        public const string DialogueUI = MenuRoot + "/DialogueUIMenu.prefab";
        public const string Error = MenuRoot + "/ErrorMenu.prefab";
        public const string GameOver = MenuRoot + "/GameOverMenu.prefab";
        public const string LoadGame = MenuRoot + "/LoadGameMenu.prefab";
        public const string LoadingIndicator = MenuRoot + "/LoadingIndicatorMenu.prefab";
        public const string Lobby = MenuRoot + "/LobbyMenu.prefab";
        public const string PackBoxBack = MenuRoot + "/PackBoxBackMenu.prefab";
        public const string Pause = MenuRoot + "/PauseMenu.prefab";
        public const string RewardReveal = MenuRoot + "/RewardRevealMenu.prefab";
        public const string Settings = MenuRoot + "/SettingsMenu.prefab";
        public const string VoiceSelect = MenuRoot + "/VoiceSelectMenu.prefab";
    }

    /// <summary>Minigame / skill-check prefabs.</summary>
    public static class SkillGames
    {
        public const string Target = SkillGamesRoot + "/SkillGameTarget.prefab";
    }

    /// <summary>Top-level UI prefabs and assets.</summary>
    public static class UI
    {
        public const string CutsceneVideoPlayer = UIRoot + "/CutsceneVideoPlayer.prefab";
        /// <summary>2D skill-check answer face.</summary>
        public const string SkillCheckPhaseView = UIRoot + "/SkillCheckPhaseView.prefab";
        /// <summary>The vote combat HUD kit.</summary>
        public const string VoteCombatUiKit = UIRoot + "/VoteCombatUiKit.asset";
        /// <summary>The vote combat board's art.</summary>
        public const string VoteCombatBoardArt = "Assets/MelsaVik/UI/VoteCombat/Board/VoteCombatBoardArt.asset";
        /// <summary>The vote combat lettering font.</summary>
        public const string VoteCombatLettering = "Assets/MelsaVik/Fonts/DarumadropOne SDF.asset";
        /// <summary>The board's random-event card.</summary>
        public const string RandomEventBoard = "Assets/MelsaVik/Prefabs/UI/RandomEventBoard.prefab";
        /// <summary>The mystical d100 die.</summary>
        public const string MysticalD100Die = UIRoot + "/MysticalD100Die.prefab";
        /// <summary>Folder of scene overlay art.</summary>
        public const string SceneOverlayArt = UIRoot + "/SceneOverlays";
        /// <summary>Vote Combat execution-order portraits (manager prefab).</summary>
        public const string ExecutionOrderPortraits = "Assets/MelsaVik/Prefabs/UI/Combat/PortraitsManager.prefab";
    }

    /// <summary>Wall dressing: vines, torch, wanted posters and banners.</summary>
    public static class WallDecorations
    {
        /// <summary>Folder of modular wall vines.</summary>
        public const string VinesRoot = EnvironmentObjectsRoot + "/Modular/WallVines/Vines";
        /// <summary>Paper wall torch.</summary>
        public const string PaperWallTorch = EnvironmentObjectsRoot + "/Shared/PaperWallTorch.prefab";
        /// <summary>Wanted-poster mounts.</summary>
        public const string WantedPoster03 = EnvironmentObjectsRoot + "/Shared/WantedPoster03.prefab";
        public const string WantedPoster04 = EnvironmentObjectsRoot + "/Shared/WantedPoster04.prefab";
        /// <summary>The lion print banner.</summary>
        public const string LionBanner = EnvironmentObjectsRoot + "/Shared/PaperBanner_LionPrint.prefab";
    }
}
