using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using Rewired;

namespace Syretec.GameSelection
{
    /// <summary>
    /// Picking a pack box: the chosen box is held up to the player, then its
    /// prompts and the back menu come up. Play ends in the chosen mode; Cancel
    /// puts the box back and the choice returns.
    /// </summary>
    public sealed class PackBoxPickFlow : IDisposable
    {
        /// <summary>
        /// Raised once Play is pressed, or when there is no menu and the pick is not being backed
        /// out; the phase stays Starting after that.
        /// </summary>
        public event Action ModeChosen;
        /// <summary>
        /// Raised once the pick has fully ended and the box is back; Active is already false when
        /// it fires.
        /// </summary>
        public event Action Ended;

        public PackBoxBackMenu Menu => menu;
        /// <summary>True from the pick until the box is back in place.</summary>
        public bool Active => phase != Phase.None;

        /// <summary>True while the prompts are up and keys go to the menu.</summary>
        public bool ShowingBack => phase == Phase.ShowingBack && menu != null && menu.Shown;

        public PackBoxPickFlow(MonoBehaviour host, PackBoxPresenter presenter,
            Camera eventCamera)
        {
            this.host = host;
            this.presenter = presenter;
            this.eventCamera = eventCamera;
        }

        /// <summary>
        /// Hooks input and begins loading the menu. Dispose undoes the hooks and must be called
        /// with the same handler instance still alive.
        /// </summary>
        public void Start()
        {
            if (RewiredInputHandler.Instance != null)
            {
                RewiredInputHandler.Instance.OnUICancelButtonDown += Back;
                RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected += OnNavigationWithNothingSelected;
            }
            // The task is not awaited; ShowBack waits on menuSettled for it to finish.
            LoadMenu();
        }

        public void Dispose()
        {
            if (RewiredInputHandler.Instance != null)
            {
                RewiredInputHandler.Instance.OnUICancelButtonDown -= Back;
                RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected -= OnNavigationWithNothingSelected;
            }
            if (menu != null)
                menu.PlayPressed -= OnPlayPressed;
        }

        /// <summary>
        /// Starts the pick: the box is held up and, once it is, its prompts are shown.
        /// </summary>
        public void Pick(Transform box, string packId)
        {
            // A second pick while one is running, returning, or starting is ignored.
            if (phase != Phase.None)
                return;
            this.box = box;
            cover = box.GetComponent<PackBoxCover>();
            this.packId = packId;
            phase = Phase.Lifting;
            backPending = false;
            // While a box is held, the tvOS remote's exit does not go to the home screen; EndPick
            // turns that back on.
            TvOSRemotePolicy.SetExitToHome(false);
            host.StartCoroutine(ShowBack());
        }

        /// <summary>Cancel: the back goes away, the box goes back, and the choice returns.</summary>
        public void Back()
        {
            // Cancel during the lift is queued and not applied at once, because PutBack would run
            // against a presenter that is still animating.
            if (phase == Phase.Lifting)
            {
                // the box is still being held up — undo it as soon as it is
                backPending = true;
                return;
            }
            // During PuttingBack or Starting, Cancel does nothing.
            if (phase == Phase.ShowingBack)
                host.StartCoroutine(PutBack());
        }

        /// <summary>
        /// Escape / Backspace backs out like Cancel; a screen tap or a click outside the menu faces
        /// backs out too.
        /// </summary>
        public void Tick()
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
                Back();
            // A press outside the menu's faces counts as a cancel. The test goes through
            // ShowingBack, so it can only fire after the lift has finished.
            if (ShowingBack && TryPress(out Vector2 press) && !menu.IsOverFace(press))
                host.StartCoroutine(PutBack());
        }

