// Stand-in for the Unity Input System: the keyboard's keys and the player's actions, set by the host (stand-in Keyboard.Press, InputAction.Set/SetPressed).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
}

public class InputControl
{
    public string name { get; internal set; }
    public string displayName { get; internal set; }
    public override string ToString() => displayName;
}

public class InputDevice : InputControl { }

public class Keyboard : InputDevice
{
    /// <summary>
    /// The keyboard is never null here; in Unity Keyboard.current is null when no keyboard is
    /// attached.
    /// </summary>
    public static Keyboard current { get; } = new();
    readonly KeyControl[] keys;
    readonly HashSet<Key> pressed = new();
    Keyboard()
    {
        name = displayName = "Keyboard";
        keys = Enum.GetValues(typeof(Key)).Cast<Key>().Select(k => new KeyControl(k)).ToArray();
    }
    public KeyControl this[Key key] => keys[(int)key];
    /// <summary>
    /// A press lasts one frame here. Tick moves it into the keys and clears the set, so a held key
    /// must be pressed again before every frame.
    /// </summary>
    public void Press(Key key) => pressed.Add(key);
    // Input is read at the start of each frame.
    internal void Tick()
    {
        foreach (var k in keys) { k.was = k.now; k.now = pressed.Contains(k.keyCode); }
        pressed.Clear();
    }
    internal void Clear() { pressed.Clear(); foreach (var k in keys) k.now = k.was = false; }
}

public enum InputActionType { Value }

public sealed class InputAction
{
    object value;
    bool down;
    public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
    { this.name = name; this.type = type; }
    public string name { get; }
    public InputActionType type { get; }
    public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
    public bool IsPressed() => down;
    public void Set(object value) => this.value = value;
    public void SetPressed(bool down) => this.down = down;
    public override string ToString() => name;

    public struct CallbackContext
    {
        readonly bool done;
        public CallbackContext(bool performed) => done = performed;
        public bool performed => done;
    }
}

public class InputActionAsset : ScriptableObject
{
    readonly Dictionary<string, InputAction> actions = new(StringComparer.OrdinalIgnoreCase);
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        => actions.TryGetValue(actionNameOrId, out var a) ? a : actions[actionNameOrId] = new InputAction(actionNameOrId);
}

public class PlayerInput : MonoBehaviour
{
    InputActionAsset a;
    public InputActionAsset actions { get => a ??= ScriptableObject.CreateInstance<InputActionAsset>(); set => a = value; }
}
