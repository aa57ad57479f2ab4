/*
 * Turns a lizard wizard skin into part paths built from enum names; for example, Hat.Blue with
 * Staff.Gold unpacks to "Hat/Blue" and "Staff/Gold".
 */
using System.Collections.Generic;

public struct SkinData_LizardWizard : IUnpackablePlayerSkinData
{
  public enum Hat
  {
    None, Grey, Blue, Red
  }

  public enum Staff
  {
    Brown, Gold, Black
  }

  public Hat hat;
  public Staff staff;

  List<string> IUnpackablePlayerSkinData.Unpack()
  {
    return new List<string>() { $"Hat/{hat}", $"Staff/{staff}" };
  }

  /// <summary>
  /// These static defaults differ from a new struct's values, Hat.None and Staff.Brown.
  /// </summary>
  public static Hat hatDefault = Hat.Grey;
  public static Staff staffDefault = Staff.Brown;
  List<string> IUnpackablePlayerSkinData.GetDefaultSkinConfiguration()
  {
    return new List<string>() { $"Hat/{hatDefault}", $"Staff/{staffDefault}" };
  }
}
