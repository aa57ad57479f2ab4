using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Sits on a quest environment's background prefab. Holds the timings the 2D environment manager
/// uses when it fades this background in and out, and is told when the background is entered and
/// left (with the side the party comes in from or goes out by, when the connection restricts it).
/// </summary>
public class QuestEnvironment : MonoBehaviour
{
    [Header("Exiting")]
    [Tooltip("Seconds to wait after the exit starts before fading to black.")]
    public float exitingDelayBeforeFadeToBlack = 0f;
    [Tooltip("Seconds the fade to black takes when leaving this environment.")]
    public float exitingFadeOutToBlackDuration = 0.625f;

    [Header("Entering")]
    [Tooltip("Seconds the fade in from black takes when entering this environment.")]
    public float enteringFadeInFromBlackDuration = 0.625f;
    [Tooltip("Extra seconds the transition lasts after the fade-in, while the environment finishes entering.")]
    public float enteringAdditionalDuration = 0f;

    [Header("Events")]
    [SerializeField] private UnityEvent onEnter = new UnityEvent();
    [SerializeField] private UnityEvent onExit = new UnityEvent();

    /// <summary>Raised with the enter side (null when unrestricted).</summary>
    public event Action<SceneTransitionDirection?> Entered;
    /// <summary>Raised with the exit side (null when unrestricted).</summary>
    public event Action<SceneTransitionDirection?> Exited;

    /// <summary>True between EnterEnvironment and ExitEnvironment.</summary>
    public bool IsEntered { get; private set; }

    /// <summary>The side the party last came in from; null when unrestricted.</summary>
    public SceneTransitionDirection? LastEnterDirection { get; private set; }

    /// <summary>The side the party last went out by; null when unrestricted.</summary>
    public SceneTransitionDirection? LastExitDirection { get; private set; }

    public void EnterEnvironment(SceneTransitionDirection? enterDirection)
    {
        IsEntered = true;
        LastEnterDirection = enterDirection;
        onEnter?.Invoke();
        Entered?.Invoke(enterDirection);
    }

    public void ExitEnvironment(SceneTransitionDirection? exitDirection)
    {
        IsEntered = false;
        LastExitDirection = exitDirection;
        onExit?.Invoke();
        Exited?.Invoke(exitDirection);
    }
}
