// Stand-in for Unity's input: the project reads touches, keys and the mouse through Unity's names;
// the host feeds the touches through the stand-in-only setter below. No key or mouse button is
// ever held.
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

        public static int touchCount { get { return touches.Length; } }
        public static Touch GetTouch(int index) { return touches[index]; }
        public static bool GetKey(KeyCode key) { return false; }
        public static Vector3 mousePosition { get; }
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButtonUp(int button) { return false; }

        /// <summary>Stand-in only: the touches of the coming frames.</summary>
        public static void SetTouches(params Touch[] current) { touches = current; }
    }
}
