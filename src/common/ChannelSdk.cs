using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using SimpleJSON;

namespace common
{
    public class ChannelSdk : SdkInstance<ChannelSdk>
    {
        private class EventReceiver : MonoBehaviour
        {
            void _MethodCall(string strObj)
            {
                JSONClass jObj = JSON.Parse(strObj) as JSONClass;
                var field = new List<System.Reflection.FieldInfo>(typeof(Callbacks).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)).
                    Find(f => f.Name == jObj["method"].Value);
                object callback = field.GetValue(ChannelSdk.instance.callbacks);
                if (null == callback) return;

                var inv = field.FieldType.GetMethod("Invoke");
                var paramsInfo = inv.GetParameters();

                JSONArray jArgs = jObj["args"] as JSONArray;
                object[] invokeArgs = new object[jArgs.Count];
                for (int i = 0; i < jArgs.Count - 1; ++i)
                {
                    var newType = paramsInfo[i].ParameterType;
                    if (newType.IsEnum) newType = typeof(int);
                    var newVal = Convert.ChangeType(jArgs[i].Value, newType);
                    if (newType == typeof(string))
                    {
                        newVal = ((string)newVal).Trim();
                    }
                    invokeArgs[i] = newVal;
                }
                invokeArgs[jArgs.Count - 1] = jArgs[jArgs.Count - 1];
                inv.Invoke(callback, invokeArgs);
            }
        }

#region public members
        public enum InitStatus : int
        {
            Success = 0,
            Initing = 1,
            Failed = -1,
        }
        public enum LoginResult : int
        {
            Success = 0,
            Failed = -1,
            Cancelled = -2,
        }
        public enum LoginType : int
        {
            Anonymous = 1,
            Facebook = 2,
        }
        public enum UpdateResult : int
        {
            None = 0,
            Cancelled = 1,
        }
        public enum SocialType : int
        {
            Anonymous = 1,
            Facebook = 2,
        }
        public enum LogoutResult : int
        {
            Success = 0,
            Failed = -1,
        }
        public enum PayResult : int
        {
            Processing = 1,
            Success = 0,
            Failed = -1,
            Cancelled = -2,
        }
        public enum PaymentCompleteResult : int
        {
            Success = 0,
            Failed = -1,
        }
        public enum RedeemResult : int
        {
            Success = 0,
            Failed = -1,
        }
        public enum ShareResult : int
        {
            Success = 0,
            Failed = -1,
            Cancelled = -2,
        }

        public struct Callbacks
        {
            public delegate void OnSplashEnd(JSONClass extra);
            public delegate void OnCheckedUpdate(UpdateResult result, JSONClass extra);
            public delegate void OnLoginResult(LoginResult result, string msg, string id, string name, string token, JSONClass extra);
            public delegate void OnServerSelected(string serverId, string serverName, string ip, int port, int status, JSONClass extra);
            public delegate void OnServerChecked(string serverId, bool isOk, string msg, JSONClass extra);
            public delegate void OnPreprocessUnfinishedPaymentResult(PayResult result, string msg, JSONClass extra);
            public delegate void OnOrderCreated(string orderId, JSONClass extra);
            public delegate void OnPaymentResult(PayResult result, string msg, JSONClass extra);
            public delegate void OnPaymentCompleteResult(PaymentCompleteResult result, string msg, JSONClass extra);
            public delegate void OnRedeemResult(RedeemResult result, string msg, JSONClass extra);
            public delegate void OnShared(ShareResult result, string msg, JSONClass extra);
            /// Called when user should be re-login
            public delegate void OnSessionInvalid(JSONClass extra);
            public delegate void OnLoggedOut(LogoutResult result, JSONClass extra);
            public delegate void OnExit(JSONClass extra);
            public OnSplashEnd onSplashEnd;
            public OnCheckedUpdate onCheckedUpdate;
            public OnLoginResult onLoginResult;

            public OnServerSelected onServerSelected;
            public OnServerChecked onServerChecked;

            public OnPreprocessUnfinishedPaymentResult onPreprocessUnfinishedPaymentResult;
            public OnOrderCreated onOrderCreated;
            public OnPaymentResult onPaymentResult;
            public OnPaymentCompleteResult onPaymentCompleteResult;

            public OnRedeemResult onRedeemResult;
            public OnShared onShared;

