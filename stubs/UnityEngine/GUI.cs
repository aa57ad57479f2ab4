// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, GUIUtility, Event): plain state, draws nothing.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32,
        TouchEnter = 33, TouchLeave = 34, TouchStationary = 35
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed partial class Event
    {
        private static Event s_Current;
        public Event() { type = EventType.Layout; }
        public Event(Event other) { type = other.type; mousePosition = other.mousePosition; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; }
        public static Event current { get => s_Current; set => s_Current = value; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public string commandName { get; set; } = "";
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// The key string is ignored in this stub, so keyCode and modifiers stay unset, while Unity
        /// parses the string into them.
        /// </summary>
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown };
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; }
    }

    [Serializable]
    public sealed partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
    }

    [Serializable]
    public sealed partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            alignment = other.alignment; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            // Only textColor and background are copied, and the on-states keep fresh defaults,
            // while Unity's copy takes every state.
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            focused = new GUIStyleState { textColor = other.focused.textColor, background = other.focused.background };
        }
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public float lineHeight => fontSize > 0 ? fontSize * 1.2f : 16f;
        /// <summary>
        /// This is a rough estimate from character count and fontSize, not Unity's font
        /// measurement: 10 characters at the default size 13 give 10 × 13 × 0.55 = 71.5, plus
        /// horizontal padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int len = content?.text?.Length ?? 0;
            return new Vector2(len * size * 0.55f + padding.horizontal, lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            Vector2 s = CalcSize(content);
            if (!wordWrap || width <= 0f) return s.y;
            return Mathf.Max(1f, Mathf.Ceil(s.x / width)) * lineHeight + padding.vertical;
        }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = Array.Empty<GUIStyle>();
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };
        public GUIStyle FindStyle(string styleName)
        {
            // The slider-thumb and scrollbar styles are not searched in this stub, so those names
            // are found only through customStyles, while Unity's skin finds them.
            foreach (GUIStyle s in new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, verticalSlider, scrollView })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (GUIStyle s in customStyles) if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
    }

    public partial class GUI
    {
        private static GUISkin s_Skin;
        public static GUISkin skin
        {
            get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>());
            set => s_Skin = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        /// <summary>
        /// Always false in this stub, since no input is handled, while Unity returns true on the
        /// frame the button is clicked. Toggles, fields and sliders likewise return their input
        /// unchanged.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => value;
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static string TextArea(Rect position, string text) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";
    }

    public partial class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(Texture image, params GUILayoutOption[] options) => false;
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => selected;
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static float VerticalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }

    public partial class GUIUtility
    {
        private static string s_CopyBuffer = "";
        public static string systemCopyBuffer { get => s_CopyBuffer; set => s_CopyBuffer = value ?? ""; }
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static bool hasModalWindow => false;
        /// <summary>
        /// Always 0 in this stub, while Unity hands out a distinct id for each control within a GUI
        /// pass.
        /// </summary>
        public static int GetControlID(FocusType focus) => 0;
        public static int GetControlID(int hint, FocusType focus) => 0;
        /// <summary>
        /// Returns its input in this stub, while Unity applies GUI.matrix and the current group
        /// offsets.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
        public static void ExitGUI() { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
    }

    public enum FocusType { Native, Keyboard, Passive }
}

namespace UnityEngine.Sprites
{
    public sealed partial class DataUtility
    {
        /// <summary>UVs of the sprite's rect within its texture: (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return new Vector4(0f, 0f, 1f, 1f);
            float w = sprite.texture.width, h = sprite.texture.height;
            if (w <= 0f || h <= 0f) return new Vector4(0f, 0f, 1f, 1f);
            Rect r = sprite.textureRect;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }

        /// <summary>UVs of the sprite's inner (border-free) rect within its texture.</summary>
        public static Vector4 GetInnerUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return new Vector4(0f, 0f, 1f, 1f);
            float w = sprite.texture.width, h = sprite.texture.height;
            if (w <= 0f || h <= 0f) return new Vector4(0f, 0f, 1f, 1f);
            Rect r = sprite.textureRect;
            Vector4 b = sprite.border; // left, bottom, right, top
            return new Vector4((r.xMin + b.x) / w, (r.yMin + b.y) / h, (r.xMax - b.z) / w, (r.yMax - b.w) / h);
        }

        /// <summary>
        /// Always zero in this stub, while Unity returns the transparent padding trimmed from a
        /// tightly packed sprite.
        /// </summary>
        public static Vector4 GetPadding(Sprite sprite) => Vector4.zero;
        public static Vector2 GetMinSize(Sprite sprite) => sprite == null ? Vector2.zero : new Vector2(sprite.border.x + sprite.border.z, sprite.border.y + sprite.border.w);
    }
}
