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
            // The singletons that don't keep themselves across scene loads share VersionChecker's object, which does.
            "VersionChecker+SteamManager+SteamAuthHandler+RewiredInputHandler+SoundEffectManager+TheFixens+SaveSystemManagerComponent",
            "TextSpeaker", "SoundtrackManager", "NarratorCalibrationProbe", "TransitionManager", "LoadingIndicatorMenu",
            "VoiceSelectMenu", "DebugOverlay", "GameStart",
        };

        static readonly string[] GameSelection = { EventSystemType, "MainMenuController" };

        // Each scene has its own event system, as a scene file holds one.
        const string EventSystemType = "UnityEngine.EventSystems.EventSystem";

        static readonly string[] MainScene =
        {
            EventSystemType,
            "GameUIManager", "NarratorManager", "ObjectLauncherManager", "DartLauncher", "LocalAIInteractor",
            "SyretecLLMManager", "MicrophoneTalkingController",
            // GameManager finds its narrator, environment voice and room-code manager on its own object.
            "GameManager+RemoteAIInteractor+EnvironmentAIInteractor+RoomCodeManager",
        };

        public static void RegisterAll()
        {
            SceneManager.RegisterBuilder(RenraVoScene.StartingScene.ToString(), _ => Build(StartingScene));
            SceneManager.RegisterBuilder(RenraVoScene.GameSelection.ToString(), _ => Build(GameSelection, PlacePackBoxes));
            SceneManager.RegisterBuilder(RenraVoScene.MainScene.ToString(), _ => Build(MainScene, ThrowParts.Place));
        }

        /// <summary>The selection screen's boxes: the main game's fixed box and the expansion packs beside it.</summary>
        static void PlacePackBoxes(GameObject[] roots)
        {
            foreach (MainMenuController menu in roots.Select(r => r.GetComponent<MainMenuController>()).Where(m => m != null))
            {
                menu.mainBox.AddComponent<GamePack>().id = "RenraVo";
                foreach (string id in new[] { "LionsLabyrinth", "CreatorContent" })
                {
                    var box = new GameObject(id, typeof(RectTransform));
                    box.transform.SetParent(menu.expansionPackHolder.transform, false);
                    box.AddComponent<GamePack>().id = id;
                }
            }
        }

        /// <summary>Creates one root an entry ("A" or "A+B": the component types on it), inactive; fills them; then activates them in order.</summary>
        public static GameObject[] Build(IEnumerable<string> entries, Action<GameObject[]> compose = null)
        {
            var roots = new List<GameObject>();
            foreach (string entry in entries)
            {
                string[] typeNames = entry.Split('+');
                var root = new GameObject(typeNames[0], typeof(RectTransform));
                root.SetActive(false);
                foreach (string typeName in typeNames)
                {
                    Type type = typeof(EventSystem).Assembly.GetType(typeName)
                        ?? typeof(RenraVoScene).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t));
                    if (type == null)
                    {
                        Debug.LogWarning($"[Host] {typeName} is not in the build; the scene goes on without it.");
                        continue;
                    }
                    SceneFiller.AddLookedUpParts(root.AddComponent(type));
                    if (type == typeof(EventSystem)) root.AddComponent<StandaloneInputModule>();
                }
                roots.Add(root);
            }
            SceneFiller.Fill(roots.ToArray());
            compose?.Invoke(roots.ToArray());
            foreach (GameObject root in roots) root.SetActive(true);
            return roots.ToArray();
        }
    }
}