            public OnSessionInvalid onSessionInvalid;
            public OnLoggedOut onLoggedOut;
            public OnExit onExit;
        }
#endregion

#region public implementation
        const string kTencentLoginType = "TencentLoginType";

        private static GameObject gameObj;
        public Callbacks callbacks = default(Callbacks);

        private static AndroidJavaObject javaObj;
        private static AndroidJavaClass clsConfigManifest;

        public string TencentPlatform = string.Empty;
        public int TencentAutoLogin = 0;

        public ChannelSdk()
        {
            _Init();
        }

        static bool isInitialized = false;
        public void Splash()
        {
            javaObj.Call("splash");
        }

        private void _Init()
        {
            if (isInitialized) return;

            gameObj = new GameObject("ChannelSdk");
            gameObj.AddComponent<EventReceiver>();
            UnityEngine.Object.DontDestroyOnLoad(gameObj);

            javaObj = new AndroidJavaClass("net.velrerex.channelsdk.ChannelSdkUnity").CallStatic<AndroidJavaObject>("instance");
            SetInfo("uuid", Device.uuid);

            clsConfigManifest = new AndroidJavaClass("net.velrerex.channelsdkinterface.ConfigManifest");
            isInitialized = true;
        }

        public AndroidJavaObject GetCurrentActivity()
        {
            var selfJavaClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            return selfJavaClass.GetStatic<AndroidJavaObject>("currentActivity");
        }

        private AndroidJavaObject JsonCSharpToJava(JSONClass jCSharp)
        {
            if (null != jCSharp)
            {
                var sb = new System.Text.StringBuilder();
                jCSharp.ToString(ref sb);
                return new AndroidJavaObject("org.json.JSONObject", sb.ToString());
            }
            else
            {
                return new AndroidJavaObject("org.json.JSONObject");
            }
        }

        private JSONClass JsonJavaToCSharp(AndroidJavaObject jJava)
        {
            if (null == jJava) return null;

            string jsonStrCase = jJava.Call<string>("toString");
            return JSON.Parse(jsonStrCase) as JSONClass;
        }

        public override void Init()
        {
            javaObj.Call("init");
        }

        public InitStatus GetInitStatus(JSONClass extra)
        {
            return (InitStatus)GetSdk()
                .Call<int>("getInitStatus", JsonCSharpToJava(extra));
        }

        public void SetInfo(string key, string value)
        {
            javaObj.Call("setInfo", key, value);
        }

        public void SetManifestMeta(string key, string value)
        {
            clsConfigManifest.CallStatic("setMetaString", key, value);
        }

        public bool HasSdk()
        {
            return javaObj.Call<bool>("hasSdk");
        }
        public string GetSdkName()
        {
            return javaObj.Call<string>("getSdkName");
        }

        public string GetChannelLoginTypeName()
        {
            string name = GetSdkName().ToLower();
            if (name == "mol")
            {
                name = string.Empty;
            }
            return name;
        }

        private AndroidJavaObject GetSdk()
        {
            return javaObj.Call<AndroidJavaObject>("getSdk");
        }

        public bool IsMethodSupported(string methodName)
        {
            if (!HasSdk()) return false;
            methodName = methodName[0].ToString().ToLowerInvariant() + methodName.Substring(1);
            return GetSdk().Call<bool>("isMethodSupported", methodName);
        }

        public void CheckUpdate(JSONClass extra)
        {
            GetSdk().Call("checkUpdate", JsonCSharpToJava(extra));
        }

        public void SaveTenecntLoginType()
        {
            Toast.Show("SaveTenecntLoginType : type: " + TencentPlatform);
            PlayerPrefs.SetString(kTencentLoginType, TencentPlatform);
            PlayerPrefs.Save();
        }

        public string GetTenecntLoginType()
        {
            string tVal = PlayerPrefs.GetString(kTencentLoginType , string.Empty);
            Toast.Show("GetTenecntLoginType : type: " + tVal);
            return tVal;
        }

        public void Login(JSONClass extra)
        {
            if (ChannelSdk.instance.GetChannelLoginTypeName() == "tencent")
            {
                if (string.IsNullOrEmpty(TencentPlatform))
                {
                    TencentPlatform = GetTenecntLoginType();
                }
                if (!string.IsNullOrEmpty(TencentPlatform))
                {
                    if (null == extra)
                    {
                        extra = new JSONClass();
                    }
                    extra.Add("platform", TencentPlatform);
                }
                if (null == extra)
                {
                    extra = new JSONClass();
                }
                extra.Add("isAuto", new JSONData(TencentAutoLogin));
                TencentAutoLogin = 0;
            }
            GetSdk().Call("login", JsonCSharpToJava(extra));
        }
        public bool IsLoggedIn(JSONClass extra)
        {
            return GetSdk().Call<bool>("isLoggedIn", JsonCSharpToJava(extra));
        }

