/*
 * Base behaviour for a settings tab that builds its rows and section rules at run time into one
 * container. Subclasses call CreateSection and then CreateRow, so each row joins the last section
 * made and, if it has a primary selectable, the navigation order. On enable, all rows are reset to
 * visible and interactable, the subclass restricts them for the current game state, and vertical
 * navigation is rewired, which also hides section rules whose rows are all hidden. While the tab
 * is enabled, locale changes relabel rows and section captions.
 */
using System.Collections.Generic;
using System.Linq;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMenuTab : MonoBehaviour
{
    [SerializeField]
    protected SettingsMenu settingsMenu;

    [Header("Dynamic Row Container")]
    [SerializeField]
    protected Transform rowContainer;

    private readonly List<SettingsRow> _trackedRows = new List<SettingsRow>();
    private readonly List<Selectable> _navigationOrder = new List<Selectable>();
    private readonly List<Section> _sections = new List<Section>();
    private Selectable _navigationUpTarget;

    /// <summary>
    /// Linear search of the tracked rows that returns the first match for the key, skipping
    /// destroyed rows, or null.
    /// </summary>
    public SettingsRow FindRow(string localizationKey)
    {
        foreach (SettingsRow row in _trackedRows)
        {
            if (row != null && row.LocalizationKey == localizationKey)
                return row;
        }
        return null;
    }

    /// <summary>
    /// Returns the key of the first section holding the row, or null for a row created before any
    /// section.
    /// </summary>
    public string SectionOf(SettingsRow row)
    {
        foreach (Section section in _sections)
        {
            if (section.Rows.Contains(row))
                return section.Key;
        }
        return null;
    }

    /// <summary>
    /// A section counts as shown when its rule object is active, which RefreshSections keeps in
    /// step with its rows.
    /// </summary>
    public IReadOnlyList<string> ShownSectionKeys()
    {
        List<string> keys = new List<string>();
        foreach (Section section in _sections)
        {
            if (section.Rule != null && section.Rule.activeSelf)
                keys.Add(section.Key);
        }
        return keys;
    }

    public virtual string CardNote => null;

    public virtual string CardNoteCaption => null;

    /// <summary>
    /// Without a SettingsRowScroller above the container, every shown section counts as in view;
    /// with one, a section counts when its rule or any of its rows is among the scroller's visible
    /// rows.
    /// </summary>
    public IReadOnlyCollection<string> SectionsInView()
    {
        List<string> keys = new List<string>();
        SettingsRowScroller scroller = rowContainer != null ? rowContainer.GetComponentInParent<SettingsRowScroller>() : null;
        HashSet<RectTransform> drawn = scroller != null ? new HashSet<RectTransform>(scroller.VisibleRows()) : null;
        foreach (Section section in _sections)
        {
            if (section.Rule == null || !section.Rule.activeSelf)
                continue;
            if (drawn == null || drawn.Contains((RectTransform)section.Rule.transform) || section.Rows.Exists(row => row != null && drawn.Contains((RectTransform)row.transform)))
                keys.Add(section.Key);
        }
        return keys;
    }

    /// <summary>
    /// Prefers the scroller's visible rows plus its cues; with no scroller, falls back to every
    /// active direct child of the container, in hierarchy order.
    /// </summary>
    public virtual IEnumerable<RectTransform> EntranceParts()
    {
        if (rowContainer == null)
            return new List<RectTransform>();

        SettingsRowScroller scroller = rowContainer.GetComponentInParent<SettingsRowScroller>();
        if (scroller != null)
        {
            List<RectTransform> parts = scroller.VisibleRows();
            parts.AddRange(scroller.Cues());
            return parts;
        }

        List<RectTransform> direct = new List<RectTransform>();
        foreach (RectTransform child in rowContainer)
        {
            if (child.gameObject.activeSelf)
                direct.Add(child);
        }
        return direct;
    }

    protected virtual void Awake() { }

    protected virtual void Start() { }

    protected virtual void Update() { }

    protected virtual void OnEnable()
    {
        ApplyGameStateRestrictions();
        Localization.OnLocaleChanged += RefreshAllRowLabels;
    }

    protected virtual void OnDisable()
    {
        Localization.OnLocaleChanged -= RefreshAllRowLabels;
    }

    protected T CreateRow<T>(T prefab, string localizationKey) where T : SettingsRow
    {
        T row = Instantiate(prefab, rowContainer);
        row.name = localizationKey;
        row.Initialize(localizationKey);
        _trackedRows.Add(row);
        // A row made before the first CreateSection belongs to no section, so SectionOf returns
        // null for it and RefreshSections ignores it.
        if (_sections.Count > 0)
            _sections[_sections.Count - 1].Rows.Add(row);
        Selectable selectable = row.PrimarySelectable;
        if (selectable != null)
            _navigationOrder.Add(selectable);
        return row;
    }

    protected void CreateSection(string localizationKey)
    {
        GameObject rule = Instantiate(settingsMenu.SectionRulePrefab, rowContainer);
        rule.name = localizationKey;
        Section section = new Section { Rule = rule, Key = localizationKey, Caps = rule.GetComponentInChildren<TMP_Text>(true) };
        if (section.Caps != null)
            section.Caps.text = Localization.T(localizationKey);
        _sections.Add(section);
    }

    private void RefreshAllRowLabels()
    {
        foreach (SettingsRow row in _trackedRows)
        {
            if (row != null)
                row.RefreshLabel();
        }
        foreach (Section section in _sections)
        {
            if (section.Caps != null)
                section.Caps.text = Localization.T(section.Key);
        }
    }

    protected void AddToNavigationOrder(Selectable selectable)
    {
        if (selectable != null)
            _navigationOrder.Add(selectable);
    }

    public void SetNavigationUpTarget(Selectable target) => _navigationUpTarget = target;

    protected void WireVerticalNavigation()
    {
        List<Selectable> reachable = new List<Selectable>();
        foreach (Selectable selectable in _navigationOrder)
        {
            if (selectable != null && selectable.gameObject.activeInHierarchy && selectable.interactable)
                reachable.Add(selectable);
        }

        // Example: with reachable A, B, C, A's up goes to the target given to
        // SetNavigationUpTarget and C's down is null, so navigation stops at the last row;
        // inactive or non-interactable selectables are skipped and never linked.
        for (int i = 0; i < reachable.Count; i++)
        {
            Navigation navigation = reachable[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = (i > 0) ? reachable[i - 1] : _navigationUpTarget;
            navigation.selectOnDown = (i < reachable.Count - 1) ? reachable[i + 1] : null;
            reachable[i].navigation = navigation;
        }

        RefreshSections();
    }

    private void RefreshSections()
    {
        foreach (Section section in _sections)
        {
            // A section's rule shows only while at least one of its rows is itself active, and
            // SetActive is called only when that changes.
            bool any = section.Rows.Exists(row => row != null && row.gameObject.activeSelf);
            if (section.Rule != null && section.Rule.activeSelf != any)
                section.Rule.SetActive(any);
        }
    }

    protected GameState? GetCurrentGameState()
    {
        if (settingsMenu == null || settingsMenu.settingsMenuHandler == null)
            return null;
        // A game state is found only when the menu's handler is a GameUIManager with a game
        // manager; otherwise null is returned and only the reset applies.
        GameUIManager gameUIManager = settingsMenu.settingsMenuHandler as GameUIManager;
        if (gameUIManager != null && gameUIManager.gameManager != null)
            return gameUIManager.gameManager.currentState;
        return null;
    }

    public void ApplyGameStateRestrictions()
    {
        foreach (SettingsRow row in _trackedRows)
        {
            if (row != null)
            {
                // Everything is reset first so restrictions from an earlier state do not carry
                // over, and the override only has to turn off what the new state forbids.
                row.SetVisible(true);
                row.SetInteractable(true);
            }
        }

        GameState? currentState = GetCurrentGameState();
        if (currentState.HasValue)
            ApplyGameStateRestrictions(currentState.Value);

        WireVerticalNavigation();
    }

    protected virtual void ApplyGameStateRestrictions(GameState state) { }

    public virtual GameObject GetDefaultEventSystemSelectedGameObject()
    {
        // Returns the first reachable selectable in creation order, the same one
        // WireVerticalNavigation puts at the top.
        foreach (Selectable selectable in _navigationOrder)
        {
            if (selectable != null && selectable.gameObject.activeInHierarchy && selectable.interactable)
                return selectable.gameObject;
        }
        return null;
    }

    private sealed class Section
    {
        public GameObject Rule;
        public TMP_Text Caps;
        public string Key;
        public readonly List<SettingsRow> Rows = new List<SettingsRow>();
    }
}
