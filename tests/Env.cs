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
    static bool fedStarted;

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
        if (!fedStarted)
        {
            fedStarted = true;
            federation.Fed.instance.Init(BuildEnv.clientId, null, null, typeof(Payment), typeof(Translation), typeof(Redeem), typeof(Tracking));
        }
        var auth = typeof(Fed).GetField("auth", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True(Run(() => federation.Fed.instance.isInitialized && ((Auth)auth.GetValue(federation.Fed.instance)).authorized));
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
