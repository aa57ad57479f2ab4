using System.Reflection;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests.Ui
{
    public class SettingsSliderRowTests
    {
        // The settings book's music-volume row, driven by the pad: the row is settled at the stored level, the slider is
        // selected (its knob swells), and each Right move steps it one notch of 5 percent. The audio tab's listener stores
        // the new level in the game's settings and the rail's fill mask opens to it; once the row is disabled a move
        // changes nothing.
        [Fact]
        public void RightMovesOnTheSelectedVolumeSliderStepANotchAndStoreTheLevel()
        {
            EngineLoop.Reset();
            GameSettings.HoldForTests();
            try
            {
                var eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
                var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
                ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);

                var rowObject = Ui("MusicVolumeRow", canvas.transform, new Vector2(900f, 64f));
                rowObject.SetActive(false);
                var label = Ui("Label", rowObject.transform, new Vector2(300f, 64f)).AddComponent<TextMeshProUGUI>();
                var reason = Ui("Reason", rowObject.transform, new Vector2(300f, 30f)).AddComponent<TextMeshProUGUI>();
                var control = Ui("Control", rowObject.transform, new Vector2(500f, 64f));
                var sliderObject = Ui("Slider", control.transform, new Vector2(400f, 40f));
                var track = Ui("Track", sliderObject.transform, new Vector2(400f, 20f));
                var fillMask = Ui("FillMask", track.transform, Vector2.zero);
                var fill = Ui("Fill", fillMask.transform, new Vector2(10f, 20f));
                var knob = Ui("Knob", sliderObject.transform, new Vector2(42f, 42f));
                var percent = Ui("Percent", control.transform, new Vector2(80f, 40f)).AddComponent<TextMeshProUGUI>();
                var fillMaskRect = (RectTransform)fillMask.transform;
                fillMaskRect.anchorMin = Vector2.zero;
                fillMaskRect.anchorMax = Vector2.one;

                var slider = sliderObject.AddComponent<Slider>();
                slider.minValue = 0f;
                slider.maxValue = SettingsSliderRow.Steps;
                slider.wholeNumbers = true;
                slider.handleRect = (RectTransform)knob.transform;
                var view = sliderObject.AddComponent<HostSliderView>();
                Set(view, "slider", slider);
                Set(view, "fillMask", fillMaskRect);
                Set(view, "fill", (RectTransform)fill.transform);
                Set(view, "percent", percent);
                var row = rowObject.AddComponent<SettingsSliderRow>();
                Set(row, "rowLabel", label);
                Set(row, "reason", reason);
                Set(row, "control", (RectTransform)control.transform);
                Set(row, "slider", slider);
                Set(row, "percent", percent);
                rowObject.SetActive(true);

                // What the audio tab does when it opens: the label, the stored level, its listener.
                row.Initialize("settings.musicVolume");
                GameSettings.MusicVolume = 0.5f;
                row.SetFractionWithoutNotify(GameSettings.MusicVolume);
                row.Slider.onValueChanged.AddListener(value => GameSettings.MusicVolume = SettingsSliderRow.Fraction(value));

                Assert.Equal(10f, slider.value);
                Assert.Equal(0.5f, fillMaskRect.anchorMax.x, 4);

                row.PrimarySelectable.Select();
                Assert.Same(sliderObject, eventSystem.currentSelectedGameObject);
                Assert.Equal(1.0952381f, knob.transform.localScale.x, 4);

                eventSystem.SendMove(MoveDirection.Right);
                eventSystem.SendMove(MoveDirection.Right);

                Assert.Equal(12f, slider.value);
                Assert.Equal(0.6f, GameSettings.MusicVolume, 4);
                Assert.Equal(0.6f, fillMaskRect.anchorMax.x, 4);
                // The fill keeps the whole rail's width; the mask only reveals it.
                Assert.Equal(400f, ((RectTransform)fill.transform).sizeDelta.x, 3);

                row.SetInteractable(false);
                eventSystem.SendMove(MoveDirection.Right);

                Assert.Equal(12f, slider.value);
                Assert.Equal(0.6f, GameSettings.MusicVolume, 4);
            }
            finally
            {
                GameSettings.ReleaseForTests();
            }
        }

        private static GameObject Ui(string name, Transform parent, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        // Fills a serialized field, as the prefab the row comes from would.
        private static void Set(object target, string field, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, field);
        }
    }
}
