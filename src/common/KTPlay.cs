using UnityEngine;
using System;

namespace common
{
    public class KTPlay : SdkInstance<KTPlay>
    {
        bool isLogging = false;
        string loginUserId;
        public override void Init()
        {
        }

        public bool Show()
        {
            return false;
        }

        public void ShowInterstitialNotification(string id, Action<string, bool> clickCallback)
        {
        }

        public void LoginWithGameUser(string userId)
        {
        }
    }

#if (UNITY_EDITOR || UNITY_ANDROID) && USE_FLOATINGDEBUG
    class KTPLayTest
    {
        [FloatingDebug.Item("KTPlay", "Show")]
        static void Show()
        {
            var result = KTPlay.instance.Show();
            if (!result)
            {
                Toast.Show("Wait login.");
            }
        }

        [FloatingDebug.Item("KTPlay", "Interstitial")]
        static void ShowInterstitialNotification()
        {
            KTPlay.instance.ShowInterstitialNotification("test03", delegate(string id, bool finish)
            {
                Toast.Show("id " + id + ", " + finish);
            });
        }

        [FloatingDebug.Item("KTPlay", "Login")]
        static void LoginWithGameUser()
        {
            Toast.Show("Login with acc01");
            KTPlay.instance.LoginWithGameUser("FloatingDebug-" + UnityEngine.SystemInfo.deviceUniqueIdentifier);
        }

        [FloatingDebug.Item("KTPlay", "Login2")]
        static void LoginWithGameUser2()
        {
            Toast.Show("Login with acc02");
            KTPlay.instance.LoginWithGameUser("FloatingDebug2-" + UnityEngine.SystemInfo.deviceUniqueIdentifier);
        }
    }
#endif
}
