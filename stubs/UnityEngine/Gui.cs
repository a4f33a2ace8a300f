// A stand-in of the Unity engine for running the game here (not Unity itself): the immediate-mode
// GUI. Each frame OnGUI runs once per input event (after a Layout pass) and once for Repaint;
// controls answer the input as Unity's do, and the Repaint pass keeps the list of what was drawn
// (screen rectangle, kind, text), which the host reads as this stand-in's screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34,
        Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92,
        RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, Print = 316, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public sealed class Event
    {
        internal Vector2 screenMouse;
        EventType typeValue;
        public Event() { }
        internal Event(EventType type, Vector2 screenMouse) { typeValue = rawType = type; this.screenMouse = screenMouse; }

        public static Event current { get; set; }
        public EventType type { get { return typeValue; } set { typeValue = value; } }
        public EventType rawType { get; private set; }
        /// <summary>The mouse in the current GUI space (after GUI.matrix, groups and scroll views).</summary>
        public Vector2 mousePosition { get { return GUIUtility.ScreenToGUIPoint(screenMouse); } set { screenMouse = GUIUtility.GUIToScreenPoint(value); } }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } set { modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } set { modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; } }
        public bool isMouse => typeValue == EventType.MouseDown || typeValue == EventType.MouseUp || typeValue == EventType.MouseMove || typeValue == EventType.MouseDrag || typeValue == EventType.ContextClick;
        public bool isKey => typeValue == EventType.KeyDown || typeValue == EventType.KeyUp;
        public void Use()
        {
            if (typeValue == EventType.Repaint || typeValue == EventType.Layout) { Debug.LogWarning("Event.Use() should not be called for events of type " + typeValue); return; }
            typeValue = EventType.Used;
        }
        /// <summary>
        /// Gives the event's own type for every control id. Unity's version filters the type per
        /// control.
        /// </summary>
        public EventType GetTypeForControl(int controlID) { return typeValue; }
        public override string ToString() { return "Event:" + typeValue + " " + screenMouse; }
    }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
    }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
        public override string ToString() { return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")"; }
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds }; }
    }

    [Serializable]
    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle { name = "none" };
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
        }

        // Text is measured as if every character were half the font size wide and a line 1.2 font
        // sizes high.
        internal int EffectiveSize => fontSize > 0 ? fontSize : font != null ? font.fontSize : 13;
        public float lineHeight => Mathf.Round(EffectiveSize * 1.2f);
        static readonly Regex tags = new Regex("<[^<>]+>");
        internal string Plain(string text) { return richText && text != null ? tags.Replace(text, "") : text ?? ""; }
        float CharWidth => EffectiveSize * 0.5f * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.08f : 1f);
        float TextWidth(string line) { return line.Length * CharWidth; }
        internal List<string> Lines(string text, float width)
        {
            var lines = new List<string>();
            foreach (var raw in Plain(text).Split('\n'))
            {
                if (!wordWrap || width <= 0f || TextWidth(raw) <= width) { lines.Add(raw); continue; }
                var line = new StringBuilder();
                foreach (var word in raw.Split(' '))
                {
                    string tryLine = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && TextWidth(tryLine) > width) { lines.Add(line.ToString()); line.Clear(); line.Append(word); }
                    else { line.Clear(); line.Append(tryLine); }
                }
                lines.Add(line.ToString());
            }
            return lines;
        }
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content?.text, 0f);
            float tw = lines.Count == 0 || content == null || string.IsNullOrEmpty(content.text) ? 0f : lines.Max(TextWidth);
            float th = content == null || string.IsNullOrEmpty(content.text) ? 0f : lines.Count * lineHeight;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly)
            {
                if (imagePosition == ImagePosition.ImageAbove) { tw = Mathf.Max(tw, content.image.width); th += content.image.height; }
                else { tw += content.image.width; th = Mathf.Max(th, content.image.height); }
            }
            var size = new Vector2(tw + padding.horizontal, th + padding.vertical);
            if (fixedWidth > 0f) size.x = fixedWidth;
            if (fixedHeight > 0f) size.y = fixedHeight;
            return size;
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var lines = Lines(content?.text, width - padding.horizontal);
            float th = content == null || string.IsNullOrEmpty(content.text) ? 0f : lines.Count * lineHeight;
            if (content?.image != null) th = Mathf.Max(th, content.image.height);
            return th + padding.vertical;
        }

        public override string ToString() { return "GUIStyle '" + name + "'"; }
    }

    [Serializable]
    public sealed class GUISettings
    {
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(6, 6, 6, 6) };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(6, 6, 6, 4) };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4), clipping = TextClipping.Clip };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar", fixedHeight = 15f };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb", fixedHeight = 15f };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar", fixedWidth = 15f };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb", fixedWidth = 15f };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider", fixedHeight = 12f };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 10f, fixedHeight = 12f };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider", fixedWidth = 12f };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb", fixedWidth = 12f, fixedHeight = 10f };
        public GUISettings settings { get; } = new GUISettings();
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get { return GUI.keyboardFocus; } set { GUI.keyboardFocus = value; GUI.focusClaimed = true; } }
        /// <summary>
        /// The focus type is ignored, and the id is just the next number in this behaviour's
        /// sequence. In Unity, FocusType.Keyboard marks a control that keyboard focus, such as Tab,
        /// can move to.
        /// </summary>
        public static int GetControlID(FocusType focus) { return GUI.NextId(); }
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return GUI.matrix.MultiplyPoint3x4(guiPoint + GUI.Offset); }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screenPoint) - GUI.Offset; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GUIToScreenPoint(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class ExitGUIException : Exception { }

    public static class GUI
    {
        struct Clip { public Vector2 offset; public Rect screen; }
        struct Scroll { public int id; public Rect position; public Vector2 scroll; public Rect view; }
        static readonly Stack<Clip> clips = new Stack<Clip>();
        static readonly Stack<Scroll> scrolls = new Stack<Scroll>();
        static readonly Dictionary<int, Vector2> pendingScroll = new Dictionary<int, Vector2>();
        static readonly Dictionary<string, int> names = new Dictionary<string, int>();
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<MonoBehaviour, int> idBase = new Dictionary<MonoBehaviour, int>();
        static readonly List<GuiItem> drawn = new List<GuiItem>();
        static int nextId;
        static string nextName;
        static GUISkin defaultSkin;
        internal static int keyboardFocus;
        internal static bool focusClaimed;
        internal static bool repainting;
        internal static IReadOnlyList<GuiItem> lastFrame = new GuiItem[0];

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static GUISkin skinValue;
        public static GUISkin skin { get { return skinValue ??= DefaultSkin; } set { skinValue = value ?? DefaultSkin; } }
        static GUISkin DefaultSkin => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>();

        internal static Vector2 Offset => clips.Count > 0 ? clips.Peek().offset : Vector2.zero;
        static Rect ClipScreen => clips.Count > 0 ? clips.Peek().screen : new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        internal static int NextId() { return ++nextId; }
        internal static Rect ToScreen(Rect r)
        {
            var m = matrix; var o = Offset;
            var a = (Vector2)m.MultiplyPoint3x4(new Vector2(r.xMin, r.yMin) + o); var b = (Vector2)m.MultiplyPoint3x4(new Vector2(r.xMax, r.yMin) + o);
            var c = (Vector2)m.MultiplyPoint3x4(new Vector2(r.xMin, r.yMax) + o); var d = (Vector2)m.MultiplyPoint3x4(new Vector2(r.xMax, r.yMax) + o);
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }
        static bool Visible(Rect screen) { return screen.Overlaps(ClipScreen) || screen.width == 0f || screen.height == 0f; }
        /// <summary>Whether the mouse of this event is over the rectangle and inside the current clip.</summary>
        static bool Hit(Rect position, Event e) { return position.Contains(e.mousePosition) && ClipScreen.Contains(e.screenMouse); }

        internal static void Record(Rect position, string kind, string text, Texture image, bool on)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.Repaint || !repainting) return;
            var screen = ToScreen(position);
            if (!Visible(screen)) return;
            drawn.Add(new GuiItem(screen, kind, text ?? "", image != null ? image.name : null, on, enabled, color, nextName));
        }

        /// <summary>Runs OnGUI for this frame's input events and then for Repaint.</summary>
        internal static void RunFrame(MonoBehaviour[] guis)
        {
            foreach (var mb in guis) if (!idBase.ContainsKey(mb)) idBase[mb] = (idBase.Count + 1) * 1000000;
            var mouse = InputSystem.InputRuntime.GuiMouse;
            foreach (var e in InputSystem.InputRuntime.TakeGuiEvents())
            {
                focusClaimed = false;
                var ordered = guis.OrderBy(g => depths.TryGetValue(g, out int d) ? d : 0).ToArray();
                foreach (var mb in ordered)
                {
                    if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                    if (mb.useGUILayout) Call(mb, new Event(EventType.Layout, e.screenMouse));
                    Call(mb, e);
                }
                if (e.rawType == EventType.MouseDown && !focusClaimed) keyboardFocus = 0;
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            drawn.Clear();
            repainting = true;
            foreach (var mb in guis.OrderByDescending(g => depths.TryGetValue(g, out int d) ? d : 0))
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                repainting = false;
                if (mb.useGUILayout) Call(mb, new Event(EventType.Layout, mouse));
                repainting = true;
                Call(mb, new Event(EventType.Repaint, mouse));
            }
            repainting = false;
            lastFrame = drawn.ToArray();
            Event.current = null;
        }

        static void Call(MonoBehaviour mb, Event e)
        {
            Event.current = e;
            matrix = Matrix4x4.identity;
            color = backgroundColor = contentColor = Color.white;
            enabled = true; changed = false;
            skinValue = null;
            clips.Clear(); scrolls.Clear();
            nextId = idBase[mb];
            nextName = null;
            depth = depths.TryGetValue(mb, out int d) ? d : 0;
            try { mb.standInMessages.OnGUI(); }
            catch (System.Reflection.TargetInvocationException x) when (x.InnerException is ExitGUIException) { }
            catch (System.Reflection.TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
            catch (ExitGUIException) { }
            catch (Exception x) { Debug.LogException(x); }
            depths[mb] = depth;
        }

        static int ControlId(bool keyboard)
        {
            int id = NextId();
            if (nextName != null) { names[nextName] = id; }
            return id;
        }
        static void EndControl() { nextName = null; }

        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl()
        {
            foreach (var p in names) if (p.Value == keyboardFocus && keyboardFocus != 0) return p.Key;
            return "";
        }

        // Labels, boxes and textures: drawn, no input.
        public static void Label(Rect position, string text) { Label(position, new GUIContent(text), skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(position, "Label", style?.Plain(content?.text) ?? content?.text, content?.image, false); EndControl(); }
        public static void Box(Rect position, GUIContent content) { Box(position, content, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, new GUIContent(text), style); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { NextId(); Record(position, "Box", style?.Plain(content?.text) ?? content?.text, content?.image, false); EndControl(); }
        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true, 0f); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image, scaleMode, alphaBlend, 0f); }
        /// <summary>
        /// Only the whole position is recorded, whatever the scale mode, alpha blending or image
        /// aspect. Unity draws a ScaleToFit image in a smaller rectangle that keeps the image's
        /// aspect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { Record(position, "Texture", "", image, false); }
        /// <summary>
        /// The color, border widths and radii are ignored here. In Unity the color tints the
        /// texture, and the borders and radii shape what is drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { Record(position, "Texture", "", image, false); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { Record(position, "Texture", "", image, false); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Record(position, "Texture", "", image, false); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { Record(position, "Texture", "", image, false); }

        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return Button(position, new GUIContent(image), style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ControlId(false);
            bool clicked = Press(id, position);
            Record(position, "Button", style?.Plain(content?.text) ?? content?.text, content?.image, false);
            EndControl();
            return clicked;
        }
        static bool Press(int id, Rect position)
        {
            var e = Event.current;
            if (e == null || !enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    if (!Hit(position, e)) return false;
                    changed = true;
                    return true;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
                default:
                    return false;
            }
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(position, value, new GUIContent(text), style); }
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = ControlId(false);
            if (Press(id, position)) value = !value;
            Record(position, "Toggle", style?.Plain(content?.text) ?? content?.text, content?.image, value);
            EndControl();
            return value;
        }

        public static string TextField(Rect position, string text, int maxLength) { return TextField(position, text, maxLength, skin.textField); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return Field(position, text, maxLength, style, "TextField", null, false); }
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) { return Field(position, password, maxLength, style, "PasswordField", maskChar, false); }
        /// <summary>
        /// Text is only ever added at the end, and Backspace removes the last character. There is
        /// no cursor, selection, arrow keys, Delete or clipboard as in Unity's text field. Tab and
        /// Escape are passed on unused, while in Unity Tab moves the keyboard focus on.
        /// </summary>
        static string Field(Rect position, string text, int maxLength, GUIStyle style, string kind, char? mask, bool multiline)
        {
            text = text ?? "";
            int id = ControlId(true);
            var e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && Hit(position, e)) { keyboardFocus = id; focusClaimed = true; e.Use(); }
                else if (e.type == EventType.KeyDown && keyboardFocus == id)
                {
                    string before = text;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if (e.character == '\n' || e.character == '\r' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { if (multiline && e.character != '\0') text += "\n"; }
                    else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
                    if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    if (text != before) changed = true;
                    if (e.keyCode != KeyCode.Escape && e.keyCode != KeyCode.Tab) e.Use();
                }
            }
            Record(position, kind, mask.HasValue ? new string(mask.Value, text.Length) : text, null, keyboardFocus == id);
            EndControl();
            return text;
        }

        // Groups and scroll views move and clip what they hold.
        public static void BeginGroup(Rect position) { BeginGroup(position, GUIContent.none, GUIStyle.none); }
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            NextId();
            if (content != null && (!string.IsNullOrEmpty(content.text) || content.image != null)) Record(position, "Group", content.text, content.image, false);
            Push(position, position.position);
        }
        public static void EndGroup() { if (clips.Count > 0) clips.Pop(); }
        static void Push(Rect screenArea, Vector2 origin)
        {
            var clip = ToScreen(screenArea);
            var outer = ClipScreen;
            clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, outer.xMin), Mathf.Max(clip.yMin, outer.yMin), Mathf.Min(clip.xMax, outer.xMax), Mathf.Min(clip.yMax, outer.yMax));
            clips.Push(new Clip { offset = Offset + origin, screen = clip });
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return BeginScrollView(position, scrollPosition, viewRect, false, false); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            return BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar);
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar);
        }
        /// <summary>
        /// Both alwaysShow flags and both scrollbar styles are ignored. No scrollbar is drawn or
        /// can be dragged, and the content is clipped to the whole position. Unity shows a
        /// scrollbar when the view rectangle is larger (or when asked) and takes the scrollbar's
        /// width from the visible area.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = ControlId(false);
            if (pendingScroll.TryGetValue(id, out var pending)) { scrollPosition = pending; pendingScroll.Remove(id); changed = true; }
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            Record(position, "ScrollView", "", null, false);
            scrolls.Push(new Scroll { id = id, position = position, scroll = scrollPosition, view = viewRect });
            Push(position, position.position - scrollPosition - viewRect.position);
            EndControl();
            return scrollPosition;
        }
        public static void EndScrollView() { EndScrollView(true); }
        /// <summary>Scrolls by the wheel when the mouse is over the view; the new position comes back
        /// from the next BeginScrollView of the same view.</summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (clips.Count > 0) clips.Pop();
            if (scrolls.Count == 0) return;
            var s = scrolls.Pop();
            var e = Event.current;
            if (handleScrollWheel && e != null && e.type == EventType.ScrollWheel && Hit(s.position, e))
            {
                var next = s.scroll + e.delta * 20f;
                next = new Vector2(Mathf.Clamp(next.x, 0f, Mathf.Max(0f, s.view.width - s.position.width)), Mathf.Clamp(next.y, 0f, Mathf.Max(0f, s.view.height - s.position.height)));
                if (next != s.scroll) { pendingScroll[s.id] = next; e.Use(); }
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>One thing the GUI drew in a frame: its rectangle on the screen (GUI coordinates:
    /// origin at the top left, y down), its kind (Label, Button, Box, Toggle, TextField,
    /// PasswordField, TextArea, Texture, ScrollView, Group, Window, Style, sliders), its text and
    /// texture name, and for toggles and fields whether it is on / has the keyboard.</summary>
    public sealed class GuiItem
    {
        public Rect Rect { get; }
        public string Kind { get; }
        public string Text { get; }
        public string Texture { get; }
        public bool On { get; }
        public bool Enabled { get; }
        public Color Color { get; }
        public string Name { get; }
        internal GuiItem(Rect rect, string kind, string text, string texture, bool on, bool enabled, Color color, string name)
        {
            Rect = rect; Kind = kind; Text = text; Texture = texture; On = on; Enabled = enabled; Color = color; Name = name;
        }
        public override string ToString() { return Kind + " \"" + Text + "\" " + Rect; }
    }
}
