/*
 * Drives a RandomEventBoardView by hand to preview its animation. Update keeps its own clock and
 * samples the board at that time each frame, rather than letting the board play itself. In
 * sequence mode the motions run one after another with a pause between them, wrapping from Exit
 * back to Appear. Otherwise one chosen motion plays once and holds, except Idle, which loops.
 * OnGUI's controls edit the shared fields (motion, clock, playing, sequence, target row, text),
 * and Update reads them on the next frame.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>Scene-local GUI harness. It owns no quest chart or game state.</summary>
    public sealed class RandomEventBoardPreview : MonoBehaviour
    {
        [SerializeField] private RandomEventBoardView board;
        [SerializeField] private int targetRow = 100;
        private RandomEventBoardMotion motion = RandomEventBoardMotion.Appear;
        private float clock;
        private bool playing = true;
        private bool sequence = true;
        /// <summary>
        /// Revealed flag passed to Sample outside sequence mode, so a single motion picked after a
        /// full reveal keeps the board showing its opened row.
        /// </summary>
        private bool keepRevealed;
        private bool showControls = true;
        private string title = "100 RANDOM EVENTS!";
        private string eventName = "1,000 Chickens";
        private GUIStyle label;
        private GUIStyle button;

        public void Configure(RandomEventBoardView board) => this.board = board;

        private void Start()
        {
            // Stops the board's own playback so that only this harness's Sample calls move it.
            board.Stop();
            board.SetText(title, eventName);
        }

        private void Update()
        {
            if (board == null) return;
            // Unscaled time keeps the preview running when the time scale is zero.
            if (playing) clock += Time.unscaledDeltaTime;
            float stateTime = RandomEventBoardView.Duration(motion, targetRow);
            // In sequence mode each motion lingers 0.65 s past its length before the next one
            // starts.
            if (playing && clock > stateTime + (sequence ? 0.65f : 0f))
            {
                if (sequence)
                {
                    // Steps to the next enum value and wraps Exit back to Appear, so the sequence
                    // follows the enum's declaration order.
                    motion = motion == RandomEventBoardMotion.Exit
                        ? RandomEventBoardMotion.Appear
                        : motion + 1;
                    clock = 0f;
                }
                else if (motion == RandomEventBoardMotion.Idle)
                {
                    // Let the idle motion keep looping.
                    clock %= 6f;
                }
                else
                {
                    clock = stateTime;
                    playing = false;
                }
            }

            // During the sequence's Idle the board sits on row 1; every other case uses the target
            // row.
            int visibleRow = sequence && motion == RandomEventBoardMotion.Idle ? 1 : targetRow;
            bool revealed = sequence ? motion == RandomEventBoardMotion.Exit : keepRevealed;
            board.Sample(motion, clock, visibleRow, 1, revealed);
        }

        private void OnGUI()
        {
            if (!showControls)
            {
                if (GUI.Button(new Rect(18f, 18f, 130f, 32f), "Show controls"))
                    showControls = true;
                return;
            }
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
                button = new GUIStyle(GUI.skin.button) { fontSize = 16, fixedHeight = 34f };
            }

            // Lays the panel out on a 1920x1080 grid and scales it uniformly to fit; at 1280x720
            // both ratios give 0.667.
            float guiScale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            Matrix4x4 previousGuiMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(guiScale, guiScale, 1f));
            GUILayout.BeginArea(new Rect(28f, 38f, 305f, 980f), GUI.skin.box);
            GUILayout.Label("RANDOM EVENT BOARD", label);
            GUILayout.Label("Animation workbench", label);
            GUILayout.Space(14f);
            foreach (RandomEventBoardMotion option in new[]
            {
                RandomEventBoardMotion.Appear, RandomEventBoardMotion.Idle,
                RandomEventBoardMotion.Scroll, RandomEventBoardMotion.Reveal, RandomEventBoardMotion.Exit
            })
            {
                if (GUILayout.Button(option.ToString(), button))
                {
                    // Read before switching motion: the board stays revealed only if its current
                    // pose fully opened the target row.
                    keepRevealed = board.RevealAmount >= 1f && board.SelectedRow == targetRow;
                    motion = option;
                    clock = 0f;
                    sequence = false;
                    playing = true;
                }
            }
            GUILayout.Space(16f);
            GUILayout.Label("Target row: " + targetRow, label);
            targetRow = Mathf.RoundToInt(GUILayout.HorizontalSlider(targetRow, 1f, 100f));
            GUILayout.BeginHorizontal();
            foreach (int option in new[] { 1, 2, 50, 100 })
            {
                if (GUILayout.Button(option.ToString(), button))
                {
                    targetRow = option;
                    clock = 0f;
                }
            }
            GUILayout.EndHorizontal();

            float duration = RandomEventBoardView.Duration(motion, targetRow);
            GUILayout.Space(12f);
            GUILayout.Label(motion + "  " + clock.ToString("0.00") + " s", label);
            // The slider range is at least 0.01 s, so a zero-length motion still gets a usable
            // range. A move of more than 0.001 s away from the clock counts as a user drag, which
            // pauses playback and leaves sequence mode.
            float scrubbed = GUILayout.HorizontalSlider(Mathf.Min(clock, duration), 0f, Mathf.Max(0.01f, duration));
            if (Mathf.Abs(scrubbed - Mathf.Min(clock, duration)) > 0.001f)
            {
                clock = scrubbed;
                playing = false;
                sequence = false;
            }
            if (GUILayout.Button(playing ? "Pause" : "Play", button))
            {
                // Pressing Play at the end of a finished motion restarts it from zero instead of
                // stopping again at once.
                if (!playing && clock >= duration) clock = 0f;
                playing = !playing;
            }
            if (GUILayout.Button("Loop all five", button))
            {
                motion = RandomEventBoardMotion.Appear;
                clock = 0f;
                sequence = true;
                playing = true;
            }
            GUILayout.Space(18f);
            GUILayout.Label("Live text / localization preview", label);
            string nextTitle = GUILayout.TextField(title);
            string nextEventName = GUILayout.TextField(eventName);
            // Pushes text to the board only when a field changed, not on every GUI pass.
            if (nextTitle != title || nextEventName != eventName)
            {
                title = nextTitle;
                eventName = nextEventName;
                board.SetText(title, eventName);
            }
            GUILayout.Space(14f);
            GUILayout.Label("Ten reusable rows.\nThe whole board scrolls.\nNo game or network services.", label);
            if (GUILayout.Button("Hide controls", button)) showControls = false;
            GUILayout.EndArea();
            GUI.matrix = previousGuiMatrix;
        }
    }
}
