/*
 * Turns per-frame touches into events. Each Update refreshes up to supportedTouchCount reusable
 * STouch slots from STouchInput, then either raises a two-finger gesture when exactly two touches
 * are down, or classifies finger 0 alone. The simpleGestureType stored on a reused STouch carries
 * what happened in earlier frames of that touch, so its Ended frame can choose long tap, swipe or
 * click. All timing uses Time.realtimeSinceStartup, the same clock STouchInput stamps startTime
 * with.
 */
using UnityEngine;

namespace common
{
    /// <summary>触摸 +1 的功能, 纯C#
    /// </summary>
    public class STouchPad : InstanceTemplate<STouchPad >
    {
        /// <summary>
        /// Size of the touches array; supportedTouchCount must not exceed it, or Update indexes
        /// past the end.
        /// </summary>
        private const int maxSupportedTouchCount = 10;

        public int supportedTouchCount = 2;
        /// <summary>
        /// Seconds after a touch's startTime: a stationary touch past holdingTime is holding, a
        /// moving touch ending within swipeTime is a swipe, and an unclassified touch ending within
        /// clickTime is a click.
        /// </summary>
        public float holdingTime = 0.5f;
        public float swipeTime = 0.3f;
        public float clickTime = 0.2f;

        public int movingTolerance = 5;

        // callback on simple single finger touch
        public delegate void TouchStartHandler(STouch touch);
        public delegate void TouchUpHandler(STouch touch);
        public delegate void TouchMoveHandler(STouch touch);
        public delegate void ClickHandler(STouch touch);
        public delegate void TouchHoldHandler(STouch touch);
        public delegate void LongTapHandler(STouch touch);
        public delegate void SwipeHandler(STouch touch);

        public event TouchStartHandler OnTouchStart;
        public event TouchUpHandler OnTouchUp;
        public event TouchMoveHandler OnTouchMove;
        public event TouchMoveHandler OnTouchStationary;
        public event ClickHandler OnClick;
        public event TouchHoldHandler OnTouchHold;
        public event LongTapHandler OnLongTap;
        public event SwipeHandler OnSwipe;

        // callback on 2 fingers touch
        public delegate void GestureHandler(SGesture gesture);
        public delegate void GestureEndHandler();

        public event GestureHandler OnTwoFingersGesture;
        public event GestureEndHandler OnTwoFingersGestureEnd;

        /// <summary>
        /// Each slot is passed back to STouchInput.GetTouch on the next frame so the same object is
        /// updated in place; it becomes null when that finger index is absent.
        /// </summary>
        STouch[] touches = new STouch[maxSupportedTouchCount];
        STouchInput input = new STouchInput();
        private enum EventName { OnTouchStart, OnTouchUp, OnTouchMove, OnTouchStationary, OnTouchHold,OnLongTap, OnClick, OnSwipe, OnTowFingersGesture, OnTowFingersGestureEnd }

        /// <summary>
        /// True while frames take the two-finger path, so the end event fires once, on the first
        /// frame that leaves it.
        /// </summary>
        bool isInTwoFingerGestureDur = false;
        public void Update()
        {
            input.movingTolerance = movingTolerance;
            input.CheckSimulatingTwoFingers();
            bool hasTwoMoreTouches = false;
            for (int i = 0; i < supportedTouchCount; i++)
            {
                touches[i] = input.GetTouch(i,touches[i]); 
                if ( i >= 1 && touches[i] != null )
                {
                    hasTwoMoreTouches = true;
                }
            }

            // Both conditions are needed: Unity must report exactly two touches and a second slot
            // must be filled. With three fingers down touchCount is 3, so the single-finger path
            // runs on finger 0 instead.
            if (input.touchCount == 2 && hasTwoMoreTouches)
            {
                STouch touch0 = touches[0];
                STouch touch1 = touches[1];

                SGestureTwoFingers twoFingersGesture = new SGestureTwoFingers();

                twoFingersGesture.startDirection = touch1.startPosition - touch0.startPosition;
                twoFingersGesture.direction = touch1.position - touch0.position;

                Vector2 pos0 = ( touch0.position - touch0.deltaPosition );
                Vector2 pos1 = (touch1.position - touch1.deltaPosition );

                var deltaDir = pos1 - pos0;

                // Rotation from last frame's finger-to-finger vector to this frame's, so listeners
                // get the per-frame turn, not the turn since the gesture began; a vector that went
                // from (1,0) to (0,1) gives a 90-degree turn about z.
                twoFingersGesture.deltaRotation = Quaternion.FromToRotation(deltaDir,twoFingersGesture.direction);
                twoFingersGesture.startTime = touch0.startTime;
                twoFingersGesture.deltaTime = touch0.deltaTime;
                twoFingersGesture.position[0] = touch0.position;
                twoFingersGesture.position[1] = touch1.position;
                twoFingersGesture.startPosition[0] = touch0.startPosition;
                twoFingersGesture.startPosition[1] = touch1.startPosition;

                isInTwoFingerGestureDur = true;
                RaiseGestureEvent(EventName.OnTowFingersGesture, twoFingersGesture);

            }
            else
            {
                if (isInTwoFingerGestureDur)
                {
                    isInTwoFingerGestureDur = false;
                    RaiseGestureEvent(EventName.OnTowFingersGestureEnd, null);
                }

                CheckSingleTouchEvents();
            }
        }
        
