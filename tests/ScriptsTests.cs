/*
 * Checks helpers outside the federation flow. These are resource inflation and decryption, signing
 * of SoldaRenWeb parameters, ordinal, currency and big-number formatting, SDK dependency expansion
 * and macro naming, and running a coroutine synchronously up to a call limit. The last test loads
 * playingtest.PlayingTest and its fixtures from a separately built assembly in their own load
 * context and runs them for one frame. Tests set the singletons and statics they need directly.
 * Culture and the log handler are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using common;
using SoldaRen;
using UnityEngine;
using Xunit;

public class ScriptsTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so Env.Init runs before each test.
    /// </summary>
    public ScriptsTests() { Env.Init(); }

    /// <summary>
    /// Produces raw deflate data with no zlib or gzip header. The using block disposes the
    /// DeflateStream first, which writes out the last compressed bytes, and MemoryStream.ToArray
    /// still works after that.
    /// </summary>
    static byte[] Deflate(byte[] data)
    {
        var ms = new MemoryStream();
        using (var d = new DeflateStream(ms, CompressionLevel.Optimal)) d.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    [Fact]
    public void ResourceDataIsInflatedWhenNeeded()
    {
        var plain = Encoding.UTF8.GetBytes("resource data, resource data, resource data");
        // Data is inflated both with and without the 'D','F' prefix.
        var marked = new byte[] { (byte)'D', (byte)'F' }.Concat(Deflate(plain)).ToArray();
        ResCrypt.UnzipIfNeeded(ref marked);
        Assert.Equal(plain, marked);
        var unmarked = Deflate(plain);
        ResCrypt.UnzipIfNeeded(ref unmarked);
        Assert.Equal(plain, unmarked);
        // Text that isn't deflate data, like this JSON or the bytes 255 down to 192, is left
        // unchanged. Decrypt refuses the latter with NotSupportedException.
        var json = Encoding.UTF8.GetBytes("{\"record\": [1, 2, 3]}");
        var jsonCopy = json.ToArray();
        ResCrypt.UnzipIfNeeded(ref jsonCopy);
        Assert.Equal(json, jsonCopy);
        var garbage = Enumerable.Range(0, 64).Select(i => (byte)(255 - i)).ToArray();
        var garbageCopy = garbage.ToArray();
        ResCrypt.UnzipIfNeeded(ref garbageCopy);
        Assert.Equal(garbage, garbageCopy);
        Assert.Throws<NotSupportedException>(() => ResCrypt.Decrypt(ref garbageCopy));
    }

    /// <summary>
    /// Subclass that only exposes the protected GenerateFinalParameters. Funciton is used as the
    /// type is named.
    /// </summary>
    class Web : SoldaRenWeb
    {
        public string Final(string function, Dictionary<string, object> parameters, Funciton fun)
        {
            return GenerateFinalParameters(function, parameters, fun);
        }
    }

    static string Hex(byte[] hash) { return string.Concat(hash.Select(b => b.ToString("x2"))); }

    [Fact]
    public void SoldaRenParametersAreSortedAndSigned()
    {
        // The signed text is the function name, then "&", then every parameter plus appid and
        // sort=1 sorted by key as key=value joined by "&", then "&" and the key. The HMAC-SHA1 of
        // that text goes in as lower-case hex under "sign", which is sorted with the other keys in
        // the output.
        const string key = "YOUR_APP_KEY";
        var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key));
        string login = new Web().Final("login", new Dictionary<string, object> { { "uid", "u1" }, { "ts", 5 } }, SoldaRenWeb.Funciton.LOGIN);
        string sign = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("login&appid=10004&sort=1&ts=5&uid=u1&" + key)));
        Assert.Equal("appid=10004&sign=" + sign + "&sort=1&ts=5&uid=u1", login);

        // This channel id metadata switches appid to 100024. Values are signed as written but
        // URL-encoded in the output, so the space becomes %20 and the plus %2B. The metadata is
        // set back to "0" right after.
        Env.Meta("velrerex.appstorechannel.id", "soldaren_yijie");
        string pay = new Web().Final("pay", new Dictionary<string, object> { { "signature", "a b+c" } }, SoldaRenWeb.Funciton.Pay);
        Env.Meta("velrerex.appstorechannel.id", "0");
        sign = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("pay&appid=100024&signature=a b+c&sort=1&" + key)));
        Assert.Equal("appid=100024&sign=" + sign + "&signature=a%20b%2Bc&sort=1", pay);

        // FunnelData signs differently: MD5 instead of HMAC-SHA1, no "&" after the function name,
        // and no sort parameter.
        string funnel = new Web().Final("funnel", new Dictionary<string, object> { { "dtype", "x y" }, { "os", "Android 9" } }, SoldaRenWeb.Funciton.FunnelData);
        sign = Hex(MD5.HashData(Encoding.UTF8.GetBytes("funnelappid=10004&dtype=x y&os=Android 9&" + key)));
        Assert.Equal("appid=10004&dtype=x%20y&os=Android%209&sign=" + sign, funnel);
    }

    [Fact]
    public void StringFormatsOrdinalsCurrenciesAndBigNumbers()
    {
        // 11, 12, 13 and 112 take "th" despite their last digit. Zero and negative numbers get no
        // suffix.
        Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "102nd", "112th", "0", "-3" },
            new[] { 1, 2, 3, 4, 11, 12, 13, 21, 102, 112, 0, -3 }.Select(n => n.ToOrdinalString()));
        Assert.Equal("113th", 113L.ToOrdinalString());

        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Under the invariant culture, an unknown code is printed as the code, a space and two
            // decimals. The lower-case "eur" is still matched to the euro sign and shown without
            // its code.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("XYZ 3.50", 3.5m.FormatCurrency("XYZ"));
            var euro = 3.5m.FormatCurrency("eur");
            Assert.Contains("€", euro);
            Assert.Contains("3", euro);
            Assert.DoesNotContain("EUR", euro);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Values up to 9999 are left as they are. Larger ones are truncated, not rounded, to four
        // significant digits with trailing zeros dropped: 123456 gives 123.4K and 1999999 gives
        // 1.999M. B is the largest unit, so 1234567890123 gives 1234B. The string overload also
        // leaves negatives and small values unchanged.
        Assert.Equal(new[] { "9999", "10K", "123.4K", "1M", "1.234M", "1.999M", "12.34B", "1234B" },
            new long[] { 9999, 10000, 123456, 1000000, 1234567, 1999999, 12345678901, 1234567890123 }.Select(StringFormat.BigNumberFormat));
        Assert.Equal("-12345", StringFormat.BigNumberFormat("-12345"));
        Assert.Equal("999", StringFormat.BigNumberFormat("999"));
    }

    [Fact]
    public void SdkEnablerFollowsDependenciesAndMakesMacros()
    {
        // a needs b and c, b needs c and a (a cycle), and c needs d, which has no entry of its
        // own. The expansion lists each name once in order of discovery, includes d, and still
        // ends despite the cycle.
        var deps = new SdkDeps.Dep("a");
        deps.deps.AddRange(new[] { "b", "c" });
        var depsB = new SdkDeps.Dep("b");
        depsB.deps.AddRange(new[] { "c", "a" });
        var depsC = new SdkDeps.Dep("c");
        depsC.deps.Add("d");
        SdkDeps.instance.depList = new List<SdkDeps.Dep> { deps, depsB, depsC };
        SdkEnabler.instance.enabledSdks = new List<string> { "google-play", "a" };
        Assert.Equal(new[] { "google-play", "a", "b", "c", "d" }, SdkEnabler.instance.allEnabledSdks);
        // Macros are named from each SDK by upper-casing it, turning the hyphen into an underscore
        // and adding the SDK_ prefix.
        Assert.Equal("SDK_GOOGLE_PLAY", SdkEnabler.instance.allEnabledSdkMacros[0]);

        SdkEnabler.instance.useHelpshiftNotification = true;
        SdkEnabler.instance.gcmSenderId = "g1";
        var variables = SdkEnabler.instance.allVariables;
        Assert.False(variables.ContainsKey("enabledSdks"));
        Assert.True(variables.ContainsKey("inTouchAppId"));
        // Variable macros are named from the field names split at capitals, with true written as
        // "1". The enabledSdks list is not among the variables.
        var macros = SdkEnabler.instance.allVariableMacros;
        Assert.Equal("g1", macros["SDK_GCM_SENDER_ID"]);
        Assert.Equal("1", macros["SDK_USE_HELPSHIFT_NOTIFICATION"]);
        Assert.Equal("0", macros["SDK_IN_TOUCH_APP_ID"]);
        Assert.True(macros.ContainsKey("SDK_KT_APP_KEY_ANDROID"));
        Assert.True(macros.ContainsKey("SDK_ADMOB_APP_IDI_OS"));
    }

    /// <summary>
    /// Yields count values, one per step.
    /// </summary>
    static System.Collections.IEnumerator Yields(int count)
    {
        for (int i = 0; i < count; i++) yield return i;
    }

    [Fact]
    public void CoroutineRunsSynchronouslyUpToItsCallLimit()
    {
        // Nine yields fit under a limit of 10. The endless coroutine must throw
        // CoroutineTimeoutException. Running it on a task with a five-second wait makes a loop
        // that never stops fail the test instead of hanging it.
        CoroutineHelper.RunSynchronously(Yields(9), 10);
        var run = System.Threading.Tasks.Task.Run(() => Assert.Throws<CoroutineHelper.CoroutineTimeoutException>(() => CoroutineHelper.RunSynchronously(Yields(int.MaxValue), 10)));
        Assert.True(run.Wait(5000));
    }

    /// <summary>
    /// Load context that resolves Assembly-CSharp to the fixtures build at path. Returning null for
    /// every other name leaves those to the default context.
    /// </summary>
    class CopyContext : AssemblyLoadContext
    {
        readonly string path;
        public CopyContext(string path) { this.path = path; }
        protected override Assembly Load(AssemblyName name)
        {
            return name.Name == "Assembly-CSharp" ? LoadFromAssemblyPath(path) : null;
        }
    }

    [Fact]
    public void PlayingTestRunsTheFixturesOfItsAssemblies()
    {
        // The fixtures build is found relative to the test output directory.
        string copy = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../PlayingFixtures/bin/Debug/net10.0/Assembly-CSharp.dll"));
        var assembly = new CopyContext(copy).LoadFromAssemblyName(new AssemblyName("Assembly-CSharp"));
        var runner = assembly.GetType("playingtest.PlayingTest");
        var fixture = assembly.GetType("playingtest.SampleFixture");
        // The calls list is read from the type in the loaded copy. That is a different type from
        // any of the same name elsewhere, so its static list is the one the fixtures fill.
        var calls = (List<string>)fixture.GetField("calls").GetValue(null);
        var logs = new List<string>();
        // Only messages starting with "PlayingTest" are recorded, prefixed by their log type.
        Application.LogCallback record = (msg, stack, type) => { if (msg.StartsWith("PlayingTest")) logs.Add(type + " " + msg); };
        Application.logMessageReceivedThreaded += record;
        try
        {
            foreach (bool failing in new[] { true, false })
            {
                fixture.GetField("failing").SetValue(null, failing);
                calls.Clear();
                var go = new GameObject("playing test");
                // AddComponent<T> is invoked by reflection because the runner type is only known
                // at run time. The following frame is where the fixtures run.
                typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(runner).Invoke(go, null);
                Player.Frame();
                UnityEngine.Object.Destroy(go);
                // In each run, setup is recorded five times, teardown twice and the inherited test
                // once.
                Assert.Equal(5, calls.Count(c => c == "setup"));
                Assert.Equal(2, calls.Count(c => c == "teardown"));
                Assert.Equal(1, calls.Count(c => c == "inherited"));
            }
        }
        finally
        {
            Application.logMessageReceivedThreaded -= record;
        }
        // With failing set, Passes, ThrowsExpected and Inherited pass, while MissesExpected (no
        // exception) and Fails do not, giving 3/5 and an error log. With failing cleared, all five
        // pass.
        Assert.Equal(2, logs.Count);
        Assert.StartsWith("Error PlayingTest 3/5 Passed:", logs[0]);
        Assert.Contains("fails on purpose", logs[0]);
        Assert.Contains("Expected exception System.InvalidOperationException.", logs[0]);
        Assert.Equal("Log PlayingTest ALL PASSED!", logs[1]);
    }
}
