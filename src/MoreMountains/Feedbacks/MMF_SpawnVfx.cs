using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using UnityEngine.Serialization;

namespace MoreMountains.Feedbacks
{
	/// <summary>
	/// Pooled VFX spawn via VfxSpawner. Four TargetUsage modes share one inspector group:
	/// None (spawn at / follow the origin), SpawnAtTarget (one-shot at the destination),
	/// TravelToTarget (fly from origin to destination) and TravelFromTargetToSource
	/// (fly from destination back to origin). When <see cref="SpawnOncePerTarget"/> or
	/// <see cref="SpawnOncePerAffectedCell"/> is set and per-target / per-cell positions
	/// have been fed in, the target modes spawn one VFX at each of those positions
	/// (AOE arrows, per-target drain strands) instead of a single time.
	/// </summary>
	[AddComponentMenu("")]
	[FeedbackHelp("Spawns a pooled VFX prefab by addressable key (via VfxSpawner). No-ops if the key isn't loaded.")]
	[FeedbackPath("SyretecGames/SpawnVfx")]
	public class MMF_SpawnVfx : MMF_Feedback
	{
		/// a static bool used to disable all SpawnVfx feedbacks at once
		public static bool FeedbackTypeAuthorized = true;

		/// <summary>
		/// Zero duration: spawns are fire-and-forget, so the player never waits on the VFX or any
		/// delayed volley.
		/// </summary>
		public override float FeedbackDuration => 0f;

		[MMFInspectorGroup("VFX", true, 14, true)]
		[Tooltip("Addressable VFX key: the prefab name (optionally with a subfolder) under the VFXPrefabs group, e.g. 'Dungeon/VFX_Fireball_Impact'.")]
		public string VfxKey;

