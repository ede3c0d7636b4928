// Stand-in for the Unity engine (host program, not rebuilt): the input API, fed by
// StandInEngine.Press/Release instead of a keyboard, and a mouse that a run can move.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch { public Vector2 position; public TouchPhase phase; public int fingerId; }
    public enum IMECompositionMode { Auto, On, Off }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingUp = new HashSet<KeyCode>();
        private static string _pendingText = "";

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; private set; } = "";
        public static bool anyKey => _held.Count > 0;
        public static bool anyKeyDown => _down.Count > 0;
        public static bool mousePresent => true;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => default;
        public static bool imeIsSelected => false;
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }

        internal static void Press(KeyCode k) { lock (_held) { _pendingDown.Add(k); if (k >= KeyCode.Space && k <= KeyCode.Tilde) _pendingText += (char)k; } }
        internal static void Release(KeyCode k) { lock (_held) _pendingUp.Add(k); }
        internal static void ResetAll() { lock (_held) { _held.Clear(); _down.Clear(); _up.Clear(); _pendingDown.Clear(); _pendingUp.Clear(); } }

        // Keys pressed between frames are down in the next frame; EndFrame moves them on.
        internal static void BeginFrame()
        {
            lock (_held)
            {
                _down.Clear(); _up.Clear();
                foreach (var k in _pendingDown) if (_held.Add(k)) _down.Add(k);
                foreach (var k in _pendingUp) if (_held.Remove(k)) _up.Add(k);
                _pendingDown.Clear(); _pendingUp.Clear();
                inputString = _pendingText; _pendingText = "";
            }
        }
        internal static void EndFrame() { }

        public static string[] GetJoystickNames() => new string[0];
        public static bool GetKey(KeyCode key) { lock (_held) return _held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { lock (_held) return _down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (_held) return _up.Contains(key); }
        /// <summary>
        /// An unknown key name gives false here, where Unity throws an ArgumentException. Spaces
        /// are removed and the rest is matched to a KeyCode member name case-insensitively, so only
        /// such names resolve.
        /// </summary>
        public static bool GetKey(string name) => TryName(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryName(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryName(name, out var k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// Every axis name except "Mouse ScrollWheel" reads 0 and none is checked. Unity reads the
        /// axes set up in its Input Manager and throws for an undefined one.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        /// <summary>
        /// Always false here, while Unity reads the configured virtual button and throws for an
        /// undefined name.
        /// </summary>
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static void ResetInputAxes() => ResetAll();

        private static bool TryName(string name, out KeyCode key)
        {
            name = name.Replace(" ", "");
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return Enum.TryParse(name, true, out key);
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        
    }
    public enum CursorMode { Auto, ForceSoftware }
}
