/*
 * Runs the tabbed settings menu, where each Tab value indexes both the strip buttons in tabs and
 * the pages in orderedTabMenus, so both must follow the enum's order. Showing the menu covers the
 * player grid once, subscribes to locale changes, relabels the tabs and filters them by game
 * state, then re-enters the active tab. Hiding undoes the cover and the subscription, interrupts
 * speech and saves the settings. Every tab change in this class goes through SwitchTab, which
 * activates one page, selects its default control, marks the strip, rewires explicit navigation
 * and plays the entrance motion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SettingsMenu : MenuPanelController
{
	/// <summary>
	/// The numeric values double as array indices, so reordering members changes which button and
	/// page each tab uses.
	/// </summary>
	public enum Tab
	{
		Gameplay,
		AudioVideo,
		Account
	}

	/// <summary>
	/// Held as a MonoBehaviour and cast with as, so a component that does not implement
	/// ISettingsMenuHandler leaves settingsMenuHandler null and every handler call below does
	/// nothing.
	/// </summary>
	[SerializeField]
	private MonoBehaviour settingsMenuHandlerMonoBehaviour;

	[Header("Tabs")]
	[Tooltip("The strip's fabric tabs, in Tab order (each a Button with HostTab).")]
	[SerializeField]
	private HostTab[] tabs = Array.Empty<HostTab>();

	[SerializeField]
	private List<SettingsMenuTab> orderedTabMenus;

	[Header("Row Prefabs (shared across all tabs)")]
	[SerializeField]
	private SettingsStepperRow stepperRowPrefab;

	[SerializeField]
	private SettingsSliderRow sliderRowPrefab;

	[SerializeField]
	private SettingsToggleRow toggleRowPrefab;

	[SerializeField]
	private SettingsDropdownRow dropdownRowPrefab;

	[SerializeField]
	private SettingsTextRow textRowPrefab;

	[SerializeField]
	private SettingsButtonRow buttonRowPrefab;

    [Tooltip("A row that is a muted, wrapping sentence leading somewhere (the OS voice settings).")]
    [SerializeField]
	private SettingsButtonRow linkRowPrefab;

	[Tooltip("The kit's section rule (her gold star and small caps).")]
	[SerializeField]
	private GameObject sectionRulePrefab;

	[Header("Book")]
	[SerializeField]
	private SettingsSideCard sideCard;

	[SerializeField]
	private SettingsPageMotion pageMotion;

	[Tooltip("The brooch on the book's edge: the mouse's way out.")]
	[SerializeField]
	private Button closeButton;

	private readonly SettingsMenuCover _cover = new SettingsMenuCover();

	// The tabs shown while a run is under way.
	private static readonly HashSet<Tab> InGameTabs = new HashSet<Tab> { Tab.Gameplay, Tab.AudioVideo };

	private Tab _activeTab = Tab.Gameplay;

	public ISettingsMenuHandler settingsMenuHandler => settingsMenuHandlerMonoBehaviour as ISettingsMenuHandler;

	public void SetMenuHandlerForRuntime(MonoBehaviour handler)
	{
		settingsMenuHandlerMonoBehaviour = handler;
	}

	public SettingsStepperRow StepperRowPrefab => stepperRowPrefab;

	public SettingsSliderRow SliderRowPrefab => sliderRowPrefab;

	public SettingsToggleRow ToggleRowPrefab => toggleRowPrefab;

	public SettingsDropdownRow DropdownRowPrefab => dropdownRowPrefab;

	public SettingsTextRow TextRowPrefab => textRowPrefab;

	public SettingsButtonRow ButtonRowPrefab => buttonRowPrefab;

	public SettingsButtonRow LinkRowPrefab => linkRowPrefab;

	public GameObject SectionRulePrefab => sectionRulePrefab;

	public Tab ActiveTab => _activeTab;

	public override void Awake()
	{
		base.Awake();

		// Only indices present in both arrays are wired, so an extra button or page is skipped.
		for (int i = 0; i < tabs.Length && i < orderedTabMenus.Count; i++)
		{
			// A per-iteration copy, so each listener switches to its own tab rather than reading
			// the loop counter after the loop ends.
			Tab tab = (Tab)i;
			TabButton(i).onClick.AddListener(() => SwitchTab(tab));
			orderedTabMenus[i]?.SetNavigationUpTarget(TabButton(i));
		}

		// The brooch closes the book like the close cue does.
		if (closeButton != null)
		{
			closeButton.onClick.AddListener(DoneButtonPressed);
		}
	}

	public override void ShowMenu(float delayToFadeIn, float fadeInTime)
	{
		// Read before the base call, so the cover is applied only on the hidden-to-shown
		// transition and not on a repeated show.
		bool wasHidden = !showingMenu;
		base.ShowMenu(delayToFadeIn, fadeInTime);
		if (wasHidden)
		{
			_cover.Cover(this, (settingsMenuHandler as GameUIManager)?.PlayerGridUI);
		}

		// Removing before adding keeps repeated shows from stacking a second locale handler.
		Localization.OnLocaleChanged -= RefreshTabLabels;
		Localization.OnLocaleChanged += RefreshTabLabels;
		RefreshTabLabels();
		RefreshTabVisibility();
		// Usually the same tab as before, so shifting is false and direction is 0, which makes
		// PlayPageIn treat it as a fresh entry with the side card.
		SwitchTab(_activeTab);
	}

	public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0, bool forceHidingEvenIfShowingMenuFalse = false)
	{
		base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);
		// Unsubscribed here because ShowMenu subscribes on every show.
		Localization.OnLocaleChanged -= RefreshTabLabels;
		_cover.Uncover();
		if (TextSpeaker.Instance != null)
		{
			TextSpeaker.Instance.InterruptCurrentSpeech();
		}

		GameSettings.Save();
	}

	public void SwitchTab(Tab tab)
	{
		int tabPageIndex = (int)tab;
		// An index with no page falls back to the first tab (Gameplay) instead of failing.
		if (tabPageIndex < 0 || tabPageIndex >= orderedTabMenus.Count)
		{
			Debug.LogWarning($"SettingsMenu: Requested tab {tab} (index {tabPageIndex}) not available. Clamping to 0.");
			tabPageIndex = (int)(tab = 0);
		}

		// No motion direction and no sound while the menu is closed or the tab is unchanged.
		bool shifting = tab != _activeTab && showingMenu;
		// From Gameplay (0) to Account (2) gives Sign(2) = 1; from Account back to Gameplay gives
		// -1.
		int direction = shifting ? System.Math.Sign(tabPageIndex - (int)_activeTab) : 0;
		_activeTab = tab;
		SettingsMenuTab activePage = null;
		for (int i = 0; i < orderedTabMenus.Count; i++)
		{
			SettingsMenuTab page = orderedTabMenus[i];
			if (page == null) { continue; }

			page.gameObject.SetActive(i == tabPageIndex);
			if (i == tabPageIndex) { activePage = page; }
		}

		if (sideCard != null) { sideCard.gameObject.SetActive(activePage != null); }

		if (activePage != null)
		{
			// Runs after _activeTab is updated so the selection lands on the new page.
			GameUIManager.SetEventSystemSelectedGameObject(activePage.GetDefaultEventSystemSelectedGameObject());
		}

		for (int i = 0; i < tabs.Length; i++)
		{
			if (tabs[i] != null)
			{
				tabs[i].SetActive(i == tabPageIndex);
			}
		}

		// The strip's neighbours, both directions, plus the wire down into the active page.
		WireTabStripNavigation();
		PlayPageIn(activePage, direction);

		// A tab shift while the book is open sounds a card flick.
		if (shifting)
		{
			SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey());
		}
	}

	/// <summary>
	/// Plays the page's entrance while the book is open, in the shift's direction. On a fresh entry (no
	/// direction) the side card is refreshed first and enters together with the page.
	/// </summary>
	void PlayPageIn(SettingsMenuTab page, int direction)
	{
		if (pageMotion == null || page == null || !showingMenu)
		{
			return;
		}

		// Forces layout first so the entrance motion reads settled rect positions.
		Canvas.ForceUpdateCanvases();
		List<RectTransform> parts = new List<RectTransform>(page.EntranceParts());
		if (direction == 0 && sideCard != null && sideCard.gameObject.activeSelf)
		{
			sideCard.RefreshNow();
			Canvas.ForceUpdateCanvases();
			// Inserted at the front so the side card leads the page's parts, after its own refresh
			// and relayout.
			parts.Insert(0, sideCard.Contents);
		}

		pageMotion.PlayIn(parts, direction);
	}

	public void CycleTabRight()
	{
		CycleTab(1);
	}

	public void CycleTabLeft()
	{
		CycleTab(-1);
	}

	// Steps through the tab slots from the current one, wrapping, and switches to the first visible tab.
	private void CycleTab(int step)
	{
		int tabCount = tabs.Length;
		if (tabCount == 0)
		{
			return;
		}

		int current = (int)_activeTab;
		// Starts at offset 1 and stops before tabCount, so the current tab is never chosen; if no
		// other tab is visible nothing changes.
		for (int offset = 1; offset < tabCount; offset++)
		{
			// The extra + tabCount keeps a negative remainder in range: from index 0 with step -1
			// and 3 tabs, ((0 - 1) % 3 + 3) % 3 = 2.
			int index = ((current + step * offset) % tabCount + tabCount) % tabCount;
			if (IsTabVisible(index))
			{
				SwitchTab((Tab)index);
				return;
			}
		}
	}

	public void TryCycleTabRightWhenOpen()
	{
		if (!showingMenu)
		{
			return;
		}

		CycleTabRight();
	}

	public void TryCycleTabLeftWhenOpen()
	{
		if (!showingMenu)
		{
			return;
		}

		CycleTabLeft();
	}

	// The gamepad's Back and Start close the book.
	public void TryCloseOnGamepadBackOrStartWhenOpen()
	{
		if (!showingMenu)
		{
			return;
		}

		settingsMenuHandler?.SettingsButtonPressed();
	}

	// The tab whose strip button is the given control; null for any other control.
	public Tab? TabOf(GameObject control)
	{
		if (control == null)
		{
			return null;
		}

		for (int i = 0; i < tabs.Length; i++)
		{
			if (tabs[i] != null && tabs[i].gameObject == control)
			{
				return (Tab)i;
			}
		}

		return null;
	}

	private Button TabButton(int index)
	{
		return tabs[index] == null ? null : tabs[index].GetComponent<Button>();
	}

	// A tab's page, or null when there is none.
	public SettingsMenuTab PageOf(Tab tab)
	{
		int index = (int)tab;
		return orderedTabMenus == null || index < 0 || index >= orderedTabMenus.Count ? null : orderedTabMenus[index];
	}

	/// <summary>
	/// Wires the visible tabs to their neighbours, both directions and wrapping, with nothing above them and
	/// the active page's default selection below them.
	/// </summary>
	private void WireTabStripNavigation()
	{
		List<Button> visible = new List<Button>();
		for (int index = 0; index < tabs.Length; index++)
		{
			if (IsTabVisible(index))
			{
				visible.Add(TabButton(index));
			}
		}

		if (visible.Count == 0)
		{
			return;
		}

		GameObject defaultView = GetActiveTabDefaultSelectedGameObject();
		Selectable viewDefault = defaultView != null ? defaultView.GetComponent<Selectable>() : null;
		for (int i = 0; i < visible.Count; i++)
		{
			Navigation nav = visible[i].navigation;
			nav.mode = Navigation.Mode.Explicit;
			// With only Gameplay and AudioVideo visible, each one's left and right both lead to
			// the other; with a single visible tab, both lead to itself.
			nav.selectOnLeft = visible[(i - 1 + visible.Count) % visible.Count];
			nav.selectOnRight = visible[(i + 1) % visible.Count];
			nav.selectOnUp = null;
			// Null when the page's default object has no Selectable, leaving down with no target.
			nav.selectOnDown = viewDefault;
			visible[i].navigation = nav;
		}
	}

	private bool IsTabVisible(int tabIndex)
	{
		return tabIndex >= 0 && tabIndex < tabs.Length && tabs[tabIndex] != null && tabs[tabIndex].gameObject.activeSelf;
	}

	public override GameObject GetDefaultEventSystemSelectedGameObject()
	{
		return GetActiveTabDefaultSelectedGameObject();
	}

	public GameObject GetActiveTabDefaultSelectedGameObject()
	{
		int activePageIndex = (int)_activeTab;
		if (orderedTabMenus == null || activePageIndex < 0 || activePageIndex >= orderedTabMenus.Count)
		{
			return null;
		}

		SettingsMenuTab page = orderedTabMenus[activePageIndex];
		return page == null ? null : page.GetDefaultEventSystemSelectedGameObject();
	}

	private GameState? GetCurrentGameState()
	{
		// Null unless the handler is a GameUIManager with a game manager, which makes every tab
		// show.
		return settingsMenuHandler is GameUIManager gameUIManager && gameUIManager.gameManager != null ? (GameState?)gameUIManager.gameManager.currentState : null;
	}

	private void RefreshTabVisibility()
	{
		GameState? currentGameState = GetCurrentGameState();
		// Outside the title and the lobby only the in-game tabs show; with no known game state every tab shows.
		bool shouldHideAccountTab = currentGameState.HasValue && currentGameState.Value != GameState.PreGame && currentGameState.Value != GameState.Lobby;
		for (int i = 0; i < tabs.Length; i++)
		{
			if (tabs[i] == null)
			{
				continue;
			}

			// With three tabs only Account is outside InGameTabs, so it is the only one hidden
			// during a run.
			bool shouldShowTab = !shouldHideAccountTab || InGameTabs.Contains((Tab)i);
			tabs[i].gameObject.SetActive(shouldShowTab);
		}

		// Falls back to Gameplay when the active tab was just hidden, for example Account after a
		// run starts.
		if (!IsTabVisible((int)_activeTab))
		{
			SwitchTab(Tab.Gameplay);
		}
	}

	private void RefreshTabLabels()
	{
		for (int i = 0; i < tabs.Length; i++)
		{
			// The fabric tab's kit-built label (the prefab's HostUiText) takes the name.
			HostUiText label = tabs[i] != null ? tabs[i].GetComponentInChildren<HostUiText>(true) : null;
			// The true argument also finds labels on inactive children, so hidden tabs are
			// relabelled too.
			if (label != null) label.GetComponent<TMP_Text>().text = Localization.T(SettingsRowInfo.TabKey((Tab)i));
		}
	}

	public void DoneButtonPressed()
	{
		// The close brooch and this call both go through the handler's SettingsButtonPressed, the
		// same call the gamepad's Back and Start make.
		settingsMenuHandler?.SettingsButtonPressed();
	}
}