		[Tooltip("None / TravelToTarget / TravelFromTargetToSource: optional source Transform. When assigned, None spawns/follows here, TravelToTarget launches from here, TravelFromTargetToSource arrives here (e.g. a BoneFollower at the staff tip) instead of the Owner. Leave empty to use the Owner (when AttachToSource) or the feedback position.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.None, (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public Transform SourceTransform;

		[Tooltip("TargetUsage.None only: make the spawned VFX follow its origin — the SourceTransform if assigned, else the Owner — tracking its world position each frame; never reparented, so it's safe under a Canvas. When false, it's a one-shot at the origin position at play time.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.None)]
		[FormerlySerializedAs("AttachToOwner")]
		public bool AttachToSource;

		[Tooltip("How the spawn relates to the target location. None = at the performer; SpawnAtTarget = at the target (explosion); TravelToTarget = fly from performer to the target (projectile); TravelFromTargetToSource = fly from the target back to the performer (drain / absorb). SpawnAtTarget and both travel modes read TargetTransform below.")]
		public ResponseTargetUsage TargetUsage;

		[Tooltip("SpawnAtTarget / TravelToTarget / TravelFromTargetToSource only: the Transform this spawn targets. Assign the target GameObject (typically one of the response's actionTargetPositionalGameObjects). During combat the response moves that object to the aimed cell before playing; in the editor you can position it by hand to preview. Falls back to the feedback position when left unassigned.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.SpawnAtTarget, (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public Transform TargetTransform;

		[Tooltip("SpawnAtTarget / TravelToTarget / TravelFromTargetToSource only: spawn one copy per body the action affects (an arrow per enemy for an AOE like Multishot; a drain strand per victim for a life-steal) instead of a single spawn at TargetTransform. The positions come from the action at play time; when the activation supplies none (single-target actions, self-casts, aiming at empty ground, editor testing) this falls back to the single TargetTransform spawn.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.SpawnAtTarget, (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public bool SpawnOncePerTarget;

		[Tooltip("SpawnOncePerTarget only: seconds between each spawn in the volley, so the copies fire/land in sequence instead of all on the same frame. 0 = all at once.")]
		[MMFCondition("SpawnOncePerTarget", true)]
		public float PerTargetDelay;

		[Tooltip("SpawnAtTarget / TravelToTarget / TravelFromTargetToSource only: spawn one copy at every GRID CELL the action's footprint covers, empty cells included (fire across the whole fireball blast; strands converging from every cell of a drain). Independent of SpawnOncePerTarget - tick both to hit each cell AND each body. The cells come from the action at play time; when the activation supplies none (single-cell actions, non-grid combat, editor testing) this falls back to the single TargetTransform spawn.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.SpawnAtTarget, (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public bool SpawnOncePerAffectedCell;

		[Tooltip("SpawnOncePerAffectedCell only: seconds between each spawn in the volley, so the effect ripples across the footprint instead of appearing on every cell at once. 0 = all at once.")]
		[MMFCondition("SpawnOncePerAffectedCell", true)]
		public float PerCellDelay;

		[Tooltip("TravelToTarget / TravelFromTargetToSource only: projectile flight time in seconds. Fixed duration means the projectile always lands after this long regardless of how far the target is (so its arrival stays in sync with the impact / absorb VFX).")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public float TravelDuration = 0.5f;

		[Tooltip("Auto-return delay override in seconds. 0 = use the VFX's own particle lifetime. Ignored for TravelToTarget / TravelFromTargetToSource: those return on arrival, and a no-target fallback stays up for Travel Duration.")]
		public float LifetimeOverrideSeconds;

		[Tooltip("World-space offset applied on the SOURCE side (None's spawn; TravelToTarget's launch; TravelFromTargetToSource's arrival; also added on SpawnAtTarget for backward compatibility with existing authored values). Default -0.01 Z places the VFX slightly 'in front'.")]
		public Vector3 PositionOffset = new Vector3(0f, 0f, -0.01f);

		[Tooltip("SpawnAtTarget / TravelToTarget / TravelFromTargetToSource only: world-space offset applied on the TARGET side (SpawnAtTarget's spawn; TravelToTarget's arrival; TravelFromTargetToSource's launch — the aimed cell, TargetTransform, or each per-target body / cell). Use this to aim a projectile / drain at chest height rather than the character root / floor cell.")]
		[MMFEnumCondition("TargetUsage", (int)ResponseTargetUsage.SpawnAtTarget, (int)ResponseTargetUsage.TravelToTarget, (int)ResponseTargetUsage.TravelFromTargetToSource)]
		public Vector3 TargetPositionOffset = Vector3.zero;

		[Tooltip("When checked, apply Scale to the spawned VFX instance instead of the prefab's authored local scale.")]
		public bool OverrideVFXPrefabScale;

		[Tooltip("OverrideScale only: local scale applied to the spawned VFX instance.")]
		[MMFCondition("OverrideVFXPrefabScale", true)]
		public Vector3 CustomVFXPrefabScale = Vector3.one;

		/// <summary>
		/// Filled per activation by the action at play time; never serialized, so editor previews
		/// see none and use the single-target fallback.
		/// </summary>
		[NonSerialized] private List<Vector3> actionTargetPositions;
		[NonSerialized] private List<Vector3> actionCellPositions;

		[Tooltip("Flip the spawned VFX horizontally (negative X scale) when the character performing this response is facing leftward. E.g. ViciousMockery where the particles burst to the right by default.")]
		public bool FlipHorizontallyWhenPerformingCharacterIsFacingLeftward;

		/// <summary>
		/// Defaults to rightward, so no flip happens until the caller reports the facing.
		/// </summary>
		[NonSerialized] private bool performingCharacterFacesRightward = true;

		/// <summary>Returns the per-target positions when this SpawnVfx should spawn once per
		/// affected action target (AOE arrows, per-target drain strands), else null.</summary>
		private List<Vector3> PerTargetDestinationsOrNull()
		{
			if (!SpawnOncePerTarget)
			{
				return null;
			}

			// An empty set (single-target action, self-cast, editor testing) falls back to
			// the single TargetTransform spawn.
			if (actionTargetPositions == null || actionTargetPositions.Count == 0)
			{
				return null;
			}

			return actionTargetPositions;
		}

		/// <summary>Returns the per-cell positions when this SpawnVfx should spawn once per
		/// affected grid cell (fire across an AOE blast, strands converging from every cell
		/// of a drain), else null.</summary>
		private List<Vector3> PerCellDestinationsOrNull()
		{
			if (!SpawnOncePerAffectedCell)
			{
				return null;
			}

			// Same rule as per-target: an empty or missing set returns null so the caller falls
			// back to the single spawn.
			return actionCellPositions != null && actionCellPositions.Count > 0 ? actionCellPositions : null;
		}

		/// <summary>
		/// Negative delays clamp to 0; e.g. delay 0.1 gives spawn 3 a start of 0.3 s.
		/// </summary>
		private static float DelayForIndex(int index, float perSpawnDelay)
		{
			// Spawn indices count within one volley, so the per-target and per-cell volleys both
			// start at 0 and overlap in time.
			return index * Mathf.Max(0f, perSpawnDelay);
		}

		private void SpawnVolleyAt(List<Vector3> destinations, float perSpawnDelay)
		{
			for (int index = 0; index < destinations.Count; index++)
			{
				// SpawnAt applies both offsets, matching the single SpawnAtTarget spawn.
				VfxSpawner.Instance.SpawnAt(VfxKey, ResolveTargetPosition(destinations[index], TargetPositionOffset, PositionOffset, alsoApplySpawnOffset: true), null, LifetimeOverrideSeconds, DelayForIndex(index, perSpawnDelay), ResolvedScaleOverride, ShouldFlipHorizontally);
			}
		}

		private void SpawnVolleyTravelTo(Vector3 sourceStart, List<Vector3> targetPositions, float perSpawnDelay)
		{
			for (int index = 0; index < targetPositions.Count; index++)
			{
				// Travel endpoints on the target side take only TargetPositionOffset;
				// PositionOffset is already in sourceStart.
				VfxSpawner.Instance.SpawnTravel(VfxKey, sourceStart, ResolveTargetPosition(targetPositions[index], TargetPositionOffset, PositionOffset, alsoApplySpawnOffset: false), TravelDuration, orientToDirection: false, DelayForIndex(index, perSpawnDelay), ResolvedScaleOverride, ShouldFlipHorizontally);
			}
		}

		private void SpawnVolleyTravelFrom(List<Vector3> targetPositions, Vector3 sourceEnd, float perSpawnDelay)
		{
			for (int index = 0; index < targetPositions.Count; index++)
			{
				VfxSpawner.Instance.SpawnTravel(VfxKey, ResolveTargetPosition(targetPositions[index], TargetPositionOffset, PositionOffset, alsoApplySpawnOffset: false), sourceEnd, TravelDuration, orientToDirection: false, DelayForIndex(index, perSpawnDelay), ResolvedScaleOverride, ShouldFlipHorizontally);
			}
		}

		public static float ResolveTravelFallbackLifetimeSeconds(float travelDuration)
		{
			// The lower bound keeps a zero or negative TravelDuration from becoming 0, which
			// SpawnAt reads as "use the prefab lifetime".
			return Mathf.Max(0.0001f, travelDuration);
		}

		public static Vector3 ResolveOriginPosition(Vector3? sourcePosition, Vector3? ownerPosition, bool attachToSource, Vector3 feedbackPosition)
		{
			if (sourcePosition.HasValue)
			{
				return sourcePosition.Value;
			}

			// The Owner is used only with AttachToSource; otherwise even an available Owner is
			// skipped in favour of the feedback position.
			return attachToSource && ownerPosition.HasValue ? ownerPosition.Value : feedbackPosition;
		}

		public static Vector3 ResolveTargetPosition(Vector3 targetPosition, Vector3 targetPositionOffset, Vector3 positionOffset, bool alsoApplySpawnOffset)
		{
			// Example: target (2,0,0), target offset (0,1,0), spawn offset (0,0,-0.01) with
			// alsoApplySpawnOffset gives (2,1,-0.01).
			Vector3 resolvedTargetPosition = targetPosition + targetPositionOffset;
			if (alsoApplySpawnOffset)
			{
				resolvedTargetPosition += positionOffset;
			}

			return resolvedTargetPosition;
		}

		private Vector3 ResolveSingleTargetDestination(Vector3 feedbackPosition, bool alsoApplySpawnOffset)
		{
			// Without TargetTransform the feedback position stands in as the target.
			return ResolveTargetPosition(TargetTransform != null ? TargetTransform.position : feedbackPosition, TargetPositionOffset, PositionOffset, alsoApplySpawnOffset);
		}

		// Explicit override assigned in the inspector wins; a zero authored localScale must
		// not read back as "no override".
		private Vector3? ResolvedScaleOverride => OverrideVFXPrefabScale ? CustomVFXPrefabScale : (Vector3?)null;

		/// <summary>
		/// The flip applies only when opted in and the performer faces left.
		/// </summary>
		public bool ShouldFlipHorizontally => FlipHorizontallyWhenPerformingCharacterIsFacingLeftward && !performingCharacterFacesRightward;

		public IReadOnlyList<Vector3> ActionTargetPositions => actionTargetPositions;
		public IReadOnlyList<Vector3> ActionCellPositions => actionCellPositions;

		public void SetActionTargetPositions(IReadOnlyList<Vector3> positions)
		{
			// Positions are copied so later changes by the caller cannot alter a pending volley.
			// They are dropped when the matching toggle is off.
			actionTargetPositions = CopyIfUsed(positions, SpawnOncePerTarget);
		}

		public void SetActionCellPositions(IReadOnlyList<Vector3> positions)
		{
			actionCellPositions = CopyIfUsed(positions, SpawnOncePerAffectedCell);
		}

		public void SetPerformingCharacterFacesRightward(bool facesRightward)
		{
			performingCharacterFacesRightward = facesRightward;
		}

		private static List<Vector3> CopyIfUsed(IReadOnlyList<Vector3> positions, bool isUsed)
		{
			// Null, empty or unused input stores null, which the OrNull helpers read as fall back
			// to single spawn.
			return isUsed && positions != null && positions.Count > 0 ? new List<Vector3>(positions) : null;
		}

		public enum ResponseTargetUsage
		{
			/// <summary>
			/// Spawn at the origin: SourceTransform when set, else - with AttachToSource -
			/// the Owner, else the feedback position.
			/// </summary>
			None,
			/// <summary>
			/// One-shot at the target transform (feedback position when null), using the
			/// prefab's own particle lifetime unless overridden.
			/// </summary>
			SpawnAtTarget,
			/// <summary>
			/// Spawn at the source (SourceTransform if assigned, else the performer / Owner)
			/// and travel to the target over <see cref="TravelDuration"/>.
			/// </summary>
			TravelToTarget,
			/// <summary>
			/// Reverse of <see cref="TravelToTarget"/>: spawn at the target and travel TO the
			/// source - e.g. a drained soul-wisp returning to the caster (or, via
			/// SourceTransform, to a staff tip).
			/// </summary>
			TravelFromTargetToSource,
		}

		protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1f)
		{
			// An empty key is a silent no-op, as is a key that VfxSpawner has not loaded.
			if (!Active || !FeedbackTypeAuthorized || string.IsNullOrEmpty(VfxKey))
			{
				return;
			}

			// Authored source = owner; SourceTransform (e.g. a BoneFollower on the staff tip)
			// overrides it. Falls back to the feedback position when neither applies.
			Transform ownerTransform = Owner != null ? Owner.transform : null;
			// Only the None case uses this transform, and only for attachment; all other modes
			// read world positions captured now.
			Transform sourceTransform = SourceTransform != null ? SourceTransform : ownerTransform;
			// Despite its name, this is the origin on the source side for every mode, not the
			// target.
			Vector3 destination = ResolveOriginPosition(
				SourceTransform != null ? SourceTransform.position : (Vector3?)null,
				ownerTransform != null ? ownerTransform.position : (Vector3?)null,
				AttachToSource,
				position
			);
			// OverrideScale true: apply CustomVFXPrefabScale. OverrideScale false: don't
			// touch the prefab's authored scale.
			switch (TargetUsage)
			{
				case ResponseTargetUsage.SpawnAtTarget:
				{
					// One-shot. With SpawnOncePerTarget, spawn one VFX at each target that
					// the action actually affects; with SpawnOncePerAffectedCell the volley
					// covers every grid cell of the footprint, empty cells included. Without
					// per-target or per-cell data, fall back to a single spawn at the target
					// transform.
					List<Vector3> perTargetPositions = PerTargetDestinationsOrNull();
					List<Vector3> perCellPositions = PerCellDestinationsOrNull();
					// Per-target and per-cell are independent: with both ticked, both volleys fire
					// at the same time.
					if (perTargetPositions == null && perCellPositions == null)
					{
						VfxSpawner.Instance.SpawnAt(
							VfxKey,
							ResolveSingleTargetDestination(position, alsoApplySpawnOffset: true),
							null,
							LifetimeOverrideSeconds,
							0f,
							ResolvedScaleOverride,
							ShouldFlipHorizontally
						);
					}
					else
					{
						if (perTargetPositions != null)
						{
							SpawnVolleyAt(perTargetPositions, PerTargetDelay);
						}

						if (perCellPositions != null)
						{
							SpawnVolleyAt(perCellPositions, PerCellDelay);
						}
					}
					break;
				}
				case ResponseTargetUsage.TravelToTarget:
				{
					// The projectile always takes the fixed TravelDuration. Without a
					// TargetTransform the effect plays at the source position for
					// TravelDuration instead of travelling.
					// Optional hand-off source (e.g. a BoneFollower at the staff tip): when
					// assigned, the projectile launches from there instead of the Owner.
					Vector3 travelSource = destination + PositionOffset;

					List<Vector3> perTargetLaunchPositions = PerTargetDestinationsOrNull();
					List<Vector3> perCellLaunchPositions = PerCellDestinationsOrNull();
					if (perTargetLaunchPositions != null || perCellLaunchPositions != null)
					{
						if (perTargetLaunchPositions != null)
						{
							SpawnVolleyTravelTo(travelSource, perTargetLaunchPositions, PerTargetDelay);
						}

						if (perCellLaunchPositions != null)
						{
							SpawnVolleyTravelTo(travelSource, perCellLaunchPositions, PerCellDelay);
						}
						// A volley replaces the single TargetTransform spawn entirely.
						break;
					}

					if (TargetTransform != null)
					{
						VfxSpawner.Instance.SpawnTravel(
							VfxKey,
							travelSource,
							ResolveSingleTargetDestination(position, alsoApplySpawnOffset: false),
							TravelDuration,
							orientToDirection: false,
							0f,
							ResolvedScaleOverride,
							ShouldFlipHorizontally
						);
					}
					else
					{
						// The lifetime is the travel duration instead of LifetimeOverrideSeconds,
						// so the fallback is visible as long as a flight would be.
						VfxSpawner.Instance.SpawnAt(
							VfxKey,
							travelSource,
							null,
							ResolveTravelFallbackLifetimeSeconds(TravelDuration),
							0f,
							ResolvedScaleOverride,
							ShouldFlipHorizontally
						);
					}
					break;
				}
				case ResponseTargetUsage.TravelFromTargetToSource:
				{
					// Reverse of TravelToTarget: launch FROM the target (TargetTransform or
					// each per-target / per-cell position) and travel BACK to the source.
					// When SourceTransform is assigned it becomes the arrival point (e.g. a
					// drain wisp returning to a staff-tip BoneFollower) instead of the Owner.
					Vector3 travelTargetSource = destination + PositionOffset;

					List<Vector3> perTargetSourcePositions = PerTargetDestinationsOrNull();
					List<Vector3> perCellSourcePositions = PerCellDestinationsOrNull();
					if (perTargetSourcePositions != null || perCellSourcePositions != null)
					{
						if (perTargetSourcePositions != null)
						{
							SpawnVolleyTravelFrom(perTargetSourcePositions, travelTargetSource, PerTargetDelay);
						}

						if (perCellSourcePositions != null)
						{
							SpawnVolleyTravelFrom(perCellSourcePositions, travelTargetSource, PerCellDelay);
						}
						break;
					}

					// TargetTransform is checked here and not in SpawnAtTarget, because travel
					// needs a real endpoint, while SpawnAtTarget can just use the feedback
					// position.
					if (TargetTransform != null)
					{
						VfxSpawner.Instance.SpawnTravel(
							VfxKey,
							ResolveSingleTargetDestination(position, alsoApplySpawnOffset: false),
							travelTargetSource,
							TravelDuration,
							orientToDirection: false,
							0f,
							ResolvedScaleOverride,
							ShouldFlipHorizontally
						);
					}
					else
					{
						// No assigned target transform: play the effect at the source
						// position for TravelDuration instead of travelling.
						VfxSpawner.Instance.SpawnAt(
							VfxKey,
							travelTargetSource,
							null,
							ResolveTravelFallbackLifetimeSeconds(TravelDuration),
							0f,
							ResolvedScaleOverride,
							ShouldFlipHorizontally
						);
					}
					break;
				}
				default:
				{
					// None: spawn at the origin; with AttachToSource the source transform is
					// handed to the spawner, else a plain one-shot at a world position.
					Transform attachTo = AttachToSource && sourceTransform != null ? sourceTransform : null;
					// PositionOffset is added even when attached; how the spawner uses it while
					// following is up to VfxSpawner.
					VfxSpawner.Instance.SpawnAt(
						VfxKey,
						destination + PositionOffset,
						attachTo,
						LifetimeOverrideSeconds,
						0f,
						ResolvedScaleOverride,
						ShouldFlipHorizontally
					);
					break;
				}
			}
		}

		protected override void CustomStopFeedback(Vector3 position, float feedbacksIntensity = 1f)
		{
		}
	}
}