        private void CheckSingleTouchEvents()
        {
            // Only finger 0 is classified; the other slots are read only by the two-finger path.
            STouch touch = touches[0];
            if (touch == null)
            {
                return;
            }

            if (touch.phase == TouchPhase.Began)
            {
                RaiseEvent(EventName.OnTouchStart, touch);
            }
            else if (touch.phase == TouchPhase.Stationary)
            {
                // With holdingTime 0.5, a touch begun at 10.0 fires OnTouchHold on every
                // stationary frame after 10.5, each followed by OnTouchStationary.
                if (Time.realtimeSinceStartup > touch.startTime + holdingTime)
                {
                    touch.simpleGestureType = SimpleGestureType.Holding;
                    RaiseEvent(EventName.OnTouchHold, touch);
                }
                RaiseEvent(EventName.OnTouchStationary, touch);
            }
            else if (touch.phase == TouchPhase.Moved)
            {
                // The latest classification wins: a touch that moves after holding, or rests past
                // holdingTime after moving, is reclassified.
                touch.simpleGestureType = SimpleGestureType.Moving;
                RaiseEvent(EventName.OnTouchMove, touch);
            }
            else if (touch.phase == TouchPhase.Ended)
            {
                // With swipeTime 0.3 and clickTime 0.2, a touch begun at 10.0 that moved and ended
                // at 10.25 is a swipe, and an unclassified one ending at 10.15 is a click;
                // OnTouchUp follows every case.
                if (touch.simpleGestureType == SimpleGestureType.Holding)
                {
                    RaiseEvent(EventName.OnLongTap, touch);
                }
                else if (touch.simpleGestureType == SimpleGestureType.Moving)
                {
                    if (Time.realtimeSinceStartup < touch.startTime + swipeTime)
                    {
                        RaiseEvent(EventName.OnSwipe, touch);
                    }
                }
                else if (touch.simpleGestureType == SimpleGestureType.Unknown)
                {
                    if (Time.realtimeSinceStartup < touch.startTime + clickTime)
                    {
                        RaiseEvent(EventName.OnClick, touch);
                    }
                }
                RaiseEvent(EventName.OnTouchUp, touch);
            }
        }

        private void RaiseGestureEvent(EventName eventName, SGesture gesture)
        {
            switch (eventName)
            {
                case EventName.OnTowFingersGesture:
                    if (OnTwoFingersGesture != null)
                        OnTwoFingersGesture(gesture);
                    break;
                case EventName.OnTowFingersGestureEnd:
                    if (OnTwoFingersGestureEnd != null)
                        OnTwoFingersGestureEnd();
                    break;
                default:
                    break;
            }           
        }

        private void RaiseEvent(EventName eventName, STouch touch)
        {
            switch (eventName)
            {
                // Each event is tested for null because invoking one with no subscribers throws;
                // the two-finger names fall to default here.
                case EventName.OnTouchStart: if(OnTouchStart != null) OnTouchStart(touch); break;
                case EventName.OnTouchUp: if (OnTouchUp != null) OnTouchUp(touch); break;
                case EventName.OnTouchStationary: if (OnTouchStationary != null) OnTouchStationary(touch); break;
                case EventName.OnTouchMove: if (OnTouchMove != null) OnTouchMove(touch); break;
                case EventName.OnTouchHold: if (OnTouchHold != null) OnTouchHold(touch); break;
                case EventName.OnLongTap: if (OnLongTap != null) OnLongTap(touch); break;
                case EventName.OnSwipe:if (OnSwipe != null) OnSwipe(touch); break;
                case EventName.OnClick: if (OnClick != null) OnClick(touch); break;
                default:
                    break;
            }
        }
    }

}//namespace Common
