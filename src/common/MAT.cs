/*
 * Singleton SDK wrapper whose tracking and login methods have empty bodies; its only working step
 * is detaching its pause handler when the object is destroyed.
 */
using UnityEngine;

namespace common
{
    public class MAT : SdkInstance<MAT>
    {
        public bool initialized { get; private set; }

        public override void Init()
        {
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unsubscribe from the shared pause event so a destroyed instance gets no further
            // pause calls.
            CommonApplication.onAppPause -= OnAppPause;
        }
        void OnAppPause(bool pauseStatus)
        {
        }

        public void SetDebugMode(bool debug)
        {
        }

        public void Registration(string uid)
        {
        }

        public void Login(string uid, string username)
        {
        }

        public void PurchaseSuccess(string orderId, string productName, string currencyCode, float currencyAmount)
        {
        }
    }
}
