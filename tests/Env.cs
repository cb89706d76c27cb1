using System;
using System.IO;
using System.Net;
using federation;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part for the tests: one device folder, the shipped manifest, the server stand-in
/// as HTTP proxy, and federation started once, as a game's boot does.
/// </summary>
public static class Env
{
    public static readonly string root = Path.Combine(Path.GetTempPath(), "velrerex-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly Backend server;
    public static readonly System.Collections.Generic.List<string> errorsPosted = new System.Collections.Generic.List<string>();

    static Env()
    {
        Player.Setup(root, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
        BuildEnv.projectId = "demo";
        BuildEnv.gameVersion = "1.0.0";
        server = new Backend(0, Path.Combine(root, "dlc-host"));
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.port);
    }

    public static void Init() { }

    /// <summary>Sets a manifest entry (null removes it), as ChannelSdk.SetManifestMeta does.</summary>
    public static void Meta(string key, string value)
    {
        new AndroidJavaClass("net.velrerex.channelsdkinterface.ConfigManifest").CallStatic("setMetaString", key, value);
    }

    /// <summary>Federation started and authorised, with every service module.</summary>
    public static void Fed()
    {
        server.fail = null;
        if (!federation.Fed.hasInstance || !federation.Fed.instance.isInitialized)
        {
            StartFed(null);
        }
        var auth = typeof(Fed).GetField("auth", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True(Run(() => federation.Fed.instance.isInitialized && ((Auth)auth.GetValue(federation.Fed.instance)).authorized));
    }

    /// <summary>A fresh start of federation, as a game's boot does it.</summary>
    public static void StartFed(Action onFailed)
    {
        federation.Fed.DestoryInstance();
        federation.Fed.instance.Init(BuildEnv.clientId, onFailed, errorsPosted.Add, typeof(Payment), typeof(Translation), typeof(Redeem), typeof(Tracking));
    }

    public static bool Run(Func<bool> condition, float seconds = 15f, float advance = 0f)
    {
        return Player.RunUntil(condition, seconds, advance);
    }

    public static void Frames(int count, float advance = 0f)
    {
        Player.Frames(count, advance);
    }
}
