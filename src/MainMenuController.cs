using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Sirenix.OdinInspector;
using UnityEngine.SceneManagement;

using DG.Tweening;

using Syretec;
using Syretec.GameSelection;
using Syretec.Diagnostics;

/// <summary>
/// Game-selection menu. A cursor points at the central mode box or at one of the
/// expansion pack boxes beside it. Picking a box hands it to the pick flow, which lifts
/// the box, turns it over to its back menu, and starts the chosen mode. Picking a pack
/// that is not selectable offers its purchase instead.
/// </summary>
public class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// How a pack's box is presented on the shelf.
    /// </summary>
    public enum PackPresentation
    {
        /// <summary>Owned: pressing picks the box.</summary>
        Selectable,
        /// <summary>Shown but not owned: pressing offers the purchase.</summary>
        Locked,
        /// <summary>Not shown at all.</summary>
        Hidden
    }

    /// <summary>
    /// Resolves how a pack's box is shown. Hidden wins over ownership, so an owned but hidden pack
    /// is never shown. isDemo is passed in but does not change the result.
    /// </summary>
    public static PackPresentation ResolvePackPresentation(string packId, bool owned, bool isDemo)
    {
    	// The creator content pack stays hidden unless its local experiment setting is on.
    	var isDormantCreatorContentPack = packId == "CreatorContent"
    		&& !LocalExperimentSettings.Get_enableCreatorContent();
    	// A missing id hides the box, so a pack without an id can neither be picked nor offered
    	// for purchase.
    	if (string.IsNullOrEmpty(packId) || isDormantCreatorContentPack)
    		return PackPresentation.Hidden;
    	if (!owned)
    		return PackPresentation.Locked;
    	return PackPresentation.Selectable;
    }

        [Header("UI References")]
        public UnityEngine.GameObject cursor;
        public UnityEngine.GameObject mainBox;            // Reference to the main fixed box
        public UnityEngine.GameObject selectionTargetObject;
       
        /// <summary>Parent of the expansion pack boxes.</summary>
        	public UnityEngine.GameObject expansionPackHolder;
        
        [Header("Input Settings")]
        public float inputCooldown = 0.3f; // Minimum time between inputs
        private int selectionIndex = -1;
        private float lastInputTime;

        public UnityEngine.Camera mainCamera;

        
        [Header("Selection")]
        public GamePack selectionTarget;        // Currently selected GamePack object
        public GamePack focusedTarget;          // The selected target for selection event

        
        // Axis deflection (of -1..1) that counts as a navigation step.
        	private const float NavigationInputThreshold = 0.1f;

        	/// <summary>Lifts a picked box to the camera, turns it over to its back, and puts it
        	/// down again.</summary>
        	[Header("Picked box")]
        	[Tooltip("Lifts a picked box to the camera, turns it over to its back, and puts it down again.")]
        	public PackBoxPresenter presenter;
        	private PackBoxPickFlow pick;
        	private bool isAnimating;
        	
        	/// <summary>Delay before the box covers reveal, once the screen is up.</summary>
        	[Tooltip("The boxes' illustrations fade into their mode's video this long after the screen is up.")]
        	public float coverRevealDelay = 1f;

    /// <summary>Whether the expansion pack boxes can be navigated to and picked.</summary>
    public bool allowExpansionPacks = true;

    void OnDestroy() => pick?.Dispose();

    /// <summary>True while no pick is running and the screen is not animating.</summary>
    internal bool Browsing => !pick.Active && !isAnimating;

    /// <summary>True once the picked box shows its back.</summary>
    internal bool ShowingBack => pick.ShowingBack;

    /// <summary>The picked box's back menu.</summary>
    internal PackBoxBackMenu BackMenu => pick.Menu;


    	/// <summary>Picks a mode box directly, the same way a selection from the menu does.</summary>
    	internal void Pick(UnityEngine.GameObject box)
    	{
    		var pack = box.GetComponent<GamePack>();
    		SelectItem(pack, box);
    	}

    	/// <summary>Steps the running pick back.</summary>
    	internal void PressBack() => pick.Back();

    	/// <summary>
    	/// Input stays locked from here until the entry delay in WaitForTransition ends. The pick
    	/// flow is built here, after the presentation pass, so nothing it does can see a pack that
    	/// is about to be hidden.
    	/// </summary>
    	void Awake()
        {
    		TvOSRemotePolicy.SetExitToHome(true);
    		MemoryFootprint.Log("game selection");
    		isAnimating = true;
    		// The main box is focused first, so a submit pressed straight after the lock lifts
    		// picks the main mode.
    		focusedTarget = mainBox.GetComponent<GamePack>();
    		selectionTargetObject = mainBox;
            cursor.SetActive(false);
    		// Index -1 means the main box. Expansion packs use their child index under the holder.
    		selectionIndex = -1;

    		// Hide the packs that are not presented before any navigation looks at them.
    		ApplyPackPresentation();

    		// Browsing, ShowingBack, BackMenu, PressBack and SelectItem all read pick with no null
    		// check, so none of them may run before Awake.
    		pick = new PackBoxPickFlow(this, presenter, mainCamera);
    		pick.ModeChosen += StartMode;
    		pick.Ended += OnPickEnded;
        }

        	/// <summary>
        	/// pick.Start runs once, before the entry delay starts counting.
        	/// </summary>
        	void Start()
        	{
        		pick.Start();
                StartCoroutine(WaitForTransition());
        	}

    	/// <summary>Hides every expansion pack whose presentation resolves to
    	/// <see cref="PackPresentation.Hidden"/>.</summary>
    	private void ApplyPackPresentation()
    	{
    		if (expansionPackHolder == null) return;

    		for (int i = 0; i < expansionPackHolder.transform.childCount; i++)
    		{
    			var child = expansionPackHolder.transform.GetChild(i);
    			var pack = child.GetComponent<GamePack>();
    			if (pack == null) continue;

    			var owned = PackEntitlements.IsOwned(pack.id);
    			var hidden = ResolvePackPresentation(pack.id, owned, BuildFlavors.IsDemo) == PackPresentation.Hidden;
    			child.gameObject.SetActive(!hidden);
    		}
    	}

    	/// <summary>
    	/// The one-second wait stands in for the screen's entry transition. The cursor, the focus
    	/// and input all come back together after it.
    	/// </summary>
    	private IEnumerator WaitForTransition()
    	{
    		yield return new WaitForSeconds(1f);

            cursor.SetActive(true);
            SetFocus(focusedTarget, selectionTargetObject);
    		isAnimating = false;
    		// Each cover fades coverRevealDelay seconds after the lock lifts. With the default,
    		// that is two seconds after Start.
    		foreach (PackBoxCover cover in Object.FindObjectsByType<PackBoxCover>(FindObjectsSortMode.None))
    			cover.Reveal(coverRevealDelay);
    	}

        /// <summary>
        /// pick.Tick runs every frame, even while input is locked, so a running pick keeps moving.
        /// </summary>
        void Update()
        {
    		pick.Tick();
    		// No input while the screen animates or a pick is running.
    		if (isAnimating || pick.Active) return;
            HandleJoystickNavigation();
            HandleMouseSelection();
    		HandleSubmitInput();
        }
        
        void HandleJoystickNavigation()
        {
            if (!allowExpansionPacks) return;

            // Rewired or legacy axis, whichever is pulled further.
            var contextualHorizontalAxis = ResolveNavigationAxis(
            	RewiredInputHandler.Instance != null
            		? RewiredInputHandler.Instance.PollRewiredPlayerAxis(RewiredInputHandler.REWIRED_ACTION_UI_HORIZONTAL)
            		: 0f,
            	Input.GetAxis("Horizontal"));

            // The cooldown only restarts when the focus actually moves. A push against the last
            // pack does not delay the next push the other way.
            if ((Time.time - lastInputTime) >= inputCooldown)
            {
                int direction = NavigationStep(contextualHorizontalAxis, NavigationInputThreshold);
    
                if (direction != 0)
                {
                    // FindNextSelectableIndex skips inactive children, which is how packs hidden
                    // in Awake are stepped over.
                    int newIndex = FindNextSelectableIndex(selectionIndex, direction);
                    if (newIndex != selectionIndex)
                    {
                        selectionIndex = newIndex;
                        if (selectionIndex == -1)
                        {
                            // Main box selected
                            var defaultPack = mainBox.GetComponent<GamePack>();
                            if (defaultPack != null) SetFocus(defaultPack, mainBox);
                        }
                        else
                        {
                            // Expansion pack selected
                            var selectedChild = expansionPackHolder.transform.GetChild(selectionIndex);
                            var selectedPack = selectedChild.GetComponent<GamePack>();
                            if (selectedPack != null) SetFocus(selectedPack, selectedChild.gameObject);
                        }

                        lastInputTime = Time.time;
                    }
                }
            }
        }

        	/// <summary>The axis pulled further of the two; Rewired wins a tie.</summary>
        	public static float ResolveNavigationAxis(float rewiredAxis, float legacyAxis)
        	{
        		// Comparing absolute values lets a strong leftward push win over a small rightward
        		// drift. For example, Rewired at -0.6 and the legacy axis at 0.2 gives -0.6.
        		return Mathf.Abs(rewiredAxis) >= Mathf.Abs(legacyAxis) ? rewiredAxis : legacyAxis;
        	}

        	/// <summary>+1 or -1 once the axis passes the threshold either way, otherwise 0.</summary>
        	public static int NavigationStep(float axis, float threshold)
        	{
        		// The comparisons are strict, so an axis of exactly 0.1 does not count as a step.
        		if (axis > threshold) return 1;
        		if (axis < -threshold) return -1;
        		return 0;
        	}

        	/// <summary>The next active expansion pack from <paramref name="fromIndex"/> in the
        	/// step's direction (-1 is the main box). Stepping back past the first pack lands on
        	/// the main box; stepping on past the last pack stays put.</summary>
        	private int FindNextSelectableIndex(int fromIndex, int step)
        	{
        		// The holder's children are both the index space and the shelf order. Reordering
        		// them changes navigation.
        		int count = expansionPackHolder.transform.childCount;
        		for (int i = fromIndex + step; i >= 0 && i < count; i += step)
        		{
        			if (expansionPackHolder.transform.GetChild(i).gameObject.activeSelf)
        				return i;
        		}
        		// When the scan finds nothing, moving right keeps the current index, and moving
        		// left falls back to the main box. For example, from index 0 moving left gives -1.
        		return step >= 0 ? fromIndex : -1;
        	}

        	/// <summary>A press (click or tap) over a pack box picks that box.</summary>
        	void HandleMouseSelection()
        	{
        		// Any press picks the box under it straight away. There is no separate step that
        		// focuses a box first.
        		if (!PackBoxPickFlow.TryPress(out var screen)) return;

        		// The ray comes from Camera.main, not mainCamera, so the camera tagged MainCamera
        		// must be the one that shows the boxes.
        		if (Physics.Raycast(UnityEngine.Camera.main.ScreenPointToRay(screen), out RaycastHit hit))
        		{
        			// GetComponentInParent lets a press on a child collider of a box count as a
        			// press on its pack.
        			var gamePack = hit.collider.GetComponentInParent<GamePack>();
        			if (gamePack == null) return;

        			var hitObject = gamePack.gameObject;
        			if (hitObject == mainBox)
        			{
        				selectionIndex = -1;
        			}
        			else
        			{
        				if (!allowExpansionPacks) return;

        				// Index of the active expansion pack under the press.
        				var found = false;
        				// Inactive children are skipped, so a hidden pack cannot be matched here.
        				// A GamePack found outside the holder is ignored.
        				for (int i = 0; i < expansionPackHolder.transform.childCount; i++)
        				{
        					var child = expansionPackHolder.transform.GetChild(i);
        					if (!child.gameObject.activeSelf) continue;
        					if (child.gameObject == hitObject)
        					{
        						selectionIndex = i;
        						found = true;
        						break;
        					}
        				}
        				if (!found) return;
        			}

        			SelectItem(gamePack, hitObject);
        		}
        	}

        	/// <summary>Submit, Return, or the Rewired submit button picks the focused pack.</summary>
        	void HandleSubmitInput()
        	{
        		bool rewiredSubmit = RewiredInputHandler.Instance != null
        			&& RewiredInputHandler.Instance.PollRewiredPlayerButtonDown(RewiredInputHandler.REWIRED_ACTION_SUBMIT_BUTTON);
        		var submit = Input.GetButtonDown("Submit") || Input.GetKeyDown(KeyCode.Return)
        			|| rewiredSubmit;
        		// focusedTarget is null only if mainBox has no GamePack.
        		if (submit && focusedTarget != null)
        			SelectItem(focusedTarget, selectionTargetObject);
        	}

        void SetFocus(GamePack targetPack, GameObject targetObject)
        {
            focusedTarget = targetPack;
            selectionTargetObject = targetObject;

    		var cur = cursor.GetComponent<PackBoxCursor>();
    		if (cur != null && targetObject != null) cur.PointAt(targetObject.transform);
        }

    	/// <summary>Shared selection point for navigation, clicks and submit. A pack that is
    	/// not selectable offers its purchase; otherwise the box is handed to the pick flow.</summary>
    	void SelectItem(GamePack gamePack, GameObject targetObject)
        {
            // This guard also covers Pick, which callers can reach from outside the normal input
            // path.
            if (isAnimating || pick.Active) return;

    		// Ownership is checked again at press time, so a pack bought while the screen is open
    		// becomes selectable without a reload.
    		if (ResolvePackPresentation(gamePack.id, PackEntitlements.IsOwned(gamePack.id), BuildFlavors.IsDemo)
    			!= PackPresentation.Selectable)
    		{
    			PackPurchaseFlow.RequestPurchase(gamePack.id);
    			return;
    		}

    		selectionTarget = gamePack;
    		// StartMode reads selectionTarget, and OnPickEnded puts the cursor back on
    		// focusedTarget.
    		focusedTarget = gamePack;                    // Start-event target
    		selectionTargetObject = targetObject;

    		cursor.SetActive(false);

    		pick.Pick(targetObject.transform, gamePack.id);
    	}


    	/// <summary>
    	/// This restores the cursor on the box that was picked, so backing out returns focus to
    	/// where it was.
    	/// </summary>
    	void OnPickEnded()
    	{
    		selectionTarget = null;
    		cursor.SetActive(true);
    		if (focusedTarget != null) SetFocus(focusedTarget, selectionTargetObject);
    	}

    	void StartMode()
        {
            Debug.Log("MainMenuController.StartMode() - Fade out and load Main scene");
    		// selectionTarget must still be set here. OnPickEnded clears it, so ModeChosen has to
    		// fire before Ended.
    		GameManager.SelectedGamePackId = selectionTarget.id;

            // Input stays locked while the scene hands off.
            isAnimating = true;

    		var transitionManager = TransitionManager.EnsureExists();
        	// The numbers 1, 1 and 10 are passed to SceneHandoffSequencer.Begin as they stand.
        	var sequencer = SceneHandoffSequencer.Begin(
        		new TransitionManagerSceneHandoffView(transitionManager,
        			RenraVoScene.MainScene.ToString()), 1f, 1f, 10f, null);

    		LoadingIndicatorMenu.ShowAsync("common.loading");
    		// The sequence runs on the transition manager, so it keeps going after this scene and
    		// this controller are unloaded.
    		transitionManager.StartCoroutine(LoadingIndicatorMenu.RunThenHide(sequencer.Run(), null));
        }
}
