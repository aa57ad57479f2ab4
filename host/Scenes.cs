// One small builder per scene name in RenraVoScene: it creates the scene's root objects with the components
// that live there (by type name, so a class still left out of the build is only reported), fills their null
// serialized references as a scene file would, then activates them so Awake/OnEnable/Start run as on a load.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Syretec;

namespace Host
{
    public static class Scenes
    {
        // DontDestroyOnLoad singletons and handlers the boot finds first, then the scene's own behaviour.
        public static readonly string[] StartingScene =
        {
            EventSystemType,
            // The singletons that don't keep themselves across scene loads share VersionChecker's object, which does.
            "VersionChecker+SteamManager+SteamAuthHandler+RewiredInputHandler+SoundEffectManager+TheFixens+SaveSystemManagerComponent+AudioDeviceAutoRecover",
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
            "RemoteTTSService", "WindowAspectResizer", "CombatFloatingTextManager",
        };

        public static void RegisterAll()
        {
            SceneManager.RegisterBuilder(RenraVoScene.StartingScene.ToString(), _ => Build(StartingScene));
            SceneManager.RegisterBuilder(RenraVoScene.GameSelection.ToString(), _ => Build(GameSelection, PlacePackBoxes));
            SceneManager.RegisterBuilder(RenraVoScene.MainScene.ToString(), _ => Build(MainScene, roots => { PlaceSeats(roots); ThrowParts.Place(roots); }));
        }

        /// <summary>The main scene's seats: the player grid's and the answer grid's (the ballot seats 8 cards); the tavern's lists; the buttons only the scene wires.</summary>
        static void PlaceSeats(GameObject[] roots)
        {
            foreach (GameObject root in roots)
            {
                foreach (PlayerGridUIManager grid in root.GetComponentsInChildren<PlayerGridUIManager>(true))
                {
                    SceneFiller.Seat(grid.GetComponentInChildren<HorizontalLayoutGroup>(true).transform, typeof(PlayerSlot), GameSettings.PlayerLimitMax);
                    // A seat's context panel starts hidden: the seat shows it when clicked.
                    foreach (PlayerSlot slot in grid.GetComponentsInChildren<PlayerSlot>(true)) slot.ContextPanel.gameObject.SetActive(false);
                }
                foreach (AnswerGridUIManager grid in root.GetComponentsInChildren<AnswerGridUIManager>(true))
                    SceneFiller.Seat(grid.GetComponentInChildren<GridLayoutGroup>(true).transform, typeof(AnswerSlot), GameSettings.PlayerLimitMax);
                // The tavern lists its sub-menus and the Back labels it sets.
                foreach (TavernViewMenu tavern in root.GetComponentsInChildren<TavernViewMenu>(true))
                {
                    tavern.allSubMenuPanelControllers.AddRange(new MenuPanelController[] { tavern.questProgressionMenu, tavern.wantedBoardMenu });
                    tavern.backButtonLabels.Add(tavern.backButton.GetComponentInChildren<TMPro.TMP_Text>(true));
                    // A completed quest's entry is a button showing the quest's name; its prefab wires the click to the entry.
                    QuestProgressionEntryUI entry = tavern.questProgressionMenu.questProgressionEntryPrefab;
                    entry.questNameText = entry.selectableButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                    PrefabWired wired = entry.gameObject.AddComponent<PrefabWired>();
                    (wired.button, wired.target, wired.handler) = (entry.selectableButton, entry, nameof(QuestProgressionEntryUI.OnPlayerClicked));
                }
                foreach (var (type, button, target, handler) in SceneWired)
                    foreach (Component owner in root.GetComponentsInChildren(type, true))
                    {
                        object on = target == null ? owner : SceneFiller.Get(owner, target);
                        ((Button)SceneFiller.Get(owner, button)).onClick.AddListener(() => on.GetType().GetMethod(handler).Invoke(on, null));
                    }
            }
        }

        // Handlers only a scene file wires to its buttons (nothing in src adds them): the component, its button, the
        // component's reference that holds the handler (none: the component itself), the handler.
        static readonly (Type, string, string, string)[] SceneWired =
        {
            (typeof(PlayerSlotContextPanel), "kickButton", null, "ButtonPressed_Kick"),
            (typeof(PlayerSlotContextPanel), "banButton", null, "ButtonPressed_Ban"),
            (typeof(PlayerSlotContextPanel), "addCpuButton", null, "ButtonPressed_AddCpu"),
            (typeof(PlayerSlotContextPanel), "closeButton", null, "ButtonPressed_Close"),
            (typeof(TavernViewMenu), "toggleQuestProgressionButton", null, "ButtonPressed_ViewQuestProgression"),
            (typeof(TavernViewMenu), "toggleWantedBoardButton", null, "ButtonPressed_ViewWantedBoard"),
            (typeof(TavernViewMenu), "backButton", "uiManager", "BackFromTavernButtonPressed"),
        };

        /// <summary>A handler a prefab file wires to its button: copied with the prefab, as a listener saved in the file is, and added in each copy.</summary>
        public sealed class PrefabWired : MonoBehaviour
        {
            public Button button;
            public Component target;
            public string handler;

            void Awake() => button.onClick.AddListener(() => target.GetType().GetMethod(handler).Invoke(target, null));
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
