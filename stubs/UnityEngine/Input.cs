// Stand-in for the Unity engine: Input (its state set by EngineHost, read per frame), Time, Application and
// Debug (printed to standard output).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// KeyCode defines only None and Space in this stub, while Unity's KeyCode has a value for
    /// every key and mouse button, so any other key has to be cast from its number.
    /// </summary>
    public enum KeyCode { None = 0, Space = 32 }

    public static class Input {
        // What the host side has set; copied into the frame's state at the start of each Step.
        internal static Vector3 hostMouse;
        internal static readonly bool[] hostButtons = new bool[3];
        internal static readonly HashSet<KeyCode> hostKeys = new HashSet<KeyCode>();
        internal static float hostScroll;

        static readonly bool[] buttons = new bool[3], previousButtons = new bool[3];
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static Vector3 mouse, mouseMotion;

        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetMouseButton(int button) => buttons[Check(button)];
        public static bool GetMouseButtonDown(int button) => buttons[Check(button)] && !previousButtons[button];
        public static bool GetMouseButtonUp(int button) => !buttons[Check(button)] && previousButtons[button];
        public static bool GetKey(KeyCode key) => keys.Contains(key);

        public static float GetAxis(string axisName) {
            switch (axisName) {
                case "Mouse X": return mouseMotion.x * 0.1f;
                case "Mouse Y": return mouseMotion.y * 0.1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                default: throw new ArgumentException($"Input Axis {axisName} is not setup.");
            }
        }

        internal static int Check(int button) {
            if (button < 0 || button >= 3) throw new ArgumentException("Invalid mouse button index.");
            return button;
        }

        internal static void BeginFrame() {
            Array.Copy(buttons, previousButtons, 3);
            Array.Copy(hostButtons, buttons, 3);
            keys.Clear();
            keys.UnionWith(hostKeys);
            mouseMotion = hostMouse - mouse;
            mouse = hostMouse;
            mouseScrollDelta = new Vector2(0, hostScroll);
            hostScroll = 0;
        }

        internal static void Clear() {
            hostMouse = mouse = mouseMotion = Vector3.zero;
            Array.Clear(hostButtons); Array.Clear(buttons); Array.Clear(previousButtons);
            hostKeys.Clear(); keys.Clear();
            hostScroll = 0;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Time {
        internal static double now;
        public static float deltaTime { get; internal set; }
        public static float time => (float)now;
        public static int frameCount { get; internal set; }
    }

    public static class Application {
        internal static bool quitRequested;
        public static bool isBatchMode { get; internal set; }
        // Ends EngineHost.Run after the current frame.
        public static void Quit() => quitRequested = true;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(Text(message));
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + Text(message));
        public static void LogError(object message) => Console.WriteLine("Error: " + Text(message));
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        static string Text(object message) => message?.ToString() ?? "Null";
    }
}
