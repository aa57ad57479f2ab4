/*
 * Serializable types a room JSON document deserializes into: grid size and cell lists, objects,
 * spawn points, and object actions with their requirements and skill checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class RoomData
{
  public string roomId;
  public string behaviorId;
  public string sceneName;
  public string narrationKey;
  public GridDimensions grid;
  public List<RoomObject> objects;
  public List<SpawnPoint> spawnPoints;
  public bool opaqueWalls;

  public RoomObject GetObject(string id)
  {
    if (string.IsNullOrEmpty(id) || this.objects == null)
      return null;
    // The first object with a matching id wins when ids repeat.
    return this.objects.FirstOrDefault<RoomObject>(o => o.id == id);
  }
}

[Serializable]
public class SpawnPoint
{
  public int x;
  public int y;
  public string facing;
  public string group;
}

[Serializable]
public class GridDimensions
{
  public int width;
  public int height;
  /// <summary>
  /// Each entry is an int array; the validator requires elevation entries to be [x, y, level]
  /// triples.
  /// </summary>
  public List<int[]> blocked;
  public List<int[]> invisible;
  public List<int[]> elevation;
}

[Serializable]
public class RoomObjectAction
{
  public string id;
  public bool focus;
  public bool repeatable;
  public SkillCheckData skillCheck;
  public ActionRequirement requires;
}

[Serializable]
public class ActionRequirement
{
  public const string RequiredSealsCountRef = "requiredSeals";
  public string partyItem;
  /// <summary>
  /// Keeps 1 when the JSON omits count.
  /// </summary>
  public int count = 1;
  public string countRef;
  public string feedbackKey;
}

[Serializable]
public class RevealCheck
{
  public string skill;
  public int difficultyClass;
}

[Serializable]
public class SkillCheckData
{
  public string skill;
  public int difficultyClass;
  public bool manual;
  public int[] faces;
  public bool rawRoll;
  public bool repeatable;
  public bool perPlayer;

  public Syretec.Skill? GetSkillEnum()
  {
    Syretec.Skill result;
    // Parsing ignores case; a null or unknown skill name yields a null result rather than an
    // exception.
    return !Enum.TryParse<Syretec.Skill>(this.skill, true, out result) ? new Syretec.Skill?() : new Syretec.Skill?(result);
  }
}

[Serializable]
public class RoomObjectDrop
{
  public string id;
  public string type;
  public string prefab;
}
