using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Syretec.GameSelection
{
    /// <summary>The back face's menu: the mode's settings and Play. The face is its own world-space canvas, parented
    /// to the opened box while it is shown and laid over the box's back. The mode's art is one whole face, and the
    /// settings column, the title banner and Play sit on it.</summary>
    public sealed class PackBoxBackMenu : MonoBehaviour
    {
        /// <summary>A mode's back art, its ribbon and its face.</summary>
        [Serializable]
        public sealed class Mode
        {
            /// <summary>The box it belongs to.</summary>
            public string packId;

            /// <summary>The box's panel, frame and rim, its window holding the illustration dimmed (build_box_layers.py).</summary>
            [Tooltip("The box's panel, frame and rim, its window holding the illustration dimmed (build_box_layers.py).")]
            public Sprite back;

            /// <summary>The box's title banner without its lettering.</summary>
            [Tooltip("The box's title banner without its lettering.")]
            public Sprite ribbon;

            /// <summary>Where the lid's title sits on its banner, as a share of the ribbon art (x from the left, y
            /// from the top): measured on the lid by GameSelectionBuilder.</summary>
            [Tooltip("Where the lid's title sits on its banner, as a share of the ribbon art (x from the left, y from the top): measured on the lid by GameSelectionBuilder.")]
            public Vector2 titleAt = new Vector2(0.5f, 0.47f);

            /// <summary>Face units per art pixel: the title rig counts in art pixels, as on the lid, and the ribbon
            /// draws its art <see cref="PackBoxBackMenu.ribbonWidth"/> wide.</summary>
            [Tooltip("Face units per art pixel: the title rig counts in art pixels, as on the lid, and the ribbon draws its art Ribbon Width wide.")]
            public float titleScale = 0.25f;
        }

        /// <summary>The face's full size, in face units: the prefab's canvas rect.</summary>
        public const float FaceUnits = 900f;

        /// <summary>The face's edge in world units.</summary>
        public const float BottomFaceSize = 1.948f;

        /// <summary>How far in front of the box the face sits.</summary>
        private const float Standoff = 0.002f;

        /// <summary>How far in front of the ribbon the title sits, in face units.</summary>
        private const float TitleLift = 1f;

        [Header("Face (world-space canvas)")]
        [SerializeField]
        private RectTransform face;
        [SerializeField]
        private Canvas faceCanvas;
        [SerializeField]
        private Image back;
        [SerializeField]
        private RectTransform ribbon;

        /// <summary>The lifted box's title (the lid's PackBoxTitle rig): dressed per box from that box's lid when this
        /// face is shown.</summary>
        [Tooltip("The banner's title: the lid's own title rig (PackBoxTitle), dressed per box from that box's lid.")]
        [SerializeField]
        private PackBoxTitle title;

        [SerializeField]
        private RectTransform page;
        [SerializeField]
        private RectTransform rows;
        [SerializeField]
        private Button play;
        [SerializeField]
        private TMP_Text playLabel;

        [Header("Layout (face units)")]
        [Tooltip("The art's window on the face (its frame's inside): x, y from the face's top-left, width, height.")]
        [SerializeField]
        private Rect window = new Rect(41f, 43f, 814f, 812f);
        [SerializeField]
        private float ribbonWidth = 600f;
        [SerializeField]
        private float pageWidth = 720f;
        [SerializeField]
        private Vector2 pagePadding = new Vector2(48f, 34f);
        [SerializeField]
        private Vector2 playSize = new Vector2(350f, 92f);
        [SerializeField]
        private float ribbonGap = 20f;
        [SerializeField]
        private float playGap = 30f;
        [SerializeField]
        private string sectionKey = "settings.section.gameRules";

        [Header("Rows")]
        [SerializeField]
        private SettingsStepperRow stepperRow;
        [SerializeField]
        private SettingsToggleRow toggleRow;
        [SerializeField]
        private GameObject sectionRule;

        [Header("Prompts (screen overlay)")]
        [SerializeField]
        private CanvasGroup prompts;
        [SerializeField]
        [Min(0f)]
        private float promptFade = 0.16f;

        [Header("Modes")]
        [SerializeField]
        private Mode[] modes = Array.Empty<Mode>();

        private TMP_Text sectionCaps;
        private readonly List<(PackSetting Setting, SettingsRow Row)> built = new List<(PackSetting Setting, SettingsRow Row)>();
        private readonly List<Selectable> order = new List<Selectable>();
        private readonly List<RaycastResult> faceHits = new List<RaycastResult>();
        private Mode mode;
        private float laidOutRows = -1f;
        private float promptsTo;
        private UISelectionAnimator shownDefault;
        private GameObject lastSelected;
        private GraphicRaycaster faceRaycaster;
        private Action playPressed;

        /// <summary>Fired when the back face's Play is pressed.</summary>
        public event Action PlayPressed
        {
            add => playPressed += value;
            remove => playPressed -= value;
        }

        /// <summary>Whether the back face is showing.</summary>
        public bool Shown => face != null && face.gameObject.activeSelf;

        /// <summary>The back face's Play button.</summary>
        public Button Play => play;

        /// <summary>The built rows, in build order.</summary>
        public IReadOnlyList<SettingsRow> Rows => built.ConvertAll(entry => entry.Row);

        /// <summary>The face rect.</summary>
        public RectTransform Face => face;

        private void Awake()
        {
            if (faceCanvas != null)
            {
                faceRaycaster = faceCanvas.GetComponent<GraphicRaycaster>();
            }

            if (play != null)
            {
                play.onClick.AddListener(() => playPressed?.Invoke());
            }

            if (prompts != null)
            {
                prompts.alpha = 0f;
            }

            if (face != null)
            {
                face.gameObject.SetActive(false);
            }
        }

        private void OnEnable() => Localization.OnLocaleChanged += RefreshTexts;
        private void OnDisable() => Localization.OnLocaleChanged -= RefreshTexts;

        private void OnDestroy()
        {
            AddressablePrefabService.Instance.Release("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/PackBoxBackMenu.prefab");
        }

        /// <summary>Parents the face to the box and dresses it for the box's mode: its art, its ribbon, its settings
        /// rows and the lid's title look.</summary>
        public void Show(Transform box, Quaternion restRotation, string packId, Camera eventCamera)
        {
            PackBoxTitle lid = box.GetComponentInChildren<PackBoxTitle>(true);
            lastSelected = null;
            // Null when no entry matches packId; the face then shows no back art and no ribbon,
            // but its rows and Play still build.
            mode = Array.Find(modes, m => m.packId == packId);

            // The face is parented with worldPositionStays false, so its local pose, scale and
            // size below are set fresh on every Show regardless of where it was.
            face.SetParent(box, false);
            // Standoff keeps the face just off the box's back so the two surfaces don't z-fight;
            // the back sits on the box's local -y side.
            face.localPosition = new Vector3(0f, -Standoff, 0f);
            face.localRotation = PackBoxPose.BackCanvasLocalRotation(restRotation);
            // Face units to world units: 1.948 / 900 ≈ 0.00216, so the 900-unit canvas spans
            // exactly the 1.948-unit face edge.
            float scale = BottomFaceSize / FaceUnits;
            face.localScale = new Vector3(scale, scale, scale);
            face.sizeDelta = new Vector2(FaceUnits, FaceUnits);
            faceCanvas.worldCamera = eventCamera;

            back.sprite = mode != null ? mode.back : null;
            back.enabled = back.sprite != null;
            ribbon.GetComponent<Image>().sprite = mode != null ? mode.ribbon : null;
            ribbon.gameObject.SetActive(mode != null && mode.ribbon != null);

            // Rows are built before the title copies the lid's look and before the face is shown;
            // RefreshTexts below fills their text and lays them out.
            BuildRows(PackModeSettings.For(packId));
            if (title != null)
            {
                title.CopyLook(lid);
            }

            // Must come before RefreshTexts, which returns early while the face is inactive.
            face.gameObject.SetActive(true);
            RefreshTexts();
        }

        /// <summary>The banner's title rig.</summary>
        internal PackBoxTitle Title => title;

        /// <summary>Hides the face and parents it back under this menu, where the next Show parents it afresh.</summary>
        public void Hide()
        {
            SetPromptsShown(false);
            ShowDefault(null);
            // Focus is cleared only if it sits inside the face, so a selection elsewhere on screen
            // is left alone; this happens before the face deactivates.
            if (EventSystem.current != null && face != null && EventSystem.current.currentSelectedGameObject != null
                && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(face))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            face.gameObject.SetActive(false);
            // Parenting back under this menu keeps the face from following or being destroyed with
            // a box it no longer belongs to.
            face.SetParent(transform, false);
            lastSelected = null;
        }

        /// <summary>Focuses Play and shows its selection visuals.</summary>
        public void SelectDefault()
        {
            if (EventSystem.current == null || play == null)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(play.gameObject);
            ShowDefault(play.GetComponent<UISelectionAnimator>());
        }

        /// <summary>Keeps focus inside the face - the remembered choice, else Play - while it is open.</summary>
        public void RestoreSelection()
        {
            if (EventSystem.current == null || !Shown)
            {
                return;
            }

            GameObject target = lastSelected != null && lastSelected.activeInHierarchy
                ? lastSelected
                : play != null ? play.gameObject : null;
            if (target != null)
            {
                EventSystem.current.SetSelectedGameObject(target);
            }
        }

        /// <summary>Whether the point is over the face's canvas.</summary>
        public bool IsOverFace(Vector2 screenPosition)
        {
            if (!Shown || faceRaycaster == null || EventSystem.current == null)
            {
                return false;
            }

            faceHits.Clear();
            faceRaycaster.Raycast(new PointerEventData(EventSystem.current) {position = screenPosition}, faceHits);
            return faceHits.Count > 0;
        }

        /// <summary>Whether Play is showing its default selection visuals.</summary>
        public bool ShowsDefault => shownDefault != null;

        private void ShowDefault(UISelectionAnimator choice)
        {
            if (shownDefault != null)
            {
                shownDefault.ShowSelectionVisuals(false);
            }

            shownDefault = choice;
            if (choice != null)
            {
                choice.ShowSelectionVisuals(true);
            }
        }

        /// <summary>Fades the screen overlay's prompts in or out; the face itself stays.</summary>
        public void SetPromptsShown(bool shown)
        {
            promptsTo = shown ? 1f : 0f;
        }

        private void LateUpdate()
        {
            // Rows can change height after their text settles (wrapped captions, notes);
            // laidOutRows starts at -1 so the first shown frame always lays out.
            if (Shown && rows != null && !Mathf.Approximately(rows.rect.height, laidOutRows))
            {
                Layout();
            }
        }

        private void Update()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // Only selections inside the face are remembered, so RestoreSelection never returns
            // focus to a control outside it.
            if (selected != null && face != null && selected.transform.IsChildOf(face))
            {
                lastSelected = selected;
            }

            // Play's default visuals are dropped as soon as focus moves off Play, so they never
            // linger on an unfocused button.
            if (shownDefault != null && selected != shownDefault.gameObject)
            {
                ShowDefault(null);
            }

            if (prompts == null)
            {
                return;
            }

            // Unscaled time keeps the fade running while the game is paused; with promptFade 0.16
            // a full 0 to 1 fade takes 0.16 s, and 0 or less snaps at once.
            float maxStep = promptFade <= 0f ? 1f
                : Time.unscaledDeltaTime / promptFade;
            prompts.alpha = Mathf.MoveTowards(prompts.alpha, promptsTo, maxStep);
        }

        private void BuildRows(IReadOnlyList<PackSetting> settings)
        {
            for (int i = rows.childCount - 1; i >= 0; i--)
            {
                Transform child = rows.GetChild(i);
                // Destroy is deferred to the end of the frame, so each child is detached first;
                // otherwise it would still count in childCount and in the layout rebuilt this
                // frame.
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }

            built.Clear();
            order.Clear();
            // A leading rule heads the column; its caps read the section's key (translated by RefreshTexts).
            sectionCaps = null;
            if (settings.Count > 0 && sectionRule != null)
            {
                GameObject divider = Instantiate(sectionRule, rows);
                divider.name = sectionKey;
                sectionCaps = divider.GetComponentInChildren<TMP_Text>(true);
            }

            foreach (PackSetting setting in settings)
            {
                // Any kind other than Toggle is built as a stepper.
                SettingsRow row = setting.Kind == PackSettingKind.Toggle ? ToggleRow(setting) : StepperRow(setting);
                row.name = setting.LabelKey;
                built.Add((setting, row));
                if (row.PrimarySelectable != null)
                {
                    // Rows without a primary selectable are left out of the navigation chain.
                    order.Add(row.PrimarySelectable);
                }
            }

            // Play is always last in the chain, so Down from the last row reaches it and Up from
            // Play reaches the last row; with no rows Play is the only entry.
            order.Add(play);
            // The page hides when the mode has no settings; Layout then stacks only the ribbon and
            // Play.
            page.gameObject.SetActive(settings.Count > 0);
            WireNavigation(order);
        }

        private SettingsRow StepperRow(PackSetting setting)
        {
            SettingsStepperRow row = Instantiate(stepperRow, rows);
            row.Initialize(setting.LabelKey);
            row.OnStep(direction =>
            {
                setting.Step(direction);
                ShowChoice(setting, row);
                // A new choice can change the value text or the note, and with it the row's
                // height, so the column is laid out again at once.
                Layout();
            });
            return row;
        }

        private SettingsRow ToggleRow(PackSetting setting)
        {
            SettingsToggleRow row = Instantiate(toggleRow, rows);
            row.Initialize(setting.LabelKey);
            row.Toggle.onValueChanged.AddListener(on =>
            {
                // A toggle setting stores off as choice 0 and on as choice 1.
                setting.Choose(on ? 1 : 0);
                ShowChoice(setting, row);
                Layout();
            });
            return row;
        }

        private void ShowChoice(PackSetting setting, SettingsRow row)
        {
            int choice = setting.Current;
            if (row is SettingsStepperRow stepper)
            {
                stepper.SetValue(setting.Text(choice));
            }

            // SetIsOnWithoutNotify avoids firing onValueChanged, which would call Choose and
            // Layout again from inside this refresh.
            if (row is SettingsToggleRow toggle && toggle.Toggle.isOn != (choice == 1))
            {
                toggle.SetIsOnWithoutNotify(choice == 1);
            }

            row.SetNote(setting.NoteKey(choice));
        }

        private void RefreshTexts()
        {
            if (face == null || !face.gameObject.activeSelf)
            {
                return;
            }

            if (playLabel != null)
            {
                playLabel.text = Localization.T("common.play");
            }

            // The leading rule's caps read the column's key - re-read on a locale change, as its rows' captions
            // and notes are.
            if (sectionCaps != null)
            {
                sectionCaps.text = Localization.T(sectionKey);
            }

            foreach (var (setting, row) in built)
            {
                row.RefreshLabel();
                ShowChoice(setting, row);
            }

            Layout();
        }

        private void Layout()
        {
            // The page is first sized to its width so the rows wrap at the right width before
            // their height is measured.
            if (page.gameObject.activeSelf)
            {
                Place(page, 0f, 0f, new Vector2(pageWidth, page.rect.height));
            }

            // Rows are rebuilt, their labels refreshed against the new widths, then rebuilt again
            // so heights reflect the refreshed text.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rows);
            foreach (var (setting, row) in built)
            {
                row.RefreshLabel();
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(rows);

            bool hasRibbon = ribbon.gameObject.activeSelf && mode != null && mode.ribbon != null;
            Vector2 ribbonSize = hasRibbon ? mode.ribbon.rect.size : Vector2.one;
            // The ribbon keeps its art's aspect at ribbonWidth: art 1200 × 300 gives 600 × 300 /
            // 1200 = 150 face units tall.
            float ribbonHeight = hasRibbon ? ribbonWidth * ribbonSize.y / ribbonSize.x : 0f;
            float blockGap = hasRibbon ? ribbonGap : 0f;
            bool pageShown = page.gameObject.activeSelf;
            // Stored so LateUpdate only relays out when the rows' height actually changes.
            laidOutRows = rows.rect.height;
            float pageHeight = pageShown ? laidOutRows + 2f * pagePadding.y : 0f;
            // Stack height: ribbon, gap, page (rows plus top and bottom padding), gap, Play. E.g.
            // 150 + 20 + (400 + 68) + 30 + 92 = 760.
            float blockHeight = ribbonHeight + (pageShown ? blockGap + pageHeight : 0f) + playGap + playSize.y;

            // The block is centred vertically in the window; when taller than the window it starts
            // at the window's top instead of above it. With 760 in 812: 43 + 26 = 69.
            float top = window.y + Mathf.Max(0f, (window.height - blockHeight) / 2f);
            float centerX = window.x + window.width / 2f;
            if (hasRibbon)
            {
                Place(ribbon, centerX, top, new Vector2(ribbonWidth, ribbonHeight));
                // The title's rig sits at its measured spot on the banner, scaled from art pixels to face units.
                if (title != null)
                {
                    Transform titleRig = title.transform.parent;
                    // titleAt is a share of the ribbon, measured from its top-left, while the
                    // rig's x is from the ribbon's centre: titleAt (0.5, 0.47) on a 150-tall
                    // ribbon gives (0, -70.5). The -TitleLift z places the title in front of the
                    // banner.
                    titleRig.localPosition = new Vector3((mode.titleAt.x - 0.5f) * ribbonWidth,
                        -mode.titleAt.y * ribbonHeight, -TitleLift);
                    titleRig.localRotation = Quaternion.identity;
                    // titleScale turns the rig's art-pixel units into face units.
                    titleRig.localScale = Vector3.one * mode.titleScale;
                }

                top += ribbonHeight;
            }

            if (pageShown)
            {
                top += blockGap;
                Place(page, centerX, top, new Vector2(pageWidth, pageHeight));
                top += pageHeight;
            }

            top += playGap;
            Place((RectTransform)play.transform, centerX, top, playSize);
        }

        /// <summary>Anchors a face rect to the face's top-left and places its top-centre at x from the face's left
        /// and the given distance from its top.</summary>
        private static void Place(RectTransform rect, float x, float top, Vector2 size)
        {
            // Anchors and pivot are overwritten each call, so whatever the prefab sets for these
            // rects has no lasting effect.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(x, -top);
        }

        private static void WireNavigation(List<Selectable> controls)
        {
            for (int i = 0; i < controls.Count; i++)
            {
                if (controls[i] == null)
                {
                    continue;
                }

                Navigation nav = controls[i].navigation;
                // Explicit navigation with left and right cleared keeps up/down moving strictly
                // along this list, ignoring automatic neighbours.
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = i > 0 ? controls[i - 1] : null;
                nav.selectOnDown = i < controls.Count - 1 ? controls[i + 1] : null;
                nav.selectOnLeft = null;
                nav.selectOnRight = null;
                controls[i].navigation = nav;
            }
        }
    }

    /// <summary>Fills the cover in once the lifted box reveals: the mode's video plays into the lid's window and
    /// fades its illustration out. Drawn with the lid's shader (<c>Syretec/PackBoxLid</c>).</summary>
    [DisallowMultipleComponent]
    public sealed class PackBoxCover : MonoBehaviour
    {
        /// <summary>The lid: drawn with <c>Syretec/PackBoxLid</c> (its art, the art without its illustration, and the
        /// window the video fills).</summary>
        [Tooltip("The lid: drawn with Syretec/PackBoxLid (its art, the art without its illustration, and the window the video fills).")]
        [SerializeField]
        private Renderer lid;

        /// <summary>The mode's video, under StreamingAssets (scripts/art/game_selection_boxes/make_box_videos.py).</summary>
        [Tooltip("The mode's video, under StreamingAssets (scripts/art/game_selection_boxes/make_box_videos.py).")]
        [SerializeField]
        private string video = "Video/GameSelection/PartyMode.mp4";

        /// <summary>The illustration fades into the video over this long.</summary>
        [Tooltip("The illustration fades into the video over this long.")]
        [SerializeField]
        [Min(0f)]
        private float fadeSeconds = 1.1f;

        private VideoPlayer player;
        private RenderTexture target;
        private MaterialPropertyBlock block;
        private float blend;
        /// <summary>
        /// Infinity holds the video back until Reveal is first called.
        /// </summary>
        private float revealAt = float.PositiveInfinity;
        private bool failed;
        private bool paused;

        /// <summary>How visible the video is on the cover's lid, 0..1.</summary>
        public float Blend => blend;

        /// <summary>Whether the video has shown - or can never show because it failed to load (the box keeps its art).</summary>
        public bool Settled => failed || blend >= 1f;

        /// <summary>The mode's video, relative to StreamingAssets.</summary>
        public string Video => video;

        private void Start()
        {
            block = new MaterialPropertyBlock();
            // Applied before the player exists so the lid starts at blend 0, showing its
            // illustration.
            Apply();
            player = gameObject.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            // URL source, RenderTexture target once prepared, no audio.
            player.source = VideoSource.Url;
            player.url = StreamingVideo.Url(video);
            player.renderMode = VideoRenderMode.RenderTexture;
            player.audioOutputMode = VideoAudioOutputMode.None;
            player.isLooping = true;
            // A dropped frame is skipped.
            player.skipOnDrop = true;
            // Time.time-driven playback pauses with game time scale; the blend below uses scaled
            // time too.
            player.waitForFirstFrame = true;
            player.timeUpdateMode = VideoTimeUpdateMode.GameTime;
            player.prepareCompleted += OnPrepared;
            player.errorReceived += OnError;
            player.Prepare();
        }

        /// <summary>Holds the video back by the given seconds from now.</summary>
        public void Reveal(float delay)
        {
            // Min keeps the earliest requested reveal, so a later call can bring the reveal
            // forward but never push it back.
            revealAt = Mathf.Min(revealAt, Time.time + Mathf.Max(0f, delay));
        }

        /// <summary>Pauses or resumes the video.</summary>
        public void SetPaused(bool paused)
        {
            this.paused = paused;
            if (player == null || !player.isPrepared)
            {
                return;
            }

            if (paused)
            {
                player.Pause();
            }
            else if (blend > 0f || Time.time >= revealAt)
            {
                player.Play();
            }
        }

        private void OnPrepared(VideoPlayer source)
        {
            // The texture is made only once prepared, when the video's width and height are known.
            Vector2Int size = StreamingVideo.RenderSize(source.width, source.height);
            target = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = name + " cover video",
                wrapMode = TextureWrapMode.Clamp,
            };
            target.Create();
            source.targetTexture = target;
            // Pushes the new texture to the lid; the blend is unchanged, so nothing shows until
            // the fade starts.
            Apply();
        }

        private void OnError(VideoPlayer source, string message)
        {
            // Once failed, Update stops and the blend stays where it is; Settled then reports true
            // so callers stop waiting.
            failed = true;
            Debug.LogWarning($"[PackBoxCover] {name}: the video {video} did not load ({message}); the box keeps its art.");
        }

        private void Update()
        {
            if (paused || failed || player == null || !player.isPrepared || Time.time < revealAt)
            {
                return;
            }

            // Started only once, before any fade; after that looping keeps it going and pausing
            // goes through SetPaused.
            if (!player.isPlaying && blend <= 0f)
            {
                player.Play();
            }

            // The fade waits for the first decoded frame, so the lid never blends toward an empty
            // texture.
            if (player.frame < 1 || blend >= 1f)
            {
                return;
            }

            // With fadeSeconds 1.1 and 60 fps each frame adds about 0.015; at 0 or less the video
            // appears at once.
            blend = fadeSeconds <= 0f ? 1f : Mathf.Min(1f, blend + Time.deltaTime / fadeSeconds);
            Apply();
        }

        private void Apply()
        {
            if (lid == null || block == null)
            {
                return;
            }

            // The existing block is read back first so other properties set on the lid are kept.
            lid.GetPropertyBlock(block);
            if (target != null)
            {
                block.SetTexture(VideoMapId, target);
            }

            // SmoothStep eases the linear blend at both ends of the fade.
            block.SetFloat(VideoBlendId, Mathf.SmoothStep(0f, 1f, blend));
            lid.SetPropertyBlock(block);
        }

        private void OnDestroy()
        {
            if (player != null)
            {
                // Handlers are removed before Stop so no late callback reaches a destroyed cover.
                player.prepareCompleted -= OnPrepared;
                player.errorReceived -= OnError;
                player.Stop();
            }

            if (target != null)
            {
                // A RenderTexture is not freed with the component, so its GPU memory is released
                // and the asset destroyed here.
                target.Release();
                Destroy(target);
            }
        }

        private static readonly int VideoMapId = Shader.PropertyToID("_VideoMap");
        private static readonly int VideoBlendId = Shader.PropertyToID("_VideoBlend");
    }
}
