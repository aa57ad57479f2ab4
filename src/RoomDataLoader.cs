/*
 * Reads a room document from streaming assets under grid/rooms/{roomId}.json. It deserializes
 * enums from strings and ignores unknown JSON members. It then merges each object's named template
 * into that object.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public static class RoomDataLoader
{
  public static RoomData LoadRoomData(string roomId)
  {
      string filePath = Path.Combine(Application.streamingAssetsPath, "grid", "rooms", $"{roomId}.json");
      
      // Only this entry point logs a missing file; LoadDocument returns null silently.
      if (!File.Exists(filePath))
      {
          Debug.LogError($"[RoomDataLoader] Room file not found: {filePath}");
          return null;
      }

      return LoadDocument(filePath);
  }

  public static RoomData LoadDocument(string path)
  {
      if (!File.Exists(path))
          return null;
      string json = File.ReadAllText(path);
      JsonSerializerSettings settings = new JsonSerializerSettings() { Converters = { new StringEnumConverter() } };
      settings.MissingMemberHandling = MissingMemberHandling.Ignore;
      // Malformed JSON throws to the caller, as nothing here catches it; a JSON null gives a null
      // room, which ApplyObjectTemplates tolerates.
      RoomData roomData = JsonConvert.DeserializeObject<RoomData>(json, settings);
      RoomDataLoader.ApplyObjectTemplates(roomData);
      return roomData;
  }

  public static void ApplyObjectTemplates(RoomData room)
  {
      if (room?.objects == null)
          return;
      foreach (RoomObject roomObject in room.objects)
      {
          if (roomObject != null && !string.IsNullOrEmpty(roomObject.template))
          {
              RoomObject template;
              // An unknown template name leaves the object as authored and only logs a warning.
              if (ObjectTemplateCatalog.Instance.TryGetTemplate(roomObject.template, out template))
              {
                  RoomObjectTemplateMerge.Apply(roomObject, template);
              }
              else
              {
                  Debug.LogWarning($"[RoomDataLoader] Object '{roomObject.id}' references unknown template '{roomObject.template}'");
              }
          }
      }
  }
}
