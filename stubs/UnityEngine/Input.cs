// Stand-in for UnityEngine input (legacy Input and the Input System keyboard): keys are pressed and held by the host (EngineHost).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => EngineHost.HeldCodes.Contains(key);
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key { None, Space, Enter, A, D, S, W, UpArrow, DownArrow, NumpadEnter, Escape }

    public class Keyboard
    {
        /// <summary>
        /// Never null here; in the Input System, Keyboard.current is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public KeyControl spaceKey { get; } = new(Key.Space);
        public KeyControl enterKey { get; } = new(Key.Enter);
        public KeyControl numpadEnterKey { get; } = new(Key.NumpadEnter);
        public KeyControl aKey { get; } = new(Key.A);
        public KeyControl dKey { get; } = new(Key.D);
        public KeyControl sKey { get; } = new(Key.S);
        public KeyControl wKey { get; } = new(Key.W);
        public KeyControl upArrowKey { get; } = new(Key.UpArrow);
        public KeyControl downArrowKey { get; } = new(Key.DownArrow);
        public KeyControl escapeKey { get; } = new(Key.Escape);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public bool wasPressedThisFrame => EngineHost.PressedThisFrame.Contains(keyCode);
    }
}
