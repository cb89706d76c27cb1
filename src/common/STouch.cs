using UnityEngine;

namespace common
{
    public enum SimpleGestureType
    {
        Unknown,
        Holding,
        Moving,
    }

    public enum GestureType
    {
        TwoFingers,
    }

    /// <summary>
    /// One finger's touch as STouchPad sees it; the object is kept from frame to frame while the
    /// finger is down.
    /// </summary>
    public class STouch
    {
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 deltaPosition;
        public int tapCount;
        public float deltaTime;
        public int touchId;
        public float startTime;
        public Vector2 startPosition;
        public SimpleGestureType simpleGestureType = SimpleGestureType.Unknown;
    }

    public class SGesture
    {
        public GestureType gestureType;
    }
}