        /// <summary>a fresh screen press this frame — a touch's first or the left mouse's, never on a television</summary>
        internal static bool TryPress(out Vector2 position)
        {
            position = default;
            // Television remotes can produce touch-like input, so screen presses are never read
            // there.
            if (PlatformCapabilities.Current.IsTelevision)
                return false;
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                // Indirect touches are trackpad-style input and are not screen taps, so they are
                // skipped.
                if (touch.phase == TouchPhase.Began && touch.type != TouchType.Indirect)
                {
                    position = touch.position;
                    return true;
                }
            }
            // When no touch began this frame, the mouse is used, so the position is filled in even
            // when false is returned.
            position = Input.mousePosition;
            return Input.GetMouseButtonDown(0);
        }

        async Task LoadMenu()
        {
            PackBoxBackMenu instantiated = await AddressablePrefabService.Instance.InstantiateAsync<PackBoxBackMenu>(MenuAddress, null);
            // A destroyed host compares equal to null under Unity's rules, so this also catches a
            // torn-down screen.
            if (host == null)  // the screen tore down while the menu was still loading
            {
                if (instantiated != null)
                    UnityEngine.Object.Destroy(instantiated.gameObject);
                return;
            }
            if (instantiated != null)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(instantiated.gameObject, host.gameObject.scene);
            menu = instantiated;
            // This is set whether or not the load worked, so ShowBack never waits forever.
            menuSettled = true;
            if (menu != null)
                menu.PlayPressed += OnPlayPressed;
            else
                AddressablePrefabService.Instance.Release(MenuAddress);
        }

        IEnumerator ShowBack()
        {
            while (!menuSettled)
                yield return null;
            // menuSettled is true here, so a null menu means the load failed, not that it is still
            // loading.
            if (menu == null)
            {
                // the prefab failed to load: no panel, but the pick still ends or the mode is still chosen
                if (backPending) EndPick(); else ChooseMode();
                yield break;
            }
            // Shown with the box's rotation at rest, before the lift changes it.
            menu.Show(box, box.rotation, packId, eventCamera);
            yield return presenter.Present(box);  // the hold-up: lift to eye level, turn the front over
            if (cover != null)
                cover.SetPaused(true);  // held up: its cover stands still
            menu.SetPromptsShown(true);
            menu.SelectDefault();
            // The phase changes only once the prompts and selection are ready, so the Play and tap
            // handlers cannot act on a half-shown back.
            phase = Phase.ShowingBack;
            if (backPending)
                host.StartCoroutine(PutBack());
        }

        /// <summary>
        /// Closes the back menu and puts the box back in its place.
        /// </summary>
        IEnumerator PutBack()
        {
            // The phase is set first so that a second Back or tap during the return does nothing.
            phase = Phase.PuttingBack;
            backPending = false;
            menu.SetPromptsShown(false);
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
            if (cover != null)
                cover.SetPaused(false);
            yield return presenter.Return();
            // Hidden only after the return animation, since the menu's canvas travels with the
            // box.
            menu.Hide();
            EndPick();
        }

        void EndPick()
        {
            phase = Phase.None;
            backPending = false;
            box = null;
            cover = null;
            TvOSRemotePolicy.SetExitToHome(true);
            Ended?.Invoke();
        }

        void OnPlayPressed()
        {
            if (phase != Phase.ShowingBack)
                return;
            menu.SetPromptsShown(false);
            ChooseMode();
        }

        void ChooseMode()
        {
            phase = Phase.Starting;
            ModeChosen?.Invoke();
        }

        void OnNavigationWithNothingSelected()
        {
            if (ShowingBack)
                menu.RestoreSelection();
        }

        enum Phase
        {
            None,
            Lifting,      // the hold-up is playing; Cancel waits for it
            ShowingBack,
            PuttingBack,  // the box is being put back
            Starting,
        }

        const string MenuAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/PackBoxBackMenu.prefab";

        readonly MonoBehaviour host;
        readonly PackBoxPresenter presenter;
        readonly Camera eventCamera;

        PackBoxBackMenu menu;
        bool menuSettled;
        Phase phase;
        bool backPending;
        Transform box;
        PackBoxCover cover;
        string packId;
    }
}
