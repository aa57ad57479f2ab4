using System.Collections;
using DG.Tweening;
using UnityEngine;
using Syretec;

public abstract class CharacterRepresentation : MonoBehaviour
{
    // Common Response State Keys - Shared across all character representation types
    public static string RESPONSE_ACTION_ATTACK = "action.attack.default";
    /// <summary>
    /// Callers build emotion idle keys as this value plus "." plus the emotion name, so renaming it
    /// also renames every emotion idle key.
    /// </summary>
    public static string RESPONSE_ACTION_BUFF = "action.buff.default";
    public static string RESPONSE_REACTION_COMBAT_BEGIN = "reaction.combat.begin";
    public static string RESPONSE_REACTION_COMBAT_VICTORY = "reaction.combat.victory";
    public static string RESPONSE_REACTION_SCENE_APPEAR = "reaction.scene.appear";
    public static string RESPONSE_REACTION_HURT = "reaction.hurt";
    public static string RESPONSE_REACTION_HEALED = "reaction.healed";
    public static string RESPONSE_REACTION_REVIVED = "reaction.revived";
    public static string RESPONSE_STATE_DEAD_SILENT = "state.dead.silent";
    /// <summary>
    /// Fallback idle state; ActivateAppropriateIdleResponse also uses it as the prefix for emotion
    /// variants such as "state.idle.Happy".
    /// </summary>
    public static string RESPONSE_STATE_IDLE = "state.idle";
    public static string RESPONSE_STATE_DEAD = "state.dead";
    public static string RESPONSE_STATE_TALKING = "state.talking";
    public static string RESPONSE_STATE_WALKING = "state.walking";
    public static string RESPONSE_STATE_RUNNING = "state.running";

    public ResponseEventsHandler responseHandler;
    public ActionChoreographyMap actionChoreographyMap;

    // The visuals of the character.
    [SerializeField] private GameObject visualsContainer;

    [SerializeField] private AudioSource defaultAudioSource;

    /// <summary>
    /// Held so a new talk call, a stop, or OnDestroy can kill the pending return-to-idle callback
    /// before it fires.
    /// </summary>
    private Tween talkForDurationTween;
    /// <summary>
    /// Held so a new clip can cancel a fade in progress; without that, the fade's OnComplete would
    /// stop the newly started clip.
    /// </summary>
    private Tween audioFadeOutTween;

    // ══════════════════════════════════════════════════════════════════════
    // CHARACTERISTICS
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// The position on the character to use as the target point for actions that target them.
    /// </summary>
    public abstract Vector3 ActionTargetPosition { get; }

    /// <summary>
    /// Turns the character representation towards the given world position.
    /// </summary>
    public abstract void FaceTowards(Vector3 worldPosition);

    /// <summary>
    /// Kill the tweens so their callbacks never run against a destroyed component or audio source.
    /// Kill on a null tween is an extension call and does not throw.
    /// </summary>
    protected virtual void OnDestroy()
    {
        talkForDurationTween.Kill();
        audioFadeOutTween.Kill();
    }

    /// <summary>
    /// True while the visuals are presented facing rightward on screen.
    /// </summary>
    public virtual bool IsFacingRightward() => true;

    /// <summary>
    /// Whether this representation presents billboarded to the camera. False means the representation
    /// authors its own facing and billboard controllers should leave it alone.
    /// </summary>
    public virtual bool UsesCameraBillboard => true;

    /// <summary>
    /// Whether this representation's visuals belong under a <see cref="Canvas"/> when loaded by a
    /// <see cref="CharacterRepresentationSlot"/>. True for UI-based presentations, which mount under the
    /// slot's canvas parent; false for world-transform visuals, which mount under the slot's worldspace parent.
    /// The base default true covers the common case; world-transform subclasses must override to false.
    /// </summary>
    public virtual bool InstantiatesUnderCanvas => true;

    /// <summary>
    /// The character's current emotion.
    /// Set through <see cref="SetCharacterEmotion"/>.
    /// </summary>
    public CharacterEmotion CurrentEmotion { get; private set; }

    /// <summary>
    /// Updates the character's emotion and activates the matching idle response.
    /// Safe to call repeatedly — each call re-activates the idle response.
    /// </summary>
    public void SetCharacterEmotion(CharacterEmotion emotion)
    {
        CurrentEmotion = emotion;
        ActivateAppropriateIdleResponse();
    }

    /// <summary>
    /// Activates the idle response matching the character's current emotion.
    ///
    /// - Emotion active: try <c>state.idle.{emotion}</c> first; if that response isn't authored,
    ///   fall back to the neutral <c>state.idle</c>.
    /// - Neutral: just <c>state.idle</c>.
    /// </summary>
    public virtual void ActivateAppropriateIdleResponse()
    {
        if (responseHandler == null)
        {
            return;
        }

        // Neutral skips the variant lookup, since "state.idle.Neutral" is never tried.
        if (CurrentEmotion != CharacterEmotion.None)
        {
            var emotionState = $"{RESPONSE_STATE_IDLE}.{CurrentEmotion}";
            // ActivateResponse returns false when the key isn't authored, which lets execution
            // fall through to the plain idle state.
            if (responseHandler.ActivateResponse(emotionState))
            {
                return;
            }
        }

        responseHandler.ActivateResponse(RESPONSE_STATE_IDLE);
    }

