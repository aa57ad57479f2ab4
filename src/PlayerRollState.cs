/*
 * Tracks one player's die roll: the web-app launch input, whether it was submitted, and the
 * launched die with its landed face.
 */
using UnityEngine;

public class PlayerRollState
{
  public Vector3 WebAppVelocity = Vector3.zero;
  public float WebAppXOffsetNormalized = 0f;

  public bool Submitted = false;

  public DeterministicDice LaunchedDice = null;
  public int FaceValue = 0;
  public bool HasLanded = false;
}
