/*
 * Drives the STouchPad singleton from a scene component, pushing its inspector settings into the
 * pad each frame before running the pad's Update.
 */
using UnityEngine;

namespace common
{
    public class UpdateTouchPad : MonoBehaviour
    {
        public int supportedTouchCount = 2;
        public float holdingTime = 0.5f;
        public float swipeTime = 0.3f;
        public float clickTime = 0.2f;
        public int movingTolerance = 5;

        private void Update()
        {
            // Copied every frame, so edits made at runtime apply from the next Update.
            STouchPad.instance.supportedTouchCount = supportedTouchCount;
            STouchPad.instance.holdingTime = holdingTime;
            STouchPad.instance.swipeTime = swipeTime;
            STouchPad.instance.clickTime = clickTime;
            STouchPad.instance.movingTolerance = movingTolerance;
            STouchPad.instance.Update();
        }
    }
}
