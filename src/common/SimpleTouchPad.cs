/*
 * Holds the two-finger gesture payload, the input adapter over Unity's touch API, and a second
 * lazy singleton holder. STouchInput.GetTouch converts Unity Touch data into STouch objects,
 * updating a caller-supplied STouch in place so position deltas and start data carry across
 * frames, and returns null when no touch exists at that index. Holding Left Alt makes
 * CheckSimulatingTwoFingers track mouse positions for a simulated second finger.
 * InstanceTemplateWrapper works like InstanceTemplate but for DestroyableInstance types, calling
 * OnInstanceDestroy on teardown.
 */
using System;

using UnityEngine;

namespace common
{
    /// <summary>
    /// Built fresh each frame by STouchPad; index 0 of both arrays is the first finger and index 1
    /// the second.
    /// </summary>
    public class SGestureTwoFingers : SGesture
    {
        public SGestureTwoFingers()
        {
            gestureType = GestureType.TwoFingers;
        }

        public Vector2[] startPosition = new Vector2[2];
        /// <summary>
        /// Vector from the first finger's start position to the second's.
        /// </summary>
        public Vector2 startDirection;

        public Vector2[] position = new Vector2[2]; // position during touch current frame
        public Vector2 direction;               // direction between position[0] and position[1]

        public Quaternion deltaRotation;        // rotation during from startDirction to deltaDirection

        public float startTime;                 // time when touch begins
        public float deltaTime;                 // delta time passed since last frame
    }

    /// <summary>input可能会被UNITY改变, TouchInput用自己的实现更好, 统一为STouch, 并能模拟2个指头的情形(通过鼠标)</summary>
    public class STouchInput
    {
        public static Vector2 invalidTouchPos = new Vector2(-1.0f, -1.0f);
        /// <summary>
        /// Null is the no-touch value; STouchPad tests its slots against null to detect an absent
        /// finger.
        /// </summary>
        public static STouch invalidTouch = null;

        /// <summary>
        /// Read live from Unity on each access, so it can differ from the number of slots the pad
        /// refreshes.
        /// </summary>
        public int touchCount { get { return Input.touchCount; } }

        /// true if the previous check was in 2 fingers simulating.
        public bool wasSimulatingTwoFingers { get; private set; }
        private bool isSimulatingTwoFingers_ = false;
        /// <summary>
        /// Every read has a side effect: the previous value moves into wasSimulatingTwoFingers and
        /// Left Alt is sampled again, so two reads in one frame leave both equal and hide a press
        /// that began that frame.
        /// </summary>
        public bool isSimulatingTwoFingers
        {
            get
            {
                wasSimulatingTwoFingers = isSimulatingTwoFingers_;
                isSimulatingTwoFingers_ = Input.GetKey(KeyCode.LeftAlt);
                return isSimulatingTwoFingers_;
            }
        }

        /// <summary>
        /// Overwritten from STouchPad.movingTolerance at the start of every pad Update.
        /// </summary>
        public int movingTolerance = 5;
        public float movingToMinLerance = 0.5f;      // set as a limit of moving change.

        public float tapTimeTolerance = 0.5f;

        private Vector3 startPosition;                  // just for simulating
        private Vector3 secondaryPosition;              // just for simulating

        private Vector2[] prevTouchPos = new Vector2[2];
        private int[] tapCount = new int[2];
        private float[] touchStartTime = new float[2];
        private float[] touchActionTime = new float[2];

        public void CheckSimulatingTwoFingers()
        {
            // On the first frame Left Alt is held, both points snap to the mouse; while it stays
            // held only secondaryPosition follows, so startPosition stays where the press began.
            // Pressed at (100,200) and dragged to (160,200), the two points end up 60 pixels
            // apart.
            if (isSimulatingTwoFingers)
            {
                if (!wasSimulatingTwoFingers)
                {
                    startPosition = secondaryPosition = Input.mousePosition;
                }
                else
                {
                    secondaryPosition = Input.mousePosition;
                }
            }
        }

        private STouch TranslateTouchToSTouch(Touch touch, int touchId, STouch stouch)
        {
            STouch stouchResult;
            if (stouch != null)
            {
                stouchResult = stouch;
            }
            else
            {
                stouchResult = new STouch();
            }

            stouchResult.phase = touch.phase;

            // Measured from the position the previous frame left on the reused STouch, so this
            // line must come before position is overwritten.
            stouchResult.deltaPosition = touch.position - stouchResult.position;
            stouchResult.position = touch.position;
            stouchResult.tapCount = touch.tapCount;
            stouchResult.deltaTime = touch.deltaTime;
            stouchResult.touchId = touchId;

            // Start data is stamped only on Began, with realtimeSinceStartup, the clock STouchPad
            // compares holdingTime, swipeTime and clickTime against; later frames keep it.
            if (stouchResult.phase == TouchPhase.Began)
            {
                stouchResult.startTime = Time.realtimeSinceStartup;
                stouchResult.startPosition = stouchResult.position;
            }
            return stouchResult;
        }