        public void ServerList(JSONClass extra)
        {
            GetSdk().Call("serverList", JsonCSharpToJava(extra));
        }

        public void CheckServer(string serverId, JSONClass extra)
        {
            GetSdk().Call("checkServer", serverId, JsonCSharpToJava(extra));
        }

        public void MemberCenter(JSONClass extra)
        {
            GetSdk().Call("memberCenter", JsonCSharpToJava(extra));
        }

        public JSONClass GetProductDetails(string itemId, JSONClass extra)
        {
            var ret = GetSdk().Call<AndroidJavaObject>("getProductDetails", itemId, JsonCSharpToJava(extra));
            var jRet = JsonJavaToCSharp(ret);
            if (jRet == null || jRet.Count == 0) return null;
            return jRet;
        }

        public void PreprocessUnfinishedPayment(string itemId, string orderId, JSONClass extra)
        {
            GetSdk().Call("preprocessUnfinishedPayment", itemId, orderId, JsonCSharpToJava(extra));
        }

        public void Pay(string orderId, string storeSpecificId, string priceString, string title, string description, string currencyCode, float localizedPrice, string orderDescription, JSONClass extra)
        {
            GetSdk().Call("pay", orderId, storeSpecificId, priceString, title, description, currencyCode, localizedPrice, orderDescription, JsonCSharpToJava(extra));
        }

        public void PaymentComplete(string orderId, JSONClass extra)
        {
            GetSdk().Call("paymentComplete", orderId, JsonCSharpToJava(extra));
        }

        public void Redeem(JSONClass extra)
        {
            GetSdk().Call("redeem", JsonCSharpToJava(extra));
        }

        public void Share(SocialType social, JSONClass extra)
        {
            GetSdk().Call("share", (int)social, JsonCSharpToJava(extra));
        }

        public void Logout(JSONClass extra)
        {
            GetSdk().Call("logout", JsonCSharpToJava(extra));
        }
        public void SwitchAccount(JSONClass extra)
        {
            GetSdk().Call("switchAccount", JsonCSharpToJava(extra));
        }
        public void Exit(JSONClass extra)
        {
            GetSdk().Call("exit", JsonCSharpToJava(extra));
        }

        public void TrackEvent(string eventId, JSONClass extra)
        {
            GetSdk().Call("trackEvent", eventId, JsonCSharpToJava(extra));
        }

        #endregion

        #region Private implementation

        string InvokeObjc(string method, params object[] args)
        {
            JSONClass jObj = new JSONClass();
            jObj.Add("method", method);
            JSONArray jArgs = new JSONArray();
            if (null == args) args = new object[1];
            foreach (var arg in args)
            {
                if (null == arg)
                {
                    jArgs.Add(string.Empty);
                }
                else if (arg is JSONNode)
                {
                    jArgs.Add(arg as JSONNode);
                }
                else
                {
                    jArgs.Add(arg.ToString());
                }
            }
            jObj.Add("args", jArgs);
            return string.Empty;
        }
#endregion
#if UNITY_EDITOR || UNITY_ANDROID
        class ChannelSdkTest
        {
            static string orderId;
            [FloatingDebug.Item("ChannelSdk", "Entrance", FloatingDebug.ItemAttribute.Type.MoreButtons)]
            static SortedDictionary<string, IGrouping<string, KeyValuePair<string, System.Reflection.MethodInfo>>> Entrance()
            {
                var methodCall = typeof(ChannelSdkTest).GetMethod("_Call", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                var dict = new Dictionary<string, IGrouping<string, KeyValuePair<string, System.Reflection.MethodInfo>>>(
                    typeof(ChannelSdk).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).
                        Select(m => new KeyValuePair<string, System.Reflection.MethodInfo>(m.Name, methodCall)).
                        GroupBy(m => "ChannelSdk").
                        ToDictionary(kv => kv.Key)
                );

                return new SortedDictionary<string, IGrouping<string, KeyValuePair<string, System.Reflection.MethodInfo>>>(dict);
            }

