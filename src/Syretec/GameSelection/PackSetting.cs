using System;

namespace Syretec.GameSelection
{
    /// <summary>
    /// One row of a pack box's back: a setting stepped between its choices.
    /// Reads its value from wherever the game keeps it and writes it back
    /// there; every change saves the settings.
    /// </summary>
    public sealed class PackSetting
    {
        public string LabelKey { get; }
        /// <summary>
        /// Null when the row has no note function.
        /// </summary>
        public string NoteKey(int choice) => noteKey?.Invoke(choice);
        public PackSettingKind Kind { get; }
        public int ChoiceCount { get; }
        /// <summary>Whether stepping past an end of the choices wraps to the other end.</summary>
        public bool Wraps { get; }

        public PackSetting(string labelKey, PackSettingKind kind, int choiceCount,
            Func<int, string> choiceText, Func<int> read, Action<int> write, bool wraps,
            Func<int, string> noteKey = null)
        {
            // A row with fewer than two choices would have nothing to step between, and Current's
            // clamp range needs ChoiceCount − 1 ≥ 1.
            if (choiceCount < 2)
                throw new ArgumentOutOfRangeException(nameof(choiceCount), "a setting offers two choices at least");
            LabelKey = labelKey;
            Kind = kind;
            ChoiceCount = choiceCount;
            this.choiceText = choiceText;
            this.read = read;
            this.write = write;
            Wraps = wraps;
            this.noteKey = noteKey;
        }

        /// <summary>The current choice: the game's stored value, clamped (it could lie outside the choices).</summary>
        public int Current => Math.Max(0, Math.Min(ChoiceCount - 1, read()));

        /// <summary>The choice's readout text.</summary>
        public string Text(int choice) => choiceText(choice);

        /// <summary>Steps one choice (+1 or -1, wrapping where the row wraps) and returns the new choice.</summary>
        public int Step(int direction)
        {
            // Stepping from Current rather than the raw stored value means an out-of-range value
            // starts from its clamped choice.
            int choice = Wraps
                ? SettingsStepperRow.Cycle(Current, direction, ChoiceCount)
                : SettingsStepperRow.Step(Current, direction, 0, ChoiceCount - 1, 1);
            Choose(choice);
            return choice;
        }

        /// <summary>Chooses a choice outright and saves it; clamped to the choices.</summary>
        public void Choose(int choice)
        {
            write(Math.Max(0, Math.Min(ChoiceCount - 1, choice)));
            // Saved on every change, including one that chooses the value already stored.
            GameSettings.Save();
        }

        readonly Func<int, string> choiceText;
        readonly Func<int> read;
        readonly Action<int> write;
        readonly Func<int, string> noteKey;
    }
}
