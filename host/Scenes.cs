// One small builder per scene name in RenraVoScene: it creates the scene's root objects with the components
// that live there (by type name, so a class still left out of the build is only reported), fills their null
// serialized references as a scene file would, then activates them so Awake/OnEnable/Start run as on a load.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Scenes
    {
        // DontDestroyOnLoad singletons and handlers the boot finds first, then the scene's own behaviour.
        static readonly string[] StartingScene =
        {
            EventSystemType,
            "SteamManager", "SteamAuthHandler", "VersionChecker", "TextSpeaker", "SoundtrackManager", "SoundEffectManager",
            "RewiredInputHandler", "TheFixens", "NarratorCalibrationProbe", "TransitionManager", "LoadingIndicatorMenu",
            "VoiceSelectMenu", "DebugOverlay", "SaveSystemManagerComponent", "GameStart",
        };

        static readonly string[] GameSelection = { EventSystemType, "MainMenuController" };

        // Each scene has its own event system, as a scene file holds one.
        const string EventSystemType = "UnityEngine.EventSystems.EventSystem";

        static readonly string[] MainScene =
        {
            EventSystemType,
            "GameUIManager", "RoomCodeManager", "NarratorManager", "ObjectLauncherManager", "DartLauncher", "RemoteAIInteractor",
            "LocalAIInteractor", "MicrophoneTalkingController", "PhoneMicLevelReceiver", "GameManager",
        };

        public static void RegisterAll()
        {
            SceneManager.RegisterBuilder(RenraVoScene.StartingScene.ToString(), _ => Build(StartingScene));
            SceneManager.RegisterBuilder(RenraVoScene.GameSelection.ToString(), _ => Build(GameSelection));
            SceneManager.RegisterBuilder(RenraVoScene.MainScene.ToString(), _ => Build(MainScene));
        }

        /// <summary>Creates one root a component type name, inactive; fills them; then activates them in order.</summary>
        public static GameObject[] Build(IEnumerable<string> typeNames)
        {
            var roots = new List<GameObject>();
            foreach (string typeName in typeNames)
            {
                Type type = typeof(RenraVoScene).Assembly.GetType(typeName) ?? typeof(EventSystem).Assembly.GetType(typeName);
                if (type == null)
                {
                    Debug.LogWarning($"[Host] {typeName} is not in the build; the scene goes on without it.");
                    continue;
                }
                var root = new GameObject(typeName);
                root.SetActive(false);
                root.AddComponent(type);
                if (type == typeof(EventSystem)) root.AddComponent<StandaloneInputModule>();
                roots.Add(root);
            }
            SceneFiller.Fill(roots.ToArray());
            foreach (GameObject root in roots) root.SetActive(true);
            return roots.ToArray();
        }
    }
}
