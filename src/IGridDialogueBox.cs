using System.Collections.Generic;

/// <summary>
/// The line box, and nothing more of DialogueUI.
/// </summary>
public interface IGridDialogueBox
{
    /// <summary>
    /// Show raises the box with a reveal. ShowOptions is for adding options to a box that is
    /// already up.
    /// </summary>
    void Show(string speakerName, string line, IReadOnlyList<DialogueUIMenuOption> options,
              string revealLoopSoundKey);
    /// <summary>Options arriving on a box that is already up, without another reveal.</summary>
    void ShowOptions(IReadOnlyList<DialogueUIMenuOption> options);
    void Reveal();
    void Hide();
    /// <summary>
    /// Plays the selection sound. Returns the length a menu waits before taking the chosen action.
    /// </summary>
    float PlaySelection(string choiceId);
}
