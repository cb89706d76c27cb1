using UnityEngine;
using System.Collections.Generic;

namespace common
{
    public class Helpshift : SdkInstance<Helpshift>
    {
        public override void Init()
        {
            
        }

        public void ShowFAQ(Dictionary<string, object> customData = null)
        {
        }

        public void ShowConversation(Dictionary<string, object> customData = null)
        {
        }
    }
    #region Test
#if (UNITY_EDITOR || UNITY_ANDROID) && USE_FLOATINGDEBUG

    class HelpShiftTest
    {
        [FloatingDebug.Item("HelpShift", "ShowFAQ")]
        static void ShowFAQ()
        {
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            dict.Add("aaa", "a1");
            dict.Add("bbb", "b1");
            Helpshift.instance.ShowFAQ(dict);
        }

        [FloatingDebug.Item("HelpShift", "ShowConversation")]
        static void ShowConversation()
        {
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            dict.Add("ccc", "c1");
            dict.Add("bbb", "b2");
            Helpshift.instance.ShowConversation(dict);
        }
    }

#endif
    #endregion
}
