// Stand-ins for the Java classes the project reaches through the Android bridge. They stand in for
// the Android device and the channel SDK: the activity's folders lie under Player.deviceRoot, the
// manifest's <meta-data> come from the shipped AndroidManifest.xml, and the channel SDK records each
// call and answers by sending _MethodCall to the ChannelSdk GameObject (payments answer unpaid).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

[assembly: InternalsVisibleTo("Tests")]

namespace UnityEngine.Java
{
    public class UnityPlayer
    {
        public static Activity currentActivity { get; } = new Activity();
    }

    public class Activity
    {
        internal static string filesDir { get { return Path.Combine(Player.deviceRoot, "data", Application.bundleIdentifier, "files"); } }
        internal static string externalStorage { get { return Path.Combine(Player.deviceRoot, "sdcard"); } }
        internal static string externalFilesDir { get { return Path.Combine(externalStorage, "Android", "data", Application.bundleIdentifier, "files"); } }

        public File getFilesDir() { return new File(filesDir); }
        public File getExternalFilesDir(string type) { return new File(externalFilesDir); }
        public ContentResolver getContentResolver() { return new ContentResolver(); }
        public object getSystemService(string name) { return name == "phone" ? new TelephonyManager() : null; }
    }

    public class ContentResolver
    {
    }

    public class TelephonyManager
    {
        public string getDeviceId() { return Device.Id("device_id", 15, "0123456789"); }
    }

    /// <summary>Ids of the stand-in device, made once and kept under the device folder.</summary>
    static class Device
    {
        internal static string Id(string name, int length, string alphabet)
        {
            var path = Path.Combine(Player.deviceRoot, "device", name);
            if (System.IO.File.Exists(path)) return System.IO.File.ReadAllText(path);
            var rng = new Random();
            var id = new string(Enumerable.Range(0, length).Select(_ => alphabet[rng.Next(alphabet.Length)]).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, id);
            return id;
        }
    }

