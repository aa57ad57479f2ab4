/*
 * Plain data for dialogue characters and named casts; a character's display name falls back to its
 * id when empty.
 */
using System.Collections.Generic;

public class RoomDialogueCharacter
{
  public string id;
  public string objectId;
  public string nameKey;
  public string displayName;
  public InworldVoiceSettings voiceSettings;

  public string ResolvedDisplayName
  {
    get
    {
      return !string.IsNullOrEmpty(this.displayName) ? this.displayName : this.id;
    }
  }
}

public class RoomDialogueCast
{
  public string castId;
  public List<RoomDialogueCharacter> characters;
}
