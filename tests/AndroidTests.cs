/*
 * Tests for the Android glue: ChannelSdk forwarding calls to the Java side and turning the
 * messages it gets back into typed callbacks, the Tencent login extras, Device's stored uuid and
 * IP address, and the internal AdMob wrapper. Calls made toward Java are read back from
 * ChannelSdkUnity.calls through LastCall. Callbacks only fire after Env.Frames lets frames pass.
 * Tests that change shared settings such as sdkName or Screen.dpi set them back, because later
 * tests share that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using common;
using GoogleMobileAds.Api;
using SimpleJSON;
using UnityEngine;
using ChannelSdkUnity = UnityEngine.Java.ChannelSdkUnity;
using Xunit;

public class AndroidTests
{
    /// <summary>
    /// Env.Init has an empty body; calling it makes Env's static constructor run (player folder,
    /// manifest, server proxy) before any test code.
    /// </summary>
    public AndroidTests() { Env.Init(); }

    static object[] LastCall(string method)
    {
        // The list is locked while it is searched. Last gives the arguments of the most recent
        // call under that method name and throws if there was none.
        lock (ChannelSdkUnity.calls) return ChannelSdkUnity.calls.Last(c => c.Key == method).Value;
    }

    [Fact]
    public void ChannelSdkForwardsCallsAndDispatchesAnswers()
    {
        var sdk = ChannelSdk.instance;
        Assert.NotNull(GameObject.Find("ChannelSdk"));
        // Reaching the instance alone has already sent the device uuid through setInfo.
        Assert.Equal(new object[] { "uuid", Device.uuid }, LastCall("setInfo"));

        var answers = new List<string>();
        sdk.callbacks.onSplashEnd = extra => answers.Add("splash");
        sdk.callbacks.onLoginResult = (result, msg, id, name, token, extra) => answers.Add(result + "|" + id + "|" + name + "|" + extra["login_type"].Value);
        sdk.callbacks.onPaymentResult = (result, msg, extra) => answers.Add(result + "|" + msg);
        sdk.callbacks.onServerChecked = (id, ok, msg, extra) => answers.Add(id + "|" + ok);
        // A null callback must be skipped; Exit's answer would otherwise throw.
        sdk.callbacks.onExit = null;
        sdk.Init();
        sdk.Splash();
        var login = new JSONClass();
        login.Add("login_type", new JSONData(1));
        sdk.Login(login);
        sdk.Pay("o1", "gold", "$1", "Gold", "Some gold", "USD", 0.99f, "gold for you", null);
        sdk.CheckServer("s9", null);
        sdk.Exit(null);
        sdk.Share(ChannelSdk.SocialType.Facebook, null);
        sdk.TrackEvent("level_up", null);
        sdk.Logout(null);
        // Answers arrive through messages, which are only handled as frames run.
        Env.Frames(2);
        // The login answer carries an id built from the sdk name and uuid, and login_type 1 comes
        // back in extra. The payment answer is Failed with "unpaid". Exit, Share, TrackEvent and
        // Logout add nothing here.
        Assert.Equal(new[] { "splash", "Success|standin:" + Device.uuid + "|guest|1", "Failed|unpaid", "s9|True" }, answers);
        // Only the first eight arguments are compared, which leaves out whatever the null extra
        // became.
        Assert.Equal(new object[] { "o1", "gold", "$1", "Gold", "Some gold", "USD", 0.99f, "gold for you" }, LastCall("pay").Take(8));
        // SocialType.Facebook crosses over as the number 2.
        Assert.Equal(2, LastCall("share")[0]);
        // A null extra is sent as an empty JSON object.
        Assert.Equal("{}", LastCall("trackEvent")[1].ToString());

        ChannelSdkUnity.Sdk.products["gold"] = "{\"price\":\"$0.99\"}";
        Assert.Equal("$0.99", sdk.GetProductDetails("gold", null)["price"].Value);
        // An unknown product and one whose details are "{}" both give null.
        Assert.Null(sdk.GetProductDetails("none", null));
        ChannelSdkUnity.Sdk.products["empty"] = "{}";
        Assert.Null(sdk.GetProductDetails("empty", null));
        Assert.True(sdk.IsMethodSupported("Login"));
        // The name goes over with its first letter lowered: "Login" becomes "login".
        Assert.Equal("login", LastCall("isMethodSupported")[0]);
        ChannelSdkUnity.sdkName = null;
        // With no sdk name set, every method reads as unsupported.
        Assert.False(sdk.IsMethodSupported("Login"));
        ChannelSdkUnity.sdkName = "standin";
    }

    [Fact]
    public void ChannelSdkMessagesConvertTheirArguments()
    {
        var sdk = ChannelSdk.instance;
        var got = new List<object>();
        sdk.callbacks.onLoginResult = (result, msg, id, name, token, extra) => got.AddRange(new object[] { result, msg, id, extra["k"].Value });
        sdk.callbacks.onServerSelected = (id, name, ip, port, status, extra) => got.AddRange(new object[] { port, status });
        sdk.callbacks.onOrderCreated = null;
        var receiver = GameObject.Find("ChannelSdk");
        // The result "-2" is turned into LoginResult.Cancelled, and the message and id are trimmed
        // of surrounding spaces.
        receiver.SendMessage("_MethodCall", "{\"method\":\"onLoginResult\",\"args\":[\"-2\",\"  no thanks \",\" u1\",\"n\",\"t\",{\"k\":\"v\"}]}");
        // Port and status are parsed from strings into ints: "8080" gives 8080 and "3" gives 3.
        receiver.SendMessage("_MethodCall", "{\"method\":\"onServerSelected\",\"args\":[\"1\",\"s\",\"ip\",\"8080\",\"3\",{}]}");
        // A message for a callback set to null is dropped without throwing.
        receiver.SendMessage("_MethodCall", "{\"method\":\"onOrderCreated\",\"args\":[\"o1\",{}]}");
        Assert.Equal(new object[] { ChannelSdk.LoginResult.Cancelled, "no thanks", "u1", "v", 8080, 3 }, got);
    }

    [Fact]
    public void TencentLoginAddsTheSavedPlatform()
    {
        var sdk = ChannelSdk.instance;
        ChannelSdkUnity.sdkName = "Tencent";
        try
        {
            sdk.TencentPlatform = "wx";
            // The platform is kept in PlayerPrefs under TencentLoginType.
            sdk.SaveTenecntLoginType();
            Assert.Equal("wx", PlayerPrefs.GetString("TencentLoginType"));
            // With no current platform, Login falls back to the saved one. Because
            // TencentAutoLogin is 1, isAuto is added, and it is reset to 0 once used.
            sdk.TencentPlatform = string.Empty;
            sdk.TencentAutoLogin = 1;
            sdk.Login(null);
            Assert.Equal("{\"platform\":\"wx\",\"isAuto\":1}", LastCall("login")[0].ToString());
            Assert.Equal(0, sdk.TencentAutoLogin);
            Assert.Equal("wx", sdk.GetTenecntLoginType());
        }
        finally
        {
            // Restored so that the other tests see the default sdk name.
            ChannelSdkUnity.sdkName = "standin";
        }
    }

    [Fact]
    public void DeviceKeepsOneUuidAndAnswersItsIpAddress()
    {
        string id = Device.uuid;
        // The uuid is written to three places: internal files, external files, and a shared folder
        // on external storage.
        var copies = new[] { Utils.GetFilesDir() + "/_UUID", Utils.GetExternalFilesDir() + "/_UUID", Utils.GetExternalStorageDirectory() + "/soltetiagames/_UUID" };
        foreach (var copy in copies) Assert.Equal(id, File.ReadAllText(copy));
        Assert.Contains(Path.Combine("data", Application.bundleIdentifier, "files"), copies[0]);

        // After a restart, the id is read back even when a copy is gone.
        var cache = typeof(Device).GetField("uuid_", BindingFlags.NonPublic | BindingFlags.Static);
        File.Delete(copies[0]);
        cache.SetValue(null, null);
        Assert.Equal(id, Device.uuid);

        // An address learned from the internet wins; without one, the local network address is
        // answered.
        Device.ipAddressOnInternet = "198.51.100.7";
        Assert.Equal("198.51.100.7", Device.ipAddress);
        Device.ipAddressOnInternet = null;
        Assert.Equal(Network.player.ipAddress, Device.ipAddress);
    }

    [Fact]
    public void AdMobShowsBannersAndInterstitials()
    {
        // AdMob is internal: reached as the game's own scripts reach it, through its instance.
        var type = typeof(Device).Assembly.GetType("common.AdMob");
        // The instance property is declared two base types above AdMob.
        var admob = type.BaseType.BaseType.GetProperty("instance").GetValue(null);
        // Methods are picked by name and parameter count, because RequestBanner has two overloads.
        Action<string, object[]> call = (name, args) => type.GetMethods().First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(admob, args);
        SdkEnabler.instance.admobAppIdAndroid = "app-1";
        SdkEnabler.instance.admobBannerIdAndroid = "banner-1";
        var shown = new List<bool>();
        // With no interstitial id, an interstitial is answered as not shown.
        SdkEnabler.instance.admobInterstitialIdAndroid = "";
        call("Init", new object[0]);
        call("RequestInterstitial", new object[] { (Action<bool>)shown.Add });
        Assert.Equal(new[] { false }, shown);
        shown.Clear();
        SdkEnabler.instance.admobInterstitialIdAndroid = "inter-1";
        // At 480 dpi, pixels are divided by 480/160 = 3: 600×150 becomes 200×50, and later 300,
        // 90, 60, 30 becomes 100, 30, 20, 10.
        Screen.dpi = 480f;
        call("Init", new object[0]);
        Assert.Equal("app-1", MobileAds.appId);

        call("RequestBanner", new object[] { 600, 150, AdPosition.Top });
        Assert.Equal(new[] { 200, 50 }, new[] { BannerView.last.size.Width, BannerView.last.size.Height });
        Assert.True(BannerView.last.loaded);
        var first = BannerView.last;
        call("RequestBanner", new object[] { 300, 90, 60, 30 });
        // Requesting a new banner destroys the previous one.
        Assert.True(first.destroyed);
        Assert.Equal(new[] { 100, 30, 20, 10 }, new[] { BannerView.last.size.Width, BannerView.last.size.Height, BannerView.last.x, BannerView.last.y });
        Screen.dpi = 320f;

        InterstitialAd.loadFails = 2;
        // The interstitial loaded during Init is shown, so the answer is true. Its reload after
        // closing fails, which uses up the first of the two set failures.
        call("RequestInterstitial", new object[] { (Action<bool>)shown.Add });
        Assert.Equal(new[] { true }, shown);

        // The reload after closing fails: retries after 2 s, then 4 s.
        call("RequestInterstitial", new object[] { (Action<bool>)shown.Add });
        // At 1.5 s the 2 s retry has not run yet; at 2.5 s it has run and failed (loadFails
        // reaches 0). The next retry comes 4 s later, at 6 s, and succeeds.
        Player.Frame(1.5f);
        Assert.Equal(1, InterstitialAd.loadFails);
        Player.Frame(1f);
        Assert.Equal(0, InterstitialAd.loadFails);
        Player.Frame(3f);
        // At 5.5 s nothing is loaded, so the answer is false; at 7 s the ad loaded at 6 s is
        // shown.
        call("RequestInterstitial", new object[] { (Action<bool>)shown.Add });
        Player.Frame(1.5f);
        call("RequestInterstitial", new object[] { (Action<bool>)shown.Add });
        Assert.Equal(new[] { true, false, false, true }, shown);
    }
}
