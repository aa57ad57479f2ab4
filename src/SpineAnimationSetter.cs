/*
 * Plays an animation profile on a SpineUIAnimationController, either on demand or automatically in
 * play mode. In the editor, OnValidate finds the controller and syncs the profile's SpineDataSO.
 * At runtime, Start fills in a missing controller and plays once, and OnEnable replays on later
 * enables. Only one controller type exists, and each path checks for it before acting.
 */
using UnityEngine;

/// <summary>
/// ExecuteAlways makes Start and OnEnable run in edit mode too, which is why both check
/// Application.isPlaying.
/// </summary>
[ExecuteAlways]
public class SpineAnimationSetter : MonoBehaviour 
{
    public enum SpineControllerType
    {
        SpineUIAnimationController
    }
    public enum AutomaticallyActivate
    {
        None,
        OnStart,
        /// <summary>
        /// OnEnable mode also plays on Start. OnEnable itself only replays after that first play.
        /// </summary>
        OnEnable,
    }

    public SpineControllerType spineControllerType;
    public SpineUIAnimationController spineUIAnimationController;

    [HeaderAttribute("Main Settings")]
    public AutomaticallyActivate automaticallyActivate;
    /// <summary>
    /// Set by Start's automatic play. It lets OnEnable skip the first enable, which runs before
    /// Start, so the animation plays only once at startup.
    /// </summary>
    bool initialPlayOnStartActivated = false;


    public SpineAnimationProfile spineAnimationProfile;


    /// <summary>
    /// Looks for the controller on this object, then on ancestors including inactive ones, then on
    /// a parent SpineUICharacterRepresentation. It then passes the controller's SpineDataSO to the
    /// profile so the profile's dropdowns match that skeleton.
    /// </summary>
    private void OnValidate()
    {
        if (spineControllerType == SpineControllerType.SpineUIAnimationController)
        {
            if (spineUIAnimationController == null)
                spineUIAnimationController = this.GetComponent<SpineUIAnimationController>();

            // Fall back to an ancestor, then to the controller of the enclosing character representation.
            if (spineUIAnimationController == null)
                spineUIAnimationController = this.GetComponentInParent<SpineUIAnimationController>(true);

            if (spineUIAnimationController == null)
            {
                SpineUICharacterRepresentation representation = this.GetComponentInParent<SpineUICharacterRepresentation>(true);
                if (representation != null)
                    spineUIAnimationController = representation.spineUIAnimationController;
            }

            if (spineUIAnimationController != null)
            {
                spineAnimationProfile?.SyncSpineDataSO(spineUIAnimationController.spineDataSO);
            }
        }
    }
    

    void Awake()
    {
    }

    void Start()
    {
        if (Application.isPlaying)
        {
            if (spineControllerType == SpineControllerType.SpineUIAnimationController)
            {
                // The runtime lookup checks this object, then active ancestors only. The
                // representation fallback from OnValidate is not repeated here.
                if (spineUIAnimationController == null)
                {
                    // Own component first, then an ancestor.
                    spineUIAnimationController = this.GetComponent<SpineUIAnimationController>();
                    if (spineUIAnimationController == null)
                        spineUIAnimationController = this.GetComponentInParent<SpineUIAnimationController>();
                }
            }
            if (automaticallyActivate == AutomaticallyActivate.OnStart || automaticallyActivate == AutomaticallyActivate.OnEnable)
            {
                initialPlayOnStartActivated = true;
                ApplyAnimation();
            }
        }
    }
    private void OnEnable()
    {
        if (Application.isPlaying && automaticallyActivate == AutomaticallyActivate.OnEnable && initialPlayOnStartActivated == true)
        {
            ApplyAnimation();
        }
    }

    public void ApplyAnimation()
    {
        if (spineControllerType == SpineControllerType.SpineUIAnimationController)
        {
            if (spineAnimationProfile == null)
            {
                Debug.LogWarning("[SpineAnimationSetter] ApplyAnimation called with a null spineAnimationProfile.");
                return;
            }

            spineAnimationProfile.Activate_SpineUIAnimationController(spineUIAnimationController);
        }
    }

    /// <summary>
    /// Same as ApplyAnimation, but passes animationAlpha to the profile's alpha variant.
    /// </summary>
    public void ApplyAnimationsWithAlpha(float animationAlpha)
    {
        if (spineControllerType == SpineControllerType.SpineUIAnimationController)
        {
            if (spineAnimationProfile == null)
            {
                Debug.LogWarning("[SpineAnimationSetter] ApplyAnimationsWithAlpha called with a null spineAnimationProfile.");
                return;
            }

            spineAnimationProfile.ActivateWithAlpha_SpineUIAnimationController(spineUIAnimationController, animationAlpha);
        }
    }
}
