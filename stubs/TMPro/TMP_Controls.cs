// Stand-in for TextMeshPro's (TMPro) controls: TMP_Dropdown and TMP_InputField, keeping their options, value and text and firing their events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A pick list: keeps its options and value, shows the chosen option's text in its caption; opens and closes its list.</summary>
    public partial class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public partial class OptionData
        {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
        }

        [Serializable]
        public partial class OptionDataList
        {
            [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [Serializable]
        public partial class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private RectTransform m_Template;
        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private Image m_CaptionImage;
        [SerializeField] private TMP_Text m_ItemText;
        [SerializeField] private Image m_ItemImage;
        [SerializeField] private int m_Value;
        [SerializeField] private OptionDataList m_Options = new OptionDataList();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        private bool m_Expanded;

        public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get => m_CaptionImage; set { m_CaptionImage = value; RefreshShownValue(); } }
        public TMP_Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public Image itemImage { get => m_ItemImage; set => m_ItemImage = value; }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool IsExpanded => m_Expanded;

        public int value { get => m_Value; set => SetValue(value, true); }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        private void SetValue(int input, bool sendCallback)
        {
            if (input == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            var data = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
            if (m_CaptionText != null) m_CaptionText.text = data != null && data.text != null ? data.text : string.Empty;
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
        }

        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (var s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        private GameObject m_Dropdown;

        /// <summary>
        /// Opens the list: a copy of the template named "Dropdown List" under this object, with one item (a copy of the
        /// template's Toggle) per option, the current one on and selected. Picking an item sets the value and closes it.
        /// </summary>
        public void Show()
        {
            // Only the template copy and its items are built. TextMeshPro also adds a full-screen
            // blocker that closes the list on an outside click; without it, the list stays open
            // until an item is picked, Cancel arrives or the object is disabled.
            if (!IsActive() || !IsInteractable() || m_Expanded) return;
            m_Expanded = true;
            if (m_Template == null) return;
            m_Dropdown = Instantiate(m_Template.gameObject, transform, false);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            var prototype = m_Dropdown.GetComponentInChildren<Toggle>(true);
            if (prototype == null) return;
            var itemParent = prototype.transform.parent;
            Toggle current = null;
            for (int i = 0; i < options.Count; i++)
            {
                var itemObject = Instantiate(prototype.gameObject, itemParent, false);
                itemObject.name = "Item " + i + ": " + (options[i].text ?? string.Empty);
                itemObject.SetActive(true);
                var item = itemObject.GetComponent<Toggle>();
                var label = itemObject.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = options[i].text ?? string.Empty;
                item.SetIsOnWithoutNotify(i == m_Value);
                if (i == m_Value) current = item;
                int index = i;
                item.onValueChanged.AddListener(_ => OnSelectItem(index));
            }
            prototype.gameObject.SetActive(false);
            if (current != null) current.Select();
        }

        private void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }

        public void Hide()
        {
            if (!m_Expanded) return;
            m_Expanded = false;
            if (m_Dropdown != null)
            {
                Destroy(m_Dropdown);
                m_Dropdown = null;
            }
            if (IsActive()) Select();
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        protected override void OnDisable() { if (m_Dropdown != null) Destroy(m_Dropdown); m_Dropdown = null; m_Expanded = false; base.OnDisable(); }
    }

    /// <summary>A text field: keeps its text and focus; typing, submit and deselect fire its events.</summary>
    public partial class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        private bool m_Focused;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); } }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool isFocused => m_Focused;
        public bool multiLine => m_LineType != LineType.SingleLine;
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            // Only the length is cut here; the content type and line type filter no characters.
            // TextMeshPro validates characters for types such as IntegerNumber.
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>Types characters at the end of the text while focused (what a keyboard would send).</summary>
        public void AppendText(string input)
        {
            if (m_ReadOnly || string.IsNullOrEmpty(input)) return;
            SetText(m_Text + input, true);
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) m_Focused = true; }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            m_OnDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (m_Focused)
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            else ActivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        /// <summary>
        /// Focus is dropped without firing onEndEdit. TextMeshPro deactivates the field here, and
        /// that raises onEndEdit.
        /// </summary>
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }
    }
}