            static void _Call(string methodName)
            {
                System.Reflection.MethodInfo methodInfo = typeof(ChannelSdkTest).GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (methodInfo == null)
                {
                    methodInfo = typeof(ChannelSdk).GetMethod(methodName, new Type []{typeof(JSONClass)});

                    if (methodInfo != null) methodInfo.Invoke(ChannelSdk.instance, new object[]{ null});
                    return;
                }
                methodInfo.Invoke(null, null);
            }

            ///////////////////////////////////////
            static void IsMethodSupported()
            {
                ChannelSdk.instance.IsMethodSupported("Login");
                ChannelSdk.instance.IsMethodSupported("login");
                ChannelSdk.instance.IsMethodSupported("logout");
            }

            [FloatingDebug.Item("ChannelSdk", "LoginAnonymous", FloatingDebug.ItemAttribute.Type.Normal)]
            static void LoginAnonymous()
            {
                JSONClass extra = new JSONClass();
                extra.Add("login_type", new JSONData((int)LoginType.Anonymous));
                ChannelSdk.instance.Login(extra);
            }

            [FloatingDebug.Item("ChannelSdk", "LoginFacebook", FloatingDebug.ItemAttribute.Type.Normal)]
            static void LoginFacebook()
            {
                JSONClass extra = new JSONClass();
                extra.Add("login_type", new JSONData((int)LoginType.Facebook));
                ChannelSdk.instance.Login(extra);
            }

            static void CheckServer()
            {
                ChannelSdk.instance.CheckServer("server_a", null);
            }

            static void GetProductDetails()
            {
                ChannelSdk.instance.GetProductDetails("yh.sot.gp.coin0499", null);
            }

            static void Pay()
            {
                var extra = new JSONClass();
                extra.Add("server_id", "1");
                extra.Add("server_name", "s1");
                extra.Add("game_user_id", "u01");
                extra.Add("game_user_name", "u01name");
                extra.Add("level", "11");
                extra.Add("virtual_currency", "virtual currency 01");
                extra.Add("virtual_currency_balance", "311");
                extra.Add("vip_level", "3");
                extra.Add("game_union", "union01");

                orderId = Guid.NewGuid().ToString().Replace('-', 'b');
                ChannelSdk.instance.Pay(orderId, "yh.sot.gp.coin0499", "CNY t1", "t1 title", "t1 desc", ChannelSdk.instance.GetSdkName() == "MOL" ? "USD" : "CNY", 1.0f, "t1 desc order", extra);
            }
            
            static void PaymentComplete()
            {
                ChannelSdk.instance.PaymentComplete(orderId == null ? Guid.NewGuid().ToString().Replace('-', 'b') : orderId , null);
            }

            static void Share()
            {
                var extra = new JSONClass();
                extra.Add("title", "Test title " + MyTime.localUtcTimeStamp);
                extra.Add("description", "test description " + MyTime.localUtcTimeStamp);
                extra.Add("icon_url", "http://images.example/icons/1024.png");
                extra.Add("link_url", "http://google.com");
                ChannelSdk.instance.Share(SocialType.Facebook, extra);
            }

            static void TrackEvent()
            {
                JSONClass extra = new JSONClass();
                extra.Add("server_id", new JSONData(11));
                extra.Add("server_name", "_Test_server");
                extra.Add("user_id", "Test_user_id");
                extra.Add("user_name", "Test_user_name");
                extra.Add("level", new JSONData(1));
                extra.Add("game_uid", new JSONData(2));
                var resourceBalance = new JSONArray();
                for (int i = 0; i < 10; ++i)
                {
                    resourceBalance.Add(new JSONData(0));
                }
                extra.Add("resource_balance", resourceBalance);
                extra.Add("user_clan_name", "test_user_clan_name");
                extra.Add("register_time", new JSONData(MyTime.localUtcTimeStamp));
                extra.Add("first_login", new JSONData(true));
                ChannelSdk.instance.TrackEvent("LoginSuccess", extra);

                extra["first_login"] = new JSONData(false);
                ChannelSdk.instance.TrackEvent("LoginSuccess", extra);


                ChannelSdk.instance.TrackEvent("track01", null);

                extra = new JSONClass();
                extra.Add("k1", "v1");
                extra.Add("k2", "v2");
                ChannelSdk.instance.TrackEvent("track02", extra);
            }
        }
#endif
    }
}
