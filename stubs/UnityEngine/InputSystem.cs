// A stand-in of the Unity engine for running the game here (not Unity itself): the Input System's
// keyboard, mouse and touchscreen (and enhanced touch), whose state the host sets. Input fed
// between frames takes effect at the start of the next frame; the same input also reaches the
// immediate-mode GUI as events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        readonly KeyControl[] all;
        public static Keyboard current { get; internal set; } = new Keyboard();
        public event Action<char> onTextInput;
        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && !keys.ContainsKey(k)) keys[k] = new KeyControl(k, this);
            all = keys.Values.ToArray();
            anyKey = new AnyKeyControl(this);
            shiftKey = new ButtonControl("shift", this); ctrlKey = new ButtonControl("ctrl", this); altKey = new ButtonControl("alt", this);
            name = "Keyboard";
        }
        /// <summary>
        /// Indexing with Key.None gives null in this stub. Unity's Input System instead throws an
        /// ArgumentOutOfRangeException for a key outside the keyboard's key range.
        /// </summary>
        public KeyControl this[Key key] => key == Key.None ? null : keys[key];
        public IReadOnlyList<KeyControl> allKeys => all;
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[Key.RightCtrl];
        public KeyControl leftAltKey => keys[Key.LeftAlt];
        public KeyControl rightAltKey => keys[Key.RightAlt];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];

        internal void Set(Key key, bool down, int frame)
        {
            if (key == Key.None) return;
            keys[key].Set(down, frame);
            bool any = all.Any(k => k.isPressed);
            if (down) anyKey.Set(true, frame); else if (!any) anyKey.Set(false, frame);
            shiftKey.Set(leftShiftKey.isPressed || rightShiftKey.isPressed, frame);
            ctrlKey.Set(leftCtrlKey.isPressed || rightCtrlKey.isPressed, frame);
            altKey.Set(leftAltKey.isPressed || rightAltKey.isPressed, frame);
        }
        internal void Text(char c) { onTextInput?.Invoke(c); }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; } = Mouse.current;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; protected set; }
        public Pointer() { position = new Vector2Control("position", this); delta = new Vector2Control("delta", this); press = new ButtonControl("press", this); }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; } = new Mouse();
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Mouse()
        {
            name = "Mouse";
            scroll = new Vector2Control("scroll", this);
            leftButton = new ButtonControl("leftButton", this); press = leftButton;
            rightButton = new ButtonControl("rightButton", this); middleButton = new ButtonControl("middleButton", this);
            forwardButton = new ButtonControl("forwardButton", this); backButton = new ButtonControl("backButton", this);
        }
        internal ButtonControl Button(int i) { return i == 0 ? leftButton : i == 1 ? rightButton : i == 2 ? middleButton : i == 3 ? forwardButton : backButton; }
    }

    public class Touchscreen : Pointer
    {
        readonly TouchControl[] touchArray;
        public static new Touchscreen current { get; internal set; }
        public Touchscreen()
        {
            name = "Touchscreen";
            touchArray = Enumerable.Range(0, 10).Select(i => new TouchControl("touch" + i, this)).ToArray();
        }
        public IReadOnlyList<TouchControl> touches => touchArray;
        /// <summary>
        /// Here the primary touch is one of the ten entries of touches: the first one pressed or
        /// still in a phase, or else slot 0. In Unity, primaryTouch is a separate control of its
        /// own that mirrors a touch.
        /// </summary>
        public TouchControl primaryTouch => touchArray.FirstOrDefault(t => t.press.isPressed || t.phaseValue != TouchPhase.None) ?? touchArray[0];
        internal TouchControl Slot(int id) { return touchArray.FirstOrDefault(t => t.phaseValue != TouchPhase.None && t.idValue == id); }
        internal TouchControl Free() { return touchArray.FirstOrDefault(t => t.phaseValue == TouchPhase.None); }
    }

    public static class InputSystem
    {
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T();
            if (d is Keyboard k) Keyboard.current = k;
            if (d is Mouse m) Mouse.current = m;
            if (d is Touchscreen t) Touchscreen.current = t;
            if (d is Pointer p) Pointer.current = p;
            return d;
        }
    }

    /// <summary>The devices' state: input queued by the host, applied at the start of each frame,
    /// and the GUI events made from it.</summary>
    internal static class InputRuntime
    {
        enum Kind { Key, Text, MouseMove, MouseButton, Scroll, TouchDown, TouchMove, TouchUp, TouchCancel }
        struct Pending { public Kind kind; public Key key; public bool down; public char ch; public Vector2 v; public int id; public int delay; }
        static readonly List<Pending> queue = new List<Pending>();
        static readonly List<Event> guiEvents = new List<Event>();
        internal static int frame;
        internal static bool simulateTouch;
        static Vector2 mousePos;
        static EventModifiers modifiers;

        internal static Vector2 GuiMouse => new Vector2(mousePos.x, Screen.height - mousePos.y);

        internal static void Reset()
        {
            queue.Clear(); guiEvents.Clear(); frame = 0; simulateTouch = false; mousePos = Vector2.zero; modifiers = EventModifiers.None;
            Keyboard.current = new Keyboard(); Mouse.current = new Mouse(); Pointer.current = Mouse.current; Touchscreen.current = null;
        }
        static void Add(Pending p) { queue.Add(p); }
        internal static void KeyEvent(Key key, bool down, int delay = 0) { Add(new Pending { kind = Kind.Key, key = key, down = down, delay = delay }); }
        internal static void TextEvent(char c) { Add(new Pending { kind = Kind.Text, ch = c }); }
        internal static void MoveMouse(Vector2 p, int delay = 0) { Add(new Pending { kind = Kind.MouseMove, v = p, delay = delay }); }
        internal static void MouseButton(int button, bool down, int delay = 0) { Add(new Pending { kind = Kind.MouseButton, id = button, down = down, delay = delay }); }
        internal static void Scroll(Vector2 notches) { Add(new Pending { kind = Kind.Scroll, v = notches }); }

        internal static List<Event> TakeGuiEvents() { var list = guiEvents.ToList(); guiEvents.Clear(); return list; }

        internal static void BeginFrame(int f)
        {
            frame = f;
            var mouse = Mouse.current;
            if (mouse != null) { mouse.delta.v = Vector2.zero; mouse.scroll.v = Vector2.zero; }
            var screen = Touchscreen.current;
            if (screen != null)
                foreach (var t in screen.touches)
                {
                    t.delta.v = Vector2.zero;
                    if (t.phaseValue == TouchPhase.Ended || t.phaseValue == TouchPhase.Canceled) t.phaseValue = TouchPhase.None;
                    else if (t.phaseValue == TouchPhase.Began || t.phaseValue == TouchPhase.Moved) t.phaseValue = TouchPhase.Stationary;
                }
            var now = queue.Where(p => p.delay <= 0).ToList();
            var later = queue.Where(p => p.delay > 0).Select(p => { p.delay--; return p; }).ToList();
            queue.Clear(); queue.AddRange(later);
            foreach (var p in now) Apply(p);
        }

        static void Apply(Pending p)
        {
            var kb = Keyboard.current; var mouse = Mouse.current;
            switch (p.kind)
            {
                case Kind.Key:
                    kb?.Set(p.key, p.down, frame);
                    var mod = ModifierOf(p.key);
                    modifiers = p.down ? modifiers | mod : modifiers & ~mod;
                    var ke = new Event(p.down ? EventType.KeyDown : EventType.KeyUp, GuiMouse) { keyCode = KeyCodeOf(p.key), modifiers = modifiers };
                    guiEvents.Add(ke);
                    break;
                case Kind.Text:
                    kb?.Text(p.ch);
                    guiEvents.Add(new Event(EventType.KeyDown, GuiMouse) { character = p.ch, modifiers = modifiers, keyCode = p.ch == '\b' ? KeyCode.Backspace : KeyCode.None });
                    break;
                case Kind.MouseMove:
                    var before = mousePos;
                    mousePos = p.v;
                    if (mouse != null) { mouse.delta.v += p.v - before; mouse.position.v = p.v; }
                    bool held = mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed);
                    if (held)
                    {
                        int b = mouse.leftButton.isPressed ? 0 : mouse.rightButton.isPressed ? 1 : 2;
                        guiEvents.Add(new Event(EventType.MouseDrag, GuiMouse) { button = b, delta = new Vector2(p.v.x - before.x, before.y - p.v.y), modifiers = modifiers });
                    }
                    if (simulateTouch && mouse != null && mouse.leftButton.isPressed) ApplyTouch(Kind.TouchMove, 1, p.v);
                    break;
                case Kind.MouseButton:
                    if (mouse != null) mouse.Button(p.id).Set(p.down, frame);
                    guiEvents.Add(new Event(p.down ? EventType.MouseDown : EventType.MouseUp, GuiMouse) { button = p.id, clickCount = 1, modifiers = modifiers });
                    if (simulateTouch && p.id == 0) ApplyTouch(p.down ? Kind.TouchDown : Kind.TouchUp, 1, mousePos);
                    break;
                case Kind.Scroll:
                    if (mouse != null) mouse.scroll.v += p.v * 120f;
                    guiEvents.Add(new Event(EventType.ScrollWheel, GuiMouse) { delta = new Vector2(p.v.x * 3f, -p.v.y * 3f), modifiers = modifiers });
                    break;
                default:
                    ApplyTouch(p.kind, p.id, p.v);
                    break;
            }
        }

        static void ApplyTouch(Kind kind, int id, Vector2 pos)
        {
            var screen = Touchscreen.current;
            if (screen == null) return;
            var t = screen.Slot(id);
            switch (kind)
            {
                case Kind.TouchDown:
                    if (t != null && t.press.isPressed) return;
                    t = screen.Free();
                    if (t == null) return;
                    t.idValue = id; t.phaseValue = TouchPhase.Began; t.position.v = t.startPosition.v = pos; t.delta.v = Vector2.zero;
                    t.tapCount.v = 1;
                    t.press.Set(true, frame);
                    break;
                case Kind.TouchMove:
                    if (t == null || !t.press.isPressed) return;
                    t.delta.v += pos - t.position.v; t.position.v = pos;
                    if (t.phaseValue != TouchPhase.Began) t.phaseValue = TouchPhase.Moved;
                    break;
                case Kind.TouchUp:
                case Kind.TouchCancel:
                    if (t == null || !t.press.isPressed) return;
                    if (kind == Kind.TouchUp && pos != t.position.v && pos != Vector2.zero) { t.delta.v += pos - t.position.v; t.position.v = pos; }
                    t.phaseValue = kind == Kind.TouchUp ? TouchPhase.Ended : TouchPhase.Canceled;
                    t.press.Set(false, frame);
                    break;
            }
            var first = screen.primaryTouch;
            screen.position.v = first.position.v; screen.delta.v = first.delta.v;
            screen.press.Set(screen.touches.Any(x => x.press.isPressed), frame);
        }

        static EventModifiers ModifierOf(Key k)
        {
            switch (k)
            {
                case Key.LeftShift: case Key.RightShift: return EventModifiers.Shift;
                case Key.LeftCtrl: case Key.RightCtrl: return EventModifiers.Control;
                case Key.LeftAlt: case Key.RightAlt: return EventModifiers.Alt;
                case Key.LeftMeta: case Key.RightMeta: return EventModifiers.Command;
                default: return EventModifiers.None;
            }
        }

        internal static KeyCode KeyCodeOf(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            switch (k)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Tab: return KeyCode.Tab;
                case Key.Escape: return KeyCode.Escape;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.Delete: return KeyCode.Delete;
                case Key.Insert: return KeyCode.Insert;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash;
                case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Quote: return KeyCode.Quote;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.LeftBracket: return KeyCode.LeftBracket;
                case Key.RightBracket: return KeyCode.RightBracket;
                default: return KeyCode.None;
            }
        }
        internal static Key KeyOf(KeyCode code)
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None && KeyCodeOf(k) == code) return k;
            return Key.None;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float v = 0f;
        public AxisControl() { }
        internal AxisControl(string name, InputDevice device) { this.name = name; this.device = device; }
        public override float ReadValue() { return v; }
    }

    public class ButtonControl : AxisControl
    {
        internal bool down;
        internal int pressFrame = -1, releaseFrame = -1;
        public ButtonControl() { }
        internal ButtonControl(string name, InputDevice device) : base(name, device) { }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressFrame == InputRuntime.frame && pressFrame > 0;
        public bool wasReleasedThisFrame => releaseFrame == InputRuntime.frame && releaseFrame > 0;
        public override float ReadValue() { return down ? 1f : 0f; }
        internal void Set(bool d, int frame)
        {
            if (d == down) return;
            down = d;
            if (d) pressFrame = frame; else releaseFrame = frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>
        /// Control names and display names come straight from the enum name, so the space key's
        /// path reads /Keyboard/Space here. Unity names key controls in lower camel case, as in
        /// /Keyboard/space, so paths written for Unity do not match these.
        /// </summary>
        internal KeyControl(Key key, InputDevice device) : base(key.ToString(), device) { keyCode = key; displayName = key.ToString(); }
        public Key keyCode { get; }
    }

    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(InputDevice device) : base("anyKey", device) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 v;
        internal Vector2Control(string name, InputDevice device) { this.name = name; this.device = device; }
        public override Vector2 ReadValue() { return v; }
        /// <summary>
        /// In this stub x and y are plain floats. Unity's Vector2Control exposes them as
        /// AxisControl children that are read with ReadValue.
        /// </summary>
        public float x => v.x;
        public float y => v.y;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int v;
        internal IntegerControl(string name, InputDevice device) { this.name = name; this.device = device; }
        public override int ReadValue() { return v; }
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        readonly TouchControl owner;
        internal TouchPhaseControl(TouchControl owner) { this.owner = owner; name = "phase"; }
        public override TouchPhase ReadValue() { return owner.phaseValue; }
    }

    public class TouchPressControl : ButtonControl
    {
        internal TouchPressControl(InputDevice device) : base("press", device) { }
    }

    public class TouchControl : InputControl<TouchState>
    {
        internal TouchPhase phaseValue;
        readonly IntegerControl id;
        internal int idValue { get { return id.v; } set { id.v = value; } }
        internal TouchControl(string name, InputDevice device)
        {
            this.name = name; this.device = device;
            id = new IntegerControl("touchId", device);
            press = new TouchPressControl(device);
            phase = new TouchPhaseControl(this);
            position = new Vector2Control("position", device); delta = new Vector2Control("delta", device); startPosition = new Vector2Control("startPosition", device);
            tapCount = new IntegerControl("tapCount", device);
        }
        public IntegerControl touchId => id;
        public TouchPressControl press { get; }
        public TouchPhaseControl phase { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control startPosition { get; }
        public IntegerControl tapCount { get; }
        public override TouchState ReadValue()
        {
            return new TouchState { touchId = id.v, phase = phaseValue, position = position.v, delta = delta.v, startPosition = startPosition.v, tapCount = (byte)tapCount.v };
        }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; protected set; } = "";
        public string displayName { get; protected set; } = "";
        public InputDevice device { get; protected set; }
        public string path => "/" + (device != null ? device.name : "") + "/" + name;
        public override string ToString() { return path; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The state of one touch.</summary>
    public struct TouchState
    {
        public int touchId;
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 startPosition;
        public byte tapCount;
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    /// <summary>Touches made from the mouse: the left button and its moves drive touch 1.</summary>
    public static class TouchSimulation
    {
        public static void Enable()
        {
            if (Touchscreen.current == null) InputSystem.AddDevice<Touchscreen>();
            InputRuntime.simulateTouch = true;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's module for the event system (a holder; this stand-in has no uGUI).</summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine
{
    /// <summary>The old input class, answered from the Input System's devices.</summary>
    public static class Input
    {
        static InputSystem.Controls.KeyControl Control(KeyCode key)
        {
            var kb = InputSystem.Keyboard.current; var k = InputSystem.InputRuntime.KeyOf(key);
            return kb != null && k != InputSystem.Key.None ? kb[k] : null;
        }
        public static bool GetKeyDown(KeyCode key) { return Control(key)?.wasPressedThisFrame ?? false; }
    }
}