    /// <summary>
    /// Resolves this representation's <see cref="ResolvedActionChoreography"/> for a given named action.
    /// Delegates to <see cref="actionChoreographyMap"/> when configured; otherwise falls back to a
    /// default-attack choreography so representations without an authored map still animate.
    /// </summary>
    public virtual ResolvedActionChoreography ResolveActionChoreography(string actionId)
    {
        // The fallback plays the default attack on the performer only, with nothing on targets
        // after impact, 0.5s before impact and 0.3s after.
        return actionChoreographyMap != null
            ? actionChoreographyMap.Resolve(actionId, responseHandler)
            : new ResolvedActionChoreography(
                new ChoreographyResponses(new System.Collections.Generic.List<string> { RESPONSE_ACTION_ATTACK }, new System.Collections.Generic.List<string>()),
                ChoreographyResponses.Empty,
                0.5f,
                0.3f);
    }

    /// <summary>
    /// Activates the resolved choreography for a named action at the given phase, on this character and on
    /// the targeted characters, then waits for the phase's delay
    /// (<see cref="ResolvedActionChoreography.PreImpactDelay"/> /
    /// <see cref="ResolvedActionChoreography.PostImpactDelay"/>).
    /// </summary>
    public virtual IEnumerator ActivateActionChoreography(string actionId, ActionChoreographyPhase phase, ActionTargetData actionTargets = default)
    {
        var resolved = ResolveActionChoreography(actionId);

        var responses = phase == ActionChoreographyPhase.BeforeImpact
            ? resolved.BeforeImpact
            : resolved.AfterImpact;

        // When the phase has no responses, nothing is activated, but the phase delay below still
        // runs so the action keeps its timing.
        if (responses.HasAnyResponses)
        {
            if (responseHandler != null)
            {
                responseHandler.ActivateResponses(responses.ResponsesOnPerformer, actionTargets);
            }

            // Each target reacts through its own handler; null or destroyed targets are skipped.
            if (actionTargets.HasTargetCharacters && responses.ResponsesOnTargets.Count > 0)
            {
                foreach (CharacterRepresentation target in actionTargets.TargetCharacters)
                {
                    if (target != null && target.responseHandler != null)
                    {
                        target.responseHandler.ActivateResponses(responses.ResponsesOnTargets, actionTargets);
                    }
                }
            }
        }

        var delay = phase == ActionChoreographyPhase.BeforeImpact
            ? resolved.PreImpactDelay
            : resolved.PostImpactDelay;
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// One-time setup when this representation is placed in a grid environment — activates
    /// the appropriate idle response.
    /// </summary>
    public virtual void InitializeForGridEnvironment()
    {
        ActivateAppropriateIdleResponse();
    }

    /// <summary>
    /// Shows or hides the visuals (toggles <see cref="visualsContainer"/>). On deactivate, also halts any
    /// in-flight talking/audio.
    /// </summary>
    public virtual void SetVisualsContainerActive(bool active)
    {
        if (visualsContainer == null)
        {
            return;
        }

        // Only a real visible-to-hidden change stops audio and talking, so hiding visuals that are
        // already hidden leaves sound alone.
        var previouslyActive = visualsContainer.activeSelf;
        visualsContainer.SetActive(active);

        if (!active && previouslyActive)
        {
            StopAudioOnCharacter();
            StopCharacterTalkingAnimation();
        }
    }

    /// <summary>
    /// Plays an audio clip on this character's default audio source and makes the character talk
    /// for the clip's duration.
    /// </summary>
    public void PlayAudioClipAndMakeCharacterTalkForItsDuration(AudioClip audioClip)
    {
        if (audioClip == null)
        {
            return;
        }
        // The talk timer starts before the audio and uses the clip's length, e.g. a 2.4s clip
        // keeps the talking state for 2.4s of real time.
        MakeCharacterTalkForDuration(audioClip.length);
        PlayAudioClipOnCharacter(audioClip);
    }

    /// <summary>
    /// Makes the character, if capable of it, activate the talking animation for the given duration.
    /// </summary>
    public void MakeCharacterTalkForDuration(float duration)
    {
        // Restarting cancels the previous timer, so overlapping talk calls end at the latest
        // call's duration rather than the earliest.
        talkForDurationTween.Kill();

        responseHandler?.ActivateResponse(RESPONSE_STATE_TALKING);

        // Use unscaled time so talking animation continues with realtime audio clip duration during time scaling.
        talkForDurationTween = DOTween.Sequence()
            .AppendInterval(duration)
            .AppendCallback(ActivateAppropriateIdleResponse)
            .SetUpdate(true);
    }

    /// <summary>
    /// Stops the character's talking animation and reverts it to idle.
    /// </summary>
    public void StopCharacterTalkingAnimation()
    {
        talkForDurationTween.Kill();
        ActivateAppropriateIdleResponse();
    }

    /// <summary>
    /// Plays an audio clip on this character's default audio source at the sound effects volume.
    /// </summary>
    public void PlayAudioClipOnCharacter(AudioClip audioClip)
    {
        if (defaultAudioSource == null)
        {
            return;
        }

        // Volume is reset below because an interrupted fade may have left it partway down toward
        // zero.
        audioFadeOutTween.Kill();

        defaultAudioSource.volume = GameSettings.SoundEffectsVolume;
        defaultAudioSource.clip = audioClip;
        defaultAudioSource.Play();
    }

    /// <summary>
    /// Stops audio on this character's default audio source, with an optional time the clip should take to fade out.
    /// </summary>
    public void StopAudioOnCharacter(float fadeOutTime = 0.5f)
    {
        if (defaultAudioSource == null)
        {
            return;
        }

        audioFadeOutTween.Kill();

        // Any duration at or below the epsilon counts as zero and stops the audio at once, with no
        // tween.
        if (fadeOutTime > 1e-06f)
        {
            // The fade uses unscaled time so it still finishes when the time scale is zero.
            audioFadeOutTween = defaultAudioSource.DOFade(0f, fadeOutTime)
                .SetUpdate(true)
                .OnComplete(() => defaultAudioSource.Stop());
        }
        else
        {
            defaultAudioSource.Stop();
        }
    }
}
