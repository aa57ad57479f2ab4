/*
 * Builds assistant-role chat messages from narrative text or dialogue lines. The long overloads
 * set the message's metadata after the base constructor runs. The text overload wraps the
 * narrative in one speakerless DialogueLine and forwards to the list overload.
 */
using System;
using System.Collections.Generic;
using Syretec;

[Serializable]
public class NarrativeMessage : AIChatMessage
{
  public NarrativeMessage()
  {
  }

  /// <summary>
  /// A call with only the text binds here rather than to the overload with optional parameters, so
  /// the text goes to the base as is, unwrapped.
  /// </summary>
  public NarrativeMessage(string narrative) : base(AIRole.Assistant, narrative)
  {
  }

  public NarrativeMessage(List<DialogueLine> dialogueLines) : base(AIRole.Assistant, dialogueLines)
  {
  }

  public NarrativeMessage(List<DialogueLine> dialogueLines, string id = null, string nextMessageId = null, string environment = null, bool allowResponses = true, bool playersDraw = false, bool voteOnDrawings = false, bool setEnvironmentDrawings = false, List<QuestDrawingOption> drawingOptions = null, string roomId = null, List<string> visibleCharacters = null)
      : base(AIRole.Assistant, dialogueLines)
  {
    Id = id;
    NextMessageId = nextMessageId;
    Environment = environment;
    AllowResponses = allowResponses;
    PlayersDraw = playersDraw;
    VoteOnDrawings = voteOnDrawings;
    SetEnvironmentDrawings = setEnvironmentDrawings;
    DrawingOptions = drawingOptions;
    RoomId = roomId;
    VisibleCharacters = visibleCharacters;
  }

  /// <summary>
  /// A null narrative becomes an empty line, so the list always holds exactly one DialogueLine.
  /// </summary>
  public NarrativeMessage(string narrative, string id = null, string nextMessageId = null, string environment = null, bool allowResponses = true, bool playersDraw = false, bool voteOnDrawings = false, bool setEnvironmentDrawings = false, List<QuestDrawingOption> drawingOptions = null, string roomId = null, List<string> visibleCharacters = null)
      : this(new List<DialogueLine> { new DialogueLine { text = narrative ?? "", speaker = null } }, id, nextMessageId, environment, allowResponses, playersDraw, voteOnDrawings, setEnvironmentDrawings, drawingOptions, roomId, visibleCharacters)
  {
  }
}
