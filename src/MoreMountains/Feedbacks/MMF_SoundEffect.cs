using System.Collections.Generic;
using Syretec;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MoreMountains.Feedbacks
{
	/// <summary>
	/// Feedback that plays a sound effect through SoundEffectManager. Supports random sound effect key
	/// selection with AudioClip fallback while the project migrates to addressables.
	/// Volume is randomized between MinVolume and MaxVolume in 0-2 range.
	/// Pitch is randomized between MinPitch and MaxPitch.
	/// </summary>
	[AddComponentMenu("")]
	[FeedbackHelp("Plays a sound effect through the SoundEffectManager. Supports random sound effect key selection with AudioClip fallback, and volume/pitch randomization.")]
	[FeedbackPath("SyretecGames/SoundEffect")]
	public class MMF_SoundEffect : MMF_Feedback
	{
		/// time duration
		public override float FeedbackDuration => GetDuration();
		/// <summary>
		/// Each play draws a fresh volume and pitch, so repeated plays are not deterministic.
		/// </summary>
		public override bool HasRandomness => true;

		/// sounds
		[MMFInspectorGroup("Sound", true, 14, true)]
		[Tooltip("A list of addressable sound effect keys to randomly pick from. If set, these are used before Random Sfx.")]
		public List<string> RandomSoundEffectKeys = new List<string>();

		[Tooltip("A list of audio clips to randomly pick from. Used as fallback while migrating to sound effect keys.")]
		public List<AudioClip> RandomSfx = new List<AudioClip>();

		[MMFInspectorGroup("Sound Properties", true, 28)]
		[Header("Volume")]
		[Tooltip("the minimum volume to play the sound at")]
		[Range(0f, 2f)]
		public float MinVolume = 1f;

		[Tooltip("the maximum volume to play the sound at")]
		[Range(0f, 2f)]
		public float MaxVolume = 1f;

		[Header("Pitch")]
		[Tooltip("the minimum pitch to play the sound at")]
		[Range(-3f, 3f)]
		public float MinPitch = 1f;

		[Tooltip("the maximum pitch to play the sound at")]
		[Range(-3f, 3f)]
		public float MaxPitch = 1f;

		[Tooltip("if this is true, the same sound won't play twice in a row")]
		public bool AvoidRepeatingLastSound = false;

		/// tracks the last played clip to avoid repeating
		protected AudioClip _lastPlayedClip;
		protected string _lastPlayedSoundEffectKey;
		protected float _duration;

		/// a static bool used to disable all SoundEffect feedbacks at once
		public static bool FeedbackTypeAuthorized = true;

		/// <summary>
		/// Custom initialization
		/// </summary>
		/// <param name="owner"></param>
		protected override void CustomInitialization(MMF_Player owner)
		{
			base.CustomInitialization(owner);

			// Serialized lists can come back null on older assets; they are replaced so the play
			// path can iterate without null checks.
			if (RandomSfx == null)
			{
				RandomSfx = new List<AudioClip>();
			}

			if (RandomSoundEffectKeys == null)
			{
				RandomSoundEffectKeys = new List<string>();
			}

			// Clearing both memories on init means the first play after initialization never
			// excludes a sound.
			_lastPlayedClip = null;
			_lastPlayedSoundEffectKey = null;
		}

		/// <summary>
		/// Plays the sound effect
		/// </summary>
		/// <param name="position"></param>
		/// <param name="feedbacksIntensity"></param>
		protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1f)
		{
			if (!Active || !FeedbackTypeAuthorized)
			{
				return;
			}

			// Keys win over clips: as soon as the key list has any entry, the clip list is never
			// consulted, even if every key is empty.
			if (RandomSoundEffectKeys != null && RandomSoundEffectKeys.Count > 0)
			{
				var availableSoundEffectKeys = new List<string>();
				foreach (var soundEffectKey in RandomSoundEffectKeys)
				{
					if (!string.IsNullOrEmpty(soundEffectKey))
					{
						availableSoundEffectKeys.Add(soundEffectKey);
					}
				}

				// All keys null or empty: nothing plays and the clip fallback is not tried either.
				if (availableSoundEffectKeys.Count == 0)
				{
					return;
				}

				// Exclusion needs at least two candidates, so a single-entry list can repeat.
				// Remove drops only the first match, so a key listed twice can still repeat.
				if (AvoidRepeatingLastSound && !string.IsNullOrEmpty(_lastPlayedSoundEffectKey) && availableSoundEffectKeys.Count > 1)
				{
					availableSoundEffectKeys.Remove(_lastPlayedSoundEffectKey);
				}

				string selectedSoundEffectKey = availableSoundEffectKeys[Random.Range(0, availableSoundEffectKeys.Count)];
				_lastPlayedSoundEffectKey = selectedSoundEffectKey;
				// Clearing the clip memory keeps GetDuration from reporting a stale clip length
				// after switching to keys.
				_lastPlayedClip = null;

				float keyIntensityVolume = ComputeIntensity(feedbacksIntensity, position);
				float playbackVolume = Random.Range(MinVolume, MaxVolume);
				// With ConstantIntensity, feedback intensity is ignored and only the random volume
				// applies; e.g. range 0.8-1.2 and intensity 0.5 gives 0.4-0.6 otherwise.
				if (!Timing.ConstantIntensity)
				{
					playbackVolume *= keyIntensityVolume;
				}

				// Random.Range on floats is inclusive of both ends, and Min greater than Max still
				// returns a value between them.
				float playbackPitch = Random.Range(MinPitch, MaxPitch);

				AudioClip clip = SoundEffectAddressableService.Instance.GetClip(selectedSoundEffectKey);
				// A key whose clip is not loaded yields a zero duration, which GetDuration then
				// treats as unknown.
				_duration = clip != null ? clip.length : 0f;

				if (SoundEffectManager.Instance != null)
				{
					SoundEffectManager.Instance.PlaySound(selectedSoundEffectKey, playbackVolume, playbackPitch);
				}
				else
				{
					Debug.LogWarning("MMF_SoundEffect: SoundEffectManager.Instance is null. Cannot play sound.");
				}

				// Duration depends on the clip just chosen, so the player's cached total is
				// recomputed after every play.
				Owner.ComputeCachedTotalDuration();
				return;
			}

			if (RandomSfx == null || RandomSfx.Count == 0)
			{
				return;
			}

			// select a random sound that isn't null
			var availableSounds = new List<AudioClip>();
			foreach (AudioClip sound in RandomSfx)
			{
				if (sound != null)
				{
					availableSounds.Add(sound);
				}
			}

			if (availableSounds.Count == 0)
			{
				return;
			}

			// if we avoid repeating, remove the last played sound from available options
			if (AvoidRepeatingLastSound && _lastPlayedClip != null && availableSounds.Count > 1)
			{
				availableSounds.Remove(_lastPlayedClip);
			}

			AudioClip selectedClip = availableSounds[Random.Range(0, availableSounds.Count)];
			_lastPlayedClip = selectedClip;
			// Clearing the key memory keeps the key path from avoiding a key after the source
			// switched to clips.
			_lastPlayedSoundEffectKey = null;
			_duration = selectedClip.length;

			// calculate volume
			float intensityVolume = ComputeIntensity(feedbacksIntensity, position);
			float volume = Random.Range(MinVolume, MaxVolume);
			if (!Timing.ConstantIntensity)
			{
				volume *= intensityVolume;
			}

			// calculate pitch
			float pitch = Random.Range(MinPitch, MaxPitch);

			// play through SoundEffectManager
			if (SoundEffectManager.Instance != null)
			{
				SoundEffectManager.Instance.PlaySound(selectedClip, volume, pitch);
			}
			else
			{
				Debug.LogWarning("MMF_SoundEffect: SoundEffectManager.Instance is null. Cannot play sound.");
			}

			Owner.ComputeCachedTotalDuration();
		}

		/// <summary>
		/// Order matters: the last played clip, then the last keyed duration, then the longest
		/// candidate as an upper bound before anything has played.
		/// </summary>
		protected virtual float GetDuration()
		{
			if (_lastPlayedClip != null)
			{
				return _lastPlayedClip.length;
			}

			// A zero duration from an unloaded key falls through to the estimate below.
			if (_duration > 0f)
			{
				return _duration;
			}

			if (RandomSoundEffectKeys != null && RandomSoundEffectKeys.Count > 0)
			{
				float maxLength = 0f;
				foreach (string soundEffectKey in RandomSoundEffectKeys)
				{
					if (string.IsNullOrEmpty(soundEffectKey))
					{
						continue;
					}

					// The estimate loads each key's clip through the addressable service; an
					// unloaded key contributes nothing, so the result can be 0.
					AudioClip keyedClip = SoundEffectAddressableService.Instance.GetClip(soundEffectKey);
					if (keyedClip != null && keyedClip.length > maxLength)
					{
						maxLength = keyedClip.length;
					}
				}

				return maxLength;
			}

			if (RandomSfx != null && RandomSfx.Count > 0)
			{
				// return the duration of the longest clip as a conservative estimate
				float maxLength = 0f;
				foreach (var clip in RandomSfx)
				{
					if (clip != null && clip.length > maxLength)
					{
						maxLength = clip.length;
					}
				}
				return maxLength;
			}

			return 0f;
		}

		/// <summary>
		/// we do nothing on stop as the sound will stop by itself at the end of its clip
		/// </summary>
		/// <param name="position"></param>
		/// <param name="feedbacksIntensity"></param>
		protected override void CustomStopFeedback(Vector3 position, float feedbacksIntensity = 1f)
		{
			// Nothing to stop: sounds run to the end of their clip.
			if (!Active || !FeedbackTypeAuthorized)
			{
				return;
			}
		}
	}
}
