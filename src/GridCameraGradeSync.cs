using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Authoring-only preview synchronizer. Parameters are updated copies of the source's
/// existing override graph, never the source asset or a new serialized value model.
/// </summary>
public sealed class GridCameraGradeSync : MonoBehaviour
{
	private Volume volume;
	private int lastHash;

	/// <summary>Attaches to a real project-authored Volume; returns null when that authored data does not exist.</summary>
	public static GridCameraGradeSync Attach(Volume volume)
	{
		if (volume == null)
			return null;

		var sync = volume.gameObject.AddComponent<GridCameraGradeSync>();
		sync.volume = volume;
		// Seeding with the current fingerprint means the first sync only happens once the authored
		// profile really changes.
		sync.lastHash = Hash(volume.sharedProfile);
		return sync;
	}

	private void LateUpdate()
	{
		SyncIfChanged();
	}

	/// <summary>Mirrors the shared profile into the Volume's instanced profile when its fingerprint has changed.</summary>
	public bool SyncIfChanged()
	{
		// Reading volume.profile would instantiate a copy, so nothing is synced until an instanced
		// profile already exists.
		if (volume == null || volume.sharedProfile == null || !volume.HasInstantiatedProfile())
			return false;

		var hash = Hash(volume.sharedProfile);
		if (hash == lastHash)
			return false;

		lastHash = hash;
		Apply(volume.sharedProfile, volume.profile);
		return true;
	}

	/// <summary>Applies tunable overrides from one existing authored graph to the editor preview graph.</summary>
	public static void Apply(VolumeProfile source, VolumeProfile target)
	{
		if (source == null || target == null || source == target)
			return;

		// Walking backwards keeps indices valid while removing components the source no longer
		// has, including null entries.
		for (var i = target.components.Count - 1; i >= 0; i--)
		{
			var component = target.components[i];
			if (component == null || !source.Has(component.GetType()))
			{
				target.components.RemoveAt(i);
				Dispose(component);
			}
		}

		foreach (var sourceComponent in source.components)
		{
			if (sourceComponent == null)
				continue;

			if (!target.TryGet(sourceComponent.GetType(), out VolumeComponent targetComponent))
			{
				target.components.Add(Object.Instantiate(sourceComponent));
				continue;
			}

			targetComponent.active = sourceComponent.active;
			// Parameters are matched by index, so only the shorter list's length is copied when
			// the two component versions differ.
			var count = Mathf.Min(sourceComponent.parameters.Count, targetComponent.parameters.Count);
			for (var index = 0; index < count; index++)
			{
				targetComponent.parameters[index].SetValue(sourceComponent.parameters[index]);
				targetComponent.parameters[index].overrideState = sourceComponent.parameters[index].overrideState;
			}
		}
	}

	/// <summary>Local deterministic fingerprint; no serialized duplicate of the authored graph is needed.</summary>
	public static int Hash(VolumeProfile profile)
	{
		if (profile == null)
			return 0;

		unchecked
		{
			var hash = 17;
			foreach (var component in profile.components)
			{
				if (component == null)
					continue;

				// Multiplying by 31 before each term makes the fingerprint depend on component
				// order as well as content; overflow wraps inside unchecked.
				hash = hash * 31 + component.GetType().GetHashCode();
				hash = hash * 31 + (component.active ? 1 : 0);
				foreach (var parameter in component.parameters)
					hash = hash * 31 + parameter.GetHashCode();
			}

			return hash;
		}
	}

	private static void Dispose(Object target)
	{
		if (target == null)
			return;

		// Destroy is deferred and only works in play mode; edit mode needs DestroyImmediate.
		if (Application.isPlaying)
			Destroy(target);
		else
			DestroyImmediate(target);
	}
}
