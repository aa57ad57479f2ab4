/// <summary>
/// Holds one throw's id, type, angle in degrees and speed.
/// </summary>
public class ObjectThrowSubmission
{
  public string ThrowId = null;
  public string Type = null;
  public float AngleDeg = 0f;
  public float Speed = 0f;
}
