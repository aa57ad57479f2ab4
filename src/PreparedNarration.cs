using System.Collections.Generic;
using Syretec;

/// <summary>
/// One model response, prepared but not yet shown: the processed content plus how it was
/// asked for, so the caller decides when to display it.
/// </summary>
public sealed class PreparedNarration
{
  public AIChatMessage Message { get; }
  public StructuredAIResponse Response { get; }
  public bool ContentBlocked { get; }
  public string Directive { get; }
  /// <summary>Whether the processed response asks for a skill check.</summary>
  public bool IsSkillCheck { get; }

  public string Note { get; }

  /// <summary>
  /// The response is processed immediately, so Message and IsSkillCheck are fixed at construction.
  /// </summary>
  public PreparedNarration(StructuredAIResponse response, bool contentBlocked = false, string directive = null, string note = null)
  {
    Response = response;
    ContentBlocked = contentBlocked;
    Directive = directive;
    Note = note;
    StructuredResponseHandler.Result parsed = StructuredResponseHandler.Process(response);
    Message = parsed.Message;
    IsSkillCheck = parsed.IsSkillCheck;
  }

  /// <summary>
  /// Wraps plain text as a one-line Narrative response with no speaker.
  /// </summary>
  public static PreparedNarration FromText(string text, string directive = null, string note = null) =>
      new PreparedNarration(new StructuredAIResponse
      {
        responseType = "Narrative",
        dialogueLines = new List<DialogueLine> { new DialogueLine { text = text, speaker = null } }
      }, directive: directive, note: note);

  /// <summary>The lines of <paramref name="first"/> followed by this one's, skipping blocked content; null when none remain.</summary>
  public StructuredAIResponse EnvironmentResponseAfter(PreparedNarration first)
  {
    var lines = new List<DialogueLine>();
    // The first narration's lines go before this one's; blocked content from either is omitted.
    if (first != null && !first.ContentBlocked) lines.AddRange(first.Message.DialogueLines);
    if (!ContentBlocked) lines.AddRange(Message.DialogueLines);
    if (lines.Count == 0) return null;
    // Keeps this narration's response type, not the first one's.
    return new StructuredAIResponse { responseType = Response.responseType, dialogueLines = lines };
  }
}