        public STouch GetTouch(int touchId, STouch touch = null)
        {
            // Indexes at or beyond Unity's current touchCount give null instead of calling
            // Input.GetTouch.
            if(touchId < touchCount)
                return TranslateTouchToSTouch(Input.GetTouch(touchId), touchId, touch);
            return invalidTouch;
        }

        private STouch GetMouseTouch(int touchId, STouch touch)
        {
            STouch stouchResult;
            if (touch != null)
            {
                stouchResult = touch;
            }
            else
            {
                stouchResult = new STouch();
            }
            stouchResult.touchId = touchId;

            float touchTimeDelta = Time.realtimeSinceStartup - touchStartTime[touchId];
            if (touchTimeDelta > tapTimeTolerance)
            {
                tapCount[touchId] = 0;
            }

            if (Input.GetMouseButton(0))
            {
                stouchResult.position = GetMousePosition(touchId);

                if (Input.GetMouseButtonDown(0))
                {
                    stouchResult.phase = TouchPhase.Began;
                    stouchResult.deltaPosition = Vector2.zero;
                    stouchResult.deltaTime = 0.0f;
                    stouchResult.tapCount = ++tapCount[touchId];

                    stouchResult.startTime = Time.realtimeSinceStartup;
                    stouchResult.startPosition = stouchResult.position;

                    touchStartTime[touchId] = stouchResult.startTime;
                    touchActionTime[touchId] = Time.realtimeSinceStartup;
                    prevTouchPos[touchId] = stouchResult.position;

                    return stouchResult;
                }

                Vector2 positionDelta = stouchResult.position - prevTouchPos[touchId];
                if (positionDelta.sqrMagnitude < movingTolerance * movingTolerance && positionDelta.sqrMagnitude > movingToMinLerance * movingToMinLerance)
                {
                    stouchResult.phase = TouchPhase.Stationary;
                }
                else if (positionDelta.sqrMagnitude > movingTolerance * movingTolerance)
                {
                    stouchResult.phase = TouchPhase.Moved;
                }
                else
                {
                    stouchResult.phase = (TouchPhase)(-1);
                }

                stouchResult.deltaPosition = positionDelta;
                stouchResult.deltaTime = Time.realtimeSinceStartup - touchActionTime[touchId];
                stouchResult.tapCount = tapCount[touchId];

                prevTouchPos[touchId] = stouchResult.position;
                touchActionTime[touchId] = Time.realtimeSinceStartup;

                return stouchResult;
            }

            if (Input.GetMouseButtonUp(0))
            {
                stouchResult.phase = TouchPhase.Ended;
                stouchResult.position = GetMousePosition(touchId);
                stouchResult.deltaPosition = stouchResult.position - prevTouchPos[touchId];
                stouchResult.deltaTime = Time.realtimeSinceStartup - touchActionTime[touchId];
                stouchResult.tapCount = tapCount[touchId];

                return stouchResult;
            }

            return invalidTouch;
        }

        /// <summary>模拟2个指头的情况下，两个鼠标的位置, 如果有一个模拟鼠标增加一个手指值. </summary>
        private Vector2 GetMousePosition(int touchId)
        {
            if (touchId == 0)
            {
                if (isSimulatingTwoFingers)
                    return startPosition;
                else
                    return Input.mousePosition;
            }
            else if(touchId == 1 && isSimulatingTwoFingers)
            {
                return GetSecondarySimluatingPosition();
            }

            return invalidTouchPos;
        }

        private Vector2 GetSecondarySimluatingPosition()
        {
            return secondaryPosition;
        }

    }// class STouchInput

}//namespace Common

/// <summary>
/// Lazily creates one T through its parameterless constructor, with the same double-checked lock as
/// InstanceTemplate.
/// </summary>
public class InstanceTemplateWrapper<T> where T : DestroyableInstance
{
    private static T instance_;
    private static readonly object locker = new object();

    public static T instance
    {
        get
        {
            if (instance_ == null)
            {
                lock (locker)
                {
                    if (instance_ == null)
                        instance_ = Activator.CreateInstance<T>();
                }
            }
            return instance_;
        }
    }

    /// <summary>
    /// Calls OnInstanceDestroy on the live instance, then resets the field so the next read of
    /// instance builds a new one; with no instance it only resets.
    /// </summary>
    public static void DestroyInstance()
    {
        lock (locker)
        {
            if (instance_ != null)
            {
                instance_.OnInstanceDestroy();
            }
            instance_ = default(T);
        }
    }
}
