using System.Collections;
using UnityEngine;

/// <summary>
/// Representation for 3D character models with dynamic turning animations.
/// Characters turn left/right smoothly to face each other based on position.
/// </summary>
public class Model3DCharacterRepresentation : CharacterRepresentation
{
	/// <summary>
	/// The lowest rate, in degrees per second, at which a model's facing turns.
	/// </summary>
	public const float MinTurnDegreesPerSecond = 10f;

	/// <summary>
	/// Seconds a turn through <paramref name="degrees"/> takes at the given rate
	/// (floored at <see cref="MinTurnDegreesPerSecond"/>).
	/// </summary>
	public static float SecondsToTurn(float degrees, float degreesPerSecond)
		=> Mathf.Max(0f, degrees) / Mathf.Max(MinTurnDegreesPerSecond, degreesPerSecond);

    [Header("Targeting")]
    // Where actions aim at this character; None falls back to the character's root.
    [SerializeField] private Transform actionTargetAnchor;

    public override Vector3 ActionTargetPosition
    {
        get
        {
            return actionTargetAnchor != null ? actionTargetAnchor.position : transform.position;
        }
    }

    public override bool UsesCameraBillboard => false;
    public override bool InstantiatesUnderCanvas => false;

    [Header("Facing")]
    [Min(MinTurnDegreesPerSecond)]
    [SerializeField] private float turnDegreesPerSecond = MinTurnDegreesPerSecond * 24f;

    /// <summary>
    /// This offset is added after the look rotation, for models whose forward axis is not +Z.
    /// </summary>
    [SerializeField] private float yawOffsetDegrees;

    private Quaternion yawTarget;

    private void Awake()
    {
        // Starting from the current rotation means a model never turns before the first
        // FaceTowards call.
        yawTarget = transform.rotation;
    }

    public override void FaceTowards(Vector3 worldPosition)
    {
        Vector3 flattened = worldPosition - transform.position;
        flattened.y = 0f;

        // A target almost straight above or below, within 0.01 units horizontally, keeps the old
        // facing, because LookRotation of a near-zero vector has no usable direction.
        if (flattened.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        yawTarget = Quaternion.LookRotation(flattened) * Quaternion.Euler(0f, yawOffsetDegrees, 0f);
    }

	/// <summary>
	/// This is an estimate from the current angle and rate, and it turns stale if the target
	/// changes while waiting.
	/// </summary>
	public float SecondsUntilYawSettled =>
		SecondsToTurn(Quaternion.Angle(transform.rotation, yawTarget), TurnDegreesPerSecond);
	// The authored turn rate, floored.
	private float TurnDegreesPerSecond => Mathf.Max(MinTurnDegreesPerSecond, turnDegreesPerSecond);

	/// <summary>
	/// Waits until the current change of facing settles.
	/// </summary>
	public IEnumerator WaitUntilYawSettled()
	{
		float seconds = SecondsUntilYawSettled;
		// A wait under 0.01 s is skipped, so an already settled model returns in the same frame.
		if (seconds >= 0.01f) yield return new WaitForSeconds(seconds);
	}

	/// <summary>
	/// Waits until <paramref name="representation"/>'s change of facing settles; returns at
	/// once for a representation that is not a 3D model.
	/// </summary>
	public static IEnumerator WaitUntilYawSettled(CharacterRepresentation representation)
	{
		if (representation is Model3DCharacterRepresentation model)
			yield return model.WaitUntilYawSettled();
	}

    /// <summary>
    /// The turn runs in LateUpdate, so a FaceTowards call made in Update applies in the same frame.
    /// The step is capped by the angle that is left, so it never overshoots.
    /// </summary>
    void LateUpdate()
    {
        transform.rotation = Quaternion.RotateTowards(
            transform.rotation, yawTarget, TurnDegreesPerSecond * Time.deltaTime);
    }
}
