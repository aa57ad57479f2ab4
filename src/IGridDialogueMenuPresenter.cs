/*
 * Shows a dialogue node's line and options, plays a selection, and hides the menu.
 */
using System.Collections.Generic;

public interface IGridDialogueMenuPresenter
{
    void ShowNode(string npcRoomObjectId, string speakerName, string line,
        List<DialogueUIMenuOption> options, string revealLoopSoundKey);
    float PlaySelection(string choiceId);
    void Hide();
}