    public class File
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public string getAbsolutePath() { return Path.GetFullPath(path); }
    }

    public class Environment
    {
        public static File getExternalStorageDirectory() { return new File(Activity.externalStorage); }
    }

    public class Build
    {
        public static string MODEL { get { return SystemInfo.deviceModel; } }
    }

    public class SettingsSecure
    {
        public static string getString(ContentResolver resolver, string name)
        {
            return name == "android_id" ? Device.Id("android_id", 16, "0123456789abcdef") : null;
        }
    }

    public class EvnorexUtils
    {
        public static string getMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            if (nic == null) return "02:00:00:00:00:00";
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }

    /// <summary>Holds the JSON text it was made from.</summary>
    public class JSONObject
    {
        readonly string text;
        public JSONObject() : this("{}") { }
        public JSONObject(string json) { text = string.IsNullOrWhiteSpace(json) ? "{}" : json.Trim(); }
        public override string ToString() { return text; }
        public string toString() { return text; }
    }

    /// <summary>The &lt;meta-data&gt; of the app's AndroidManifest.xml; setMetaString overrides in memory.</summary>
    public class ConfigManifest
    {
        static readonly Dictionary<string, string> metas = new Dictionary<string, string>();
        internal static string package, label;

        internal static void Load(string manifestPath)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var doc = XDocument.Load(manifestPath);
            lock (metas)
            {
                metas.Clear();
                foreach (var e in doc.Descendants("meta-data"))
                    metas[(string)e.Attribute(android + "name")] = (string)e.Attribute(android + "value");
            }
            package = (string)doc.Root.Attribute("package");
            var app = doc.Root.Element("application");
            label = app == null ? null : (string)app.Attribute(android + "label");
        }

        public static string getMetaString(string key)
        {
            lock (metas) return metas.TryGetValue(key, out var v) ? v : null;
        }

        public static void setMetaString(string key, string value)
        {
            lock (metas)
            {
                if (value == null) metas.Remove(key);
                else metas[key] = value;
            }
        }
    }

    /// <summary>Stand-in for the channel SDK's Unity entry point.</summary>
    public class ChannelSdkUnity
    {
        static ChannelSdkUnity instance_;

        /// <summary>Every call made on the SDK, with its arguments, in order.</summary>
        public static readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();

        /// <summary>Set by a test: the SDK's name (null: no SDK).</summary>
        public static string sdkName = "standin";

        public readonly Dictionary<string, string> info = new Dictionary<string, string>();
        readonly Sdk sdk = new Sdk();

        public static ChannelSdkUnity instance() { return instance_ ?? (instance_ = new ChannelSdkUnity()); }

        public void init() { Record("init"); }
        public void splash() { Record("splash"); Answer("onSplashEnd", null); }
        public void setInfo(string key, string value) { Record("setInfo", key, value); info[key] = value; }
        public bool hasSdk() { return sdkName != null; }
        public string getSdkName() { return sdkName; }
        public Sdk getSdk() { return sdk; }

        internal static void Record(string method, params object[] args)
        {
            lock (calls) calls.Add(new KeyValuePair<string, object[]>(method, args));
        }

        /// <summary>Sends {"method": callback, "args": [..., extra]} to the ChannelSdk GameObject.</summary>
        internal static void Answer(string callback, JSONObject extra, params object[] args)
        {
            var sb = new StringBuilder("{\"method\":").Append(Quote(callback)).Append(",\"args\":[");
            foreach (var a in args) sb.Append(Quote(a is bool b ? (b ? "true" : "false") : a.ToString())).Append(',');
            sb.Append(extra == null ? "{}" : extra.toString()).Append("]}");
            string message = sb.ToString();
            Player.Post(() =>
            {
                var go = GameObject.Find("ChannelSdk");
                if (go != null) go.SendMessage("_MethodCall", message);
            });
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        public class Sdk
        {
            static readonly string[] supported = { "checkUpdate", "login", "isLoggedIn", "serverList", "checkServer", "getProductDetails", "preprocessUnfinishedPayment", "pay", "paymentComplete", "share", "logout", "switchAccount", "exit", "trackEvent" };

            /// <summary>Set by a test: product details by item id, as JSON; an item with none answers null.</summary>
            public static readonly Dictionary<string, string> products = new Dictionary<string, string>();

            /// <summary>Set by a test for the next payment call only; payments otherwise answer unpaid (-1).</summary>
            internal static int nextPayResult = -1;

            bool loggedIn;

            public int getInitStatus(JSONObject extra) { Record("getInitStatus", extra); return 0; }
            public bool isMethodSupported(string name) { Record("isMethodSupported", name); return supported.Contains(name); }
            public void checkUpdate(JSONObject extra) { Record("checkUpdate", extra); Answer("onCheckedUpdate", extra, 0); }
            public bool isLoggedIn(JSONObject extra) { Record("isLoggedIn", extra); return loggedIn; }
            public void serverList(JSONObject extra) { Record("serverList", extra); Answer("onServerSelected", extra, "1", "server 1", "127.0.0.1", 0, 0); }
            public void checkServer(string serverId, JSONObject extra) { Record("checkServer", serverId, extra); Answer("onServerChecked", extra, serverId, true, string.Empty); }
            public void memberCenter(JSONObject extra) { Record("memberCenter", extra); }
            public void redeem(JSONObject extra) { Record("redeem", extra); Answer("onRedeemResult", extra, -1, "not supported"); }
            public void share(int social, JSONObject extra) { Record("share", social, extra); Answer("onShared", extra, 0, string.Empty); }
            public void exit(JSONObject extra) { Record("exit", extra); Answer("onExit", extra); }
            public void trackEvent(string eventId, JSONObject extra) { Record("trackEvent", eventId, extra); }

            public void login(JSONObject extra)
            {
                Record("login", extra);
                loggedIn = true;
                string uuid;
                instance().info.TryGetValue("uuid", out uuid);
                Answer("onLoginResult", extra, 0, string.Empty, "standin:" + uuid, "guest", Guid.NewGuid().ToString("N"));
            }

            public void logout(JSONObject extra) { Record("logout", extra); loggedIn = false; Answer("onLoggedOut", extra, 0); }
            public void switchAccount(JSONObject extra) { Record("switchAccount", extra); loggedIn = false; Answer("onLoggedOut", extra, 0); }

            public JSONObject getProductDetails(string itemId, JSONObject extra)
            {
                Record("getProductDetails", itemId, extra);
                string json;
                return products.TryGetValue(itemId, out json) ? new JSONObject(json) : null;
            }

            public void preprocessUnfinishedPayment(string itemId, string orderId, JSONObject extra)
            {
                Record("preprocessUnfinishedPayment", itemId, orderId, extra);
                int result = TakePayResult();
                Answer("onPreprocessUnfinishedPaymentResult", extra, result, PayMessage(result));
            }

            public void pay(string orderId, string storeSpecificId, string priceString, string title, string description, string currencyCode, float localizedPrice, string orderDescription, JSONObject extra)
            {
                Record("pay", orderId, storeSpecificId, priceString, title, description, currencyCode, localizedPrice, orderDescription, extra);
                int result = TakePayResult();
                Answer("onOrderCreated", extra, orderId);
                Answer("onPaymentResult", extra, result, PayMessage(result));
            }

            static int TakePayResult()
            {
                int result = nextPayResult;
                nextPayResult = -1;
                return result;
            }

            static string PayMessage(int result)
            {
                return result == 0 ? "paid" : (result == -2 ? "cancelled" : "unpaid");
            }

            public void paymentComplete(string orderId, JSONObject extra) { Record("paymentComplete", orderId, extra); Answer("onPaymentCompleteResult", extra, 0, string.Empty); }
        }
    }
}
