// Stand-in for Unity's Time, Input, KeyCode, Application, Debug, Canvas and Font: the members the
// plug-in, the game stand-in and the host call. Input reads the keys the host pressed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount => Engine.FrameCount;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>A key the host presses is down for the next frame and up the frame after.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        internal static void Press(KeyCode key) => Pressed.Add(key);

        internal static void NextFrame()
        {
            Up.Clear();
            Up.UnionWith(Down);
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }

        internal static void Reset()
        {
            Pressed.Clear();
            Down.Clear();
            Up.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => Down.Contains(KeyCode.Mouse0 + button);
    }

    public static class Application
    {
        internal static bool QuitRequested;
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
        public static void Quit() => QuitRequested = true;
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine("[Error : Unity] " + exception);
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Nothing is drawn here, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public class Font : Object { }
}
