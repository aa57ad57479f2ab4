// The engine's asset database for prefabs: an addressable prefab whose file name is one of the game's component
// types (or names the component its loader uses) is built like a scene object (that component on its root, null
// serialized references filled, the parts the prefab file holds), kept across scene loads as an asset is and out of
// the world (its Awake runs and its buttons answer only in its copies). Other keys go on to the stand-in's folder and blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Prefabs
    {
        public static void Register() => AddressableContent.Fallback = Build;

        // Prefabs whose file name is not their component's: the component their loader looks up.
        static readonly Dictionary<string, string> Components = new Dictionary<string, string>
        {
            ["RandomEventBoard"] = "RandomEventBoardView", ["CreditsMenu"] = "CreditsScreen", ["HallOfHeroes"] = "HallOfHeroesStage",
            ["SkillCheckBanner"] = "WorldSpaceSkillCheckBanner",
        };

        static Object Build(string key, Type asked)
        {
            if (!key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) return null;
            string name = Path.GetFileNameWithoutExtension(key);
            string typeName = Components.TryGetValue(name, out string named) ? named : name;
            Type type = typeof(RenraVoScene).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return null;
            // The asset sits in an inactive holder: out of the world, while its own root is active, so its copies are.
            var asset = new GameObject(name + " (asset)");
            asset.SetActive(false);
            Object.DontDestroyOnLoad(asset);
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(asset.transform, false);
            Component component = root.AddComponent(type);
            SceneFiller.AddLookedUpParts(component);
            if (component is SettingsMenu) AddSettingsTabs(root);
            SceneFiller.Fill(new[] { root });
            if (component is SettingsMenu menu)
            {
                // A volume row's slider steps through its notches (0..Steps), as the row prefab's slider is set.
                menu.SliderRowPrefab.Slider.maxValue = SettingsSliderRow.Steps;
                menu.SliderRowPrefab.Slider.wholeNumbers = true;
                // A button row's label is its button's (the Twitch row is pressed by its label).
                SceneFiller.Set(menu.ButtonRowPrefab, "rowLabel", menu.ButtonRowPrefab.Button.GetComponentInChildren<TMP_Text>(true));
            }
            // The game-over stage's glow template is an image: the layout colours its copy.
            if (component is GameOverMenu gameOver)
                ((RectTransform)SceneFiller.Get(SceneFiller.Get(gameOver, "stage"), "glowTemplate")).gameObject.AddComponent<Image>();
            if (component is SkillCheckPhaseView view)
                SceneFiller.Seat((Transform)SceneFiller.Get(view, "resultSlotsContainer"), typeof(SkillCheckResultSlot), GameSettings.PlayerLimitMax);
            // The room-making page's Back is on the lobby book: it shows with the book.
            if (component is LobbyMenu lobby)
                ((GameObject)SceneFiller.Get(lobby, "sessionCreationBackButton")).transform.SetParent(((GameObject)SceneFiller.Get(lobby, "lobbyBook")).transform, false);
            return asked == typeof(GameObject) || asked == typeof(Object) ? root : root.GetComponent(asked);
        }

        /// <summary>The settings book's tab strip and pages, one of each per <see cref="SettingsMenu.Tab"/>: a fabric tab (a button
        /// with its kit label) and the tab's page (the SettingsMenuTab named after it).</summary>
        static void AddSettingsTabs(GameObject book)
        {
            var tabs = new List<HostTab>();
            var pages = new List<SettingsMenuTab>();
            foreach (SettingsMenu.Tab tab in Enum.GetValues(typeof(SettingsMenu.Tab)))
            {
                var strip = new GameObject(tab.ToString(), typeof(RectTransform), typeof(Button));
                strip.transform.SetParent(book.transform, false);
                var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(HostUiText));
                label.transform.SetParent(strip.transform, false);
                HostTab fabric = strip.AddComponent<HostTab>();
                SceneFiller.Set(fabric, "label", label.GetComponent<TMP_Text>());
                tabs.Add(fabric);
                var page = new GameObject(tab + "Page", typeof(RectTransform));
                page.transform.SetParent(book.transform, false);
                pages.Add((SettingsMenuTab)page.AddComponent(typeof(SettingsMenu).Assembly.GetType(tab + "SettingsMenuTab")));
            }
            SceneFiller.Set(book.GetComponent<SettingsMenu>(), "tabs", tabs.ToArray());
            SceneFiller.Set(book.GetComponent<SettingsMenu>(), "orderedTabMenus", pages);
        }
    }
}
