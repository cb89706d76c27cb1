/*
 * Tests for BuildEnv, which reads values from manifest meta entries, and for CommonApplication's
 * coroutines, background tasks and timed waits. Each manifest entry changed through Env.Meta is
 * set back afterward, because the manifest is shared by every test.
 */
using System.Collections;
using System.Globalization;
using System.Threading;
using common;
using UnityEngine;
using Xunit;

public class BuildTests
{
    public BuildTests() { Env.Init(); }

    [Fact]
    public void BuildEnvAnswersFromTheManifest()
    {
        // The channel id reads "0" whether the entry is "0" or missing.
        Assert.Equal("0", BuildEnv.appStoreChannelId);
        Env.Meta("velrerex.appstorechannel.id", null);
        Assert.Equal("0", BuildEnv.appStoreChannelId);
        Env.Meta("velrerex.appstorechannel.id", "soldaren_yijie");
        Env.Meta("com.snowfish.channelid", "{4cb4c42b-71641cb3}");
        // When the snowfish channel id is set, the value derived from it wins over the velrerex
        // entry.
        Assert.Equal("10059", BuildEnv.appStoreChannelId);
        Env.Meta("com.snowfish.channelid", "{00000000-00000000}");
        // With this snowfish id, BuildEnv falls back to the velrerex entry.
        Assert.Equal("soldaren_yijie", BuildEnv.appStoreChannelId);
        Env.Meta("velrerex.appstorechannel.id", "0");

        Assert.Equal("0", BuildEnv.appStoreChannelSubId);
        Assert.Equal("other", BuildEnv.payType);
        Assert.Equal("other", BuildEnv.payCategory);

        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
            // The splash depends on the current culture; once the splash entries are removed, it
            // is empty.
            Assert.Equal("splash_cn", BuildEnv.splash);
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal("splash_default", BuildEnv.splash);
            Env.Meta("velrerex.splash.*", null);
            Assert.Equal(string.Empty, BuildEnv.splash);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            Env.Meta("velrerex.splash.*", "splash_default");
        }

        // The default client id joins project, game version, platform and sdk name with colons; a
        // debug entry replaces it whole.
        Assert.Equal("demo:1.0.0:Android:standin", BuildEnv.clientId);
        Env.Meta("velrerex.debug.client_id", "p:2:Android:x");
        Assert.Equal("p:2:Android:x", BuildEnv.clientId);
        Env.Meta("velrerex.debug.client_id", null);

        Assert.Equal(string.Empty, BuildEnv.federationSrvSuffix);
        Assert.Equal(string.Empty, BuildEnv.federationPort);
        Env.Meta("velrerex.federation.port", ":8080");
        Assert.Equal(":8080", BuildEnv.federationPort);
        Env.Meta("velrerex.federation.port", "[]");

        Env.Meta("velrerex.domain.urls", "http://a/,,http://b/,");
        // Empty items in the comma-separated list are dropped: four items give two urls.
        Assert.Equal(new[] { "http://a/", "http://b/" }, BuildEnv.domainUrls);
        Env.Meta("velrerex.domain.urls", "http://domains.velrerex.test/domains.json");

        Assert.Equal("Velrerex Client", BuildEnv.appName);
        Env.Meta("velrerex.app_name", "Named");
        Assert.Equal("Named", BuildEnv.appName);
        Env.Meta("velrerex.app_name", null);

        // The eve host is the federation location followed by "-eve.velrerex.test".
        Assert.Equal(federation.Config.fedLocation + "-eve.velrerex.test", federation.Config.eveUrl.Host);
        Assert.Equal("http", federation.Config.eveUrl.Scheme);
    }

    /// <summary>
    /// A coroutine that adds one to the counter at every step and never ends. The counter is an
    /// array so the test can read the count.
    /// </summary>
    static IEnumerator Count(int[] counter)
    {
        while (true)
        {
            counter[0]++;
            yield return null;
        }
    }

    [Fact]
    public void CommonApplicationRunsCoroutinesTasksAndWaits()
    {
        var counter = new int[1];
        CommonApplication.StartCoroutine(Count(counter), null);
        // StartCoroutine runs the first step at once, so the count is 1; three frames bring it to
        // 4.
        Assert.Equal(1, counter[0]);
        Env.Frames(3);
        Assert.Equal(4, counter[0]);

        int mainThread = Thread.CurrentThread.ManagedThreadId;
        int taskThread = 0, completeThread = 0;
        // The task runs off the main thread, and its completion is called back on the main thread.
        CommonApplication.PerformTaskAsync(_ => taskThread = Thread.CurrentThread.ManagedThreadId, null, _ => completeThread = Thread.CurrentThread.ManagedThreadId);
        Assert.True(Env.Run(() => completeThread != 0));
        Assert.NotEqual(mainThread, taskThread);
        Assert.Equal(mainThread, completeThread);

        bool ran = false, timedOut = false;
        // The condition never holds. Two frames stay under the 5 s timeout; a 6 s frame passes it,
        // so the timeout action runs and the main action never does.
        CommonApplication.ExecuteUnbreakableIf(() => false, () => ran = true, timeout: 5f, timeoutAction: () => timedOut = true);
        Env.Frames(2);
        Assert.False(timedOut);
        Player.Frame(6f);
        Assert.True(timedOut);
        Assert.False(ran);
    }
}
