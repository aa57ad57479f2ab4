/*
 * Plays randomized footstep sounds for a grid character when its Spine animation fires a footstep
 * event. Initialize stores the character id and slot, then registers this object as an event
 * receiver with the slot's currently loaded animation controller. If no controller is loaded at
 * that moment, nothing is registered until Initialize runs again. HandleSpineEvent keeps only the
 * footstep event and plays a Stone footstep. That sound is chosen from a per-character key table
 * or a shared default, with random volume and pitch. Cleanup unregisters from the same controller
 * that Initialize registered with.
 */
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Handles character-specific audio effects like footstep sounds for grid movement.
/// </summary>
public class GridCharacterAudioManager : MonoBehaviour, ISpineUIEventReceiver
{
    /// <summary>
    /// Chooses which key table GetFootstepSoundKeys returns.
    /// </summary>
    public enum FootstepSurfaceType
    {
        Stone,
        Dirt
    }

    /// <summary>
    /// Matched against Spine event names without regard to case.
    /// </summary>
    private const string FootstepSpineEventName = "Audio/Footstep";

    /// <summary>
    /// Used for the Stone surface, but some characters map to dirt or heavy keys. Every entry has
    /// one key, so the random pick always returns it. Characters not listed here fall back to
    /// DefaultStoneFootstepKeys.
    /// </summary>
    private static readonly Dictionary<CharacterId, string[]> StoneFootstepKeysByCharacterId = new()
    {
        {
            CharacterId.Ranger,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_3.ToSoundEffectKey() }
        },
        {
            CharacterId.Cleric,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Hard_2.ToSoundEffectKey() }
        },
        {
            CharacterId.Wizard,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_2.ToSoundEffectKey() }
        },
        {
            CharacterId.Paladin,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Hard_2.ToSoundEffectKey() }
        },
        {
            CharacterId.Rogue,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_1.ToSoundEffectKey() }
        },
        {
            CharacterId.RogueBandit,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_1.ToSoundEffectKey() }
        },
        {
            CharacterId.Tiefling,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_2.ToSoundEffectKey() }
        },
        {
            CharacterId.CatBurglar,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_1.ToSoundEffectKey() }
        },
        {
            CharacterId.Fighter,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Hard_3.ToSoundEffectKey() }
        },
        {
            CharacterId.Witch,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_3.ToSoundEffectKey() }
        },
        {
            CharacterId.CultistLeader,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_3.ToSoundEffectKey() }
        },
        {
            CharacterId.Wizard2,
            new[] { SoundEffectCommon.Movement_Footstep_Stone_Soft_2.ToSoundEffectKey() }
        },
        {
            CharacterId.Wolf,
            new[] { SoundEffectCommon.Movement_Footstep_Dirt_2.ToSoundEffectKey() }
        },
        {
            CharacterId.GiantRat,
            new[] { SoundEffectCommon.Movement_Footstep_Dirt_2.ToSoundEffectKey() }
        },
        {
            CharacterId.SkeletonBoss,
            new[] { SoundEffectCommon.Movement_Footstep_Heavy_2.ToSoundEffectKey() }
        },
        {
            CharacterId.TreeElemental,
            new[] { SoundEffectCommon.Movement_Footstep_Heavy_2.ToSoundEffectKey() }
        },
        {
            CharacterId.Minotaur,
            new[] { SoundEffectCommon.Movement_Footstep_Heavy_2.ToSoundEffectKey() }
        },
        {
            CharacterId.RockElemental,
            new[] { SoundEffectCommon.Movement_Footstep_Heavy_2.ToSoundEffectKey() }
        }
    };

    /// <summary>
    /// Used when the character has no table entry; each footstep picks one of the three keys at
    /// random.
    /// </summary>
    private static readonly string[] DefaultStoneFootstepKeys =
    {
        SoundEffectCommon.Movement_Footstep_Stone_Hard_1.ToSoundEffectKey(),
        SoundEffectCommon.Movement_Footstep_Stone_Hard_2.ToSoundEffectKey(),
        SoundEffectCommon.Movement_Footstep_Stone_Hard_3.ToSoundEffectKey()
    };

    private static readonly string[] DefaultDirtFootstepKeys =
    {
        SoundEffectCommon.Movement_Footstep_Dirt_1.ToSoundEffectKey(),
        SoundEffectCommon.Movement_Footstep_Dirt_2.ToSoundEffectKey()
    };

    private CharacterId characterId;
    private CharacterRepresentationSlot characterSlot;
    /// <summary>
    /// Kept so the receiver is removed from the controller it was added to, even if the slot's
    /// Spine object is replaced later.
    /// </summary>
    private SpineUIAnimationController registeredAnimationController;

    /// <summary>
    /// Initializes the character audio manager with character information.
    /// </summary>
    /// <param name="characterId">The character's unique identifier</param>
    /// <param name="characterSlot">The character representation slot</param>
    public void Initialize(CharacterId characterId, CharacterRepresentationSlot characterSlot)
    {
        this.characterId = characterId;
        this.characterSlot = characterSlot;
        RegisterForSpineEvents();
    }

    /// <summary>
    /// Cleanup method to be called when the character is being destroyed.
    /// </summary>
    public void Cleanup()
    {
        UnregisterFromSpineEvents();
    }

    public void HandleSpineEvent(SpineUIAnimationController.SpineEventData eventData)
    {
        // Any missing link in the event chain is ignored quietly. The case-insensitive comparison
        // means "audio/footstep" also triggers a sound.
        if (eventData?.e?.Data == null
            || !string.Equals(eventData.e.Data.Name, FootstepSpineEventName, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PlayFootstepSound();
    }

    private void RegisterForSpineEvents()
    {
        // Clears any earlier registration first, so calling Initialize twice does not leave this
        // receiver attached to an old controller.
        UnregisterFromSpineEvents();

        var animationController = GetLoadedSpineAnimationController();
        if (animationController == null)
            return;

        animationController.RegisterEventReceiver(this);
        registeredAnimationController = animationController;
    }

    private void UnregisterFromSpineEvents()
    {
        if (registeredAnimationController == null)
            return;

        registeredAnimationController.UnregisterEventReceiver(this);
        registeredAnimationController = null;
    }

    /// <summary>
    /// Returns null when the slot, its Spine object or that object's controller is missing.
    /// </summary>
    private SpineUIAnimationController GetLoadedSpineAnimationController()
    {
        if (characterSlot == null)
            return null;

        var spine = characterSlot.Spine();
        if (spine == null)
            return null;

        return spine.spineUIAnimationController;
    }

    /// <summary>
    /// Plays a footstep sound for the character.
    /// </summary>
    /// <param name="surfaceType">The type of surface the character is walking on.</param>
    private void PlayFootstepSound(FootstepSurfaceType surfaceType = FootstepSurfaceType.Stone)
    {
        // Logs and skips the sound when no SoundEffectManager instance exists.
        if (SoundEffectManager.Instance == null)
        {
            Debug.LogWarning("[GridCharacterAudioManager] SoundEffectManager.Instance is null.");
            return;
        }

        var soundKeys = GetFootstepSoundKeys(surfaceType);
        if (soundKeys == null || soundKeys.Length == 0)
        {
            Debug.LogWarning($"[GridCharacterAudioManager] No footstep sound keys configured for {surfaceType}.");
            return;
        }

        // The integer Random.Range excludes its upper bound, so the index runs from 0 to Length -
        // 1.
        var selectedSoundKey = soundKeys[Random.Range(0, soundKeys.Length)];
        // The float ranges include both ends. For example, a roll of 0.85 volume and 1.0 pitch
        // plays the chosen key slightly quieter at normal pitch.
        var randomVolume = Random.Range(0.7f, 1f);
        var randomPitch = Random.Range(0.85f, 1.08f);

        SoundEffectManager.Instance.PlaySound(selectedSoundKey, randomVolume, randomPitch);
    }

    private string[] GetFootstepSoundKeys(FootstepSurfaceType surfaceType)
    {
        switch (surfaceType)
        {
            case FootstepSurfaceType.Stone:
                // A table entry replaces the defaults entirely; the two sets of keys are never
                // mixed.
                if (StoneFootstepKeysByCharacterId.TryGetValue(characterId, out var characterFootstepKeys))
                    return characterFootstepKeys;

                return DefaultStoneFootstepKeys;

            case FootstepSurfaceType.Dirt:
                return DefaultDirtFootstepKeys;
        }

        // Reached only by a surface value outside the two cases. The caller then logs a warning
        // and plays nothing.
        return null;
    }
}
