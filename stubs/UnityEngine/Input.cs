// Stand-in for Unity's input: the project reads touches, keys and the mouse through Unity's names;
// the host feeds them through the stand-in-only setters below.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public enum KeyCode
    {
        None = 0,
        LeftAlt = 308
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static Touch[] touches = new Touch[0];
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();

        public static int touchCount { get { return touches.Length; } }
        public static Touch GetTouch(int index) { return touches[index]; }
        public static bool GetKey(KeyCode key) { return keys.Contains(key); }
        public static Vector3 mousePosition { get; set; }
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButtonUp(int button) { return false; }

        /// <summary>Stand-in only: the touches of the coming frames.</summary>
        public static void SetTouches(params Touch[] current) { touches = current; }

        /// <summary>Stand-in only: holds or releases a key.</summary>
        public static void SetKey(KeyCode key, bool held) { if (held) keys.Add(key); else keys.Remove(key); }
    }
}
