/*
 * Runs the federation client against Env.server, whose fail hook forces an HTTP status for chosen
 * requests and returns 0 to let the rest through. The tests cover start-up authorisation and
 * location choice, start-up failure, error reports and their fallback address, request retries,
 * queued authorised actions, choosing a domain from the time zone, and password generation. Every
 * test that sets Env.server.fail clears it again before it ends. Tests that change the time zone,
 * metadata or the auth config restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using federation;
using UnityEngine;
using Xunit;

public class FederationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Env.Init runs before every test.
    /// </summary>
    public FederationTests() { Env.Init(); }

    /// <summary>
    /// Anonymous start-up: the user id is the device uuid, and the config and redirect lookups use
    /// the chosen location.
    /// </summary>
    [Fact]
    public void StartUpAuthorisesAnonymouslyWithEveryScope()
    {
        Env.Fed();
        Assert.Equal("Anonymous:" + common.Device.uuid, Fed.instance.userId);
        // The scope is one field of the auth2 form, joined with '|'. Subset only requires the four
        // listed scopes to be there, so other scopes may be sent as well.
        var scope = Env.server.Received("auth2").Last().form["scope"].Split('|');
        Assert.Subset(new HashSet<string>(scope), new HashSet<string> { "TrackingWrite", "PaymentWrite", "Translation", "Redeem" });

        string location = Config.fedLocation;
        Assert.Equal(location, Fed.instance.Eve_GetConfig("region"));
        // An unknown config key gives an empty string, not null.
        Assert.Equal(string.Empty, Fed.instance.Eve_GetConfig("no_such_key"));
        var redirect = Fed.instance.Eve_GetRedirectUri("demo", "pay", new Dictionary<string, object> { { "order", "o1" } });
        // The host is built from the location plus "-eve", followed by /redirect/, the two path
        // segments and the parameters as a query string.
        Assert.Equal("http://" + location + "-eve.velrerex.test/redirect/demo/pay?order=o1", redirect.ToString());

        // A second start reuses the location saved in PlayerPrefs.
        Assert.Equal(location, PlayerPrefs.GetString("EveLocation"));
        // Overwriting the saved location before restarting shows that the second start takes its
        // location from PlayerPrefs. The config request that follows goes to the host of that
        // location.
        PlayerPrefs.SetString("EveLocation", "cn");
        Env.StartFed(null);
        Env.Fed();
        Assert.Equal("cn", Config.fedLocation);
        Assert.Equal("cn-eve.velrerex.test", Env.server.Received("config").Last().host);
    }

    [Fact]
    public void StartUpFailsWhenDomainsOrEveFail()
    {
        try
        {
            // The first pass fails the domain list host, and the second fails every host
            // containing "eve". Clearing the saved location and Eve.domainFetched each time makes
            // start-up fetch both again instead of reusing what the previous pass stored.
            foreach (string failing in new[] { "domains.velrerex.test", "eve" })
            {
                PlayerPrefs.DeleteKey("EveLocation");
                Eve.domainFetched = false;
                Env.server.fail = req => req.host.Contains(failing) ? 500 : 0;
                bool failed = false;
                // The callback passed to StartFed is the one start-up calls when it fails. The
                // flag it sets is what Env.Run waits on.
                Env.StartFed(() => failed = true);
                Assert.True(Env.Run(() => failed, 20f, 2f));
                Assert.False(Fed.instance.isInitialized);
            }
        }
        finally
        {
            Env.server.fail = null;
            // Destroying the instance leaves no half-started Fed behind for the next test.
            Fed.DestoryInstance();
        }
    }

    [Fact]
    public void FailedRequestIsReportedWithFallback()
    {
        Env.Fed();
        // Only reports that arrive after this count are taken as coming from this request.
        int before = Env.server.Received("fed_error").Count;
        Env.server.fail = req => req.path == "/redeem" ? 500 : 0;
        int code = 0;
        Fed.instance.Redeem_UseRedeemCode("WELCOME", "1", 2, c => code = c);
        // The wait needs both the status code in the callback and a new fed_error report, because
        // the report can arrive after the callback.
        Assert.True(Env.Run(() => code != 0 && Env.server.Received("fed_error").Count > before));
        Assert.Equal(500, code);
        var report = Env.server.Received("fed_error").Last();
        Assert.StartsWith(Config.fedLocation + "-error.", report.host);
        // The report carries the failed service URL and the status code as strings. The message
        // holds the forced failure text, and the body holds the request form, which includes the
        // redeem code.
        Assert.Equal("http://" + Config.fedLocation + "-redeem.velrerex.test/", report.form["url"]);
        Assert.Equal("500", report.form["code"]);
        Assert.Contains("forced by the run", report.form["message"]);
        Assert.Contains("WELCOME", report.form["body"]);
        Assert.Contains("\"code\":\"500\"", Env.errorsPosted.Last());

        // The Error service fails too: the report goes to the fallback error address.
        Env.server.fail = req => req.path == "/redeem" || req.host.StartsWith(Config.fedLocation + "-error.") ? 500 : 0;
        code = 0;
        before = Env.server.Received("fed_error").Count;
        Fed.instance.Redeem_UseRedeemCode("WELCOME", "1", 2, c => code = c);
        // Looks only at reports received after this second request, and picks the one sent to the
        // fallback host, the one containing "-error-beta.".
        Func<StandIn.Request> fallback = () => Env.server.Received("fed_error").Skip(before).LastOrDefault(r => r.host.Contains("-error-beta."));
        Assert.True(Env.Run(() => fallback() != null));
        Assert.Contains("failbackLogging", fallback().form["body"]);
        Env.server.fail = null;
    }

    /// <summary>
    /// RetryIfFailed is given a count of 3 and a null condition. A 500 is tried 3 times in all
    /// before the callback gets it, while a 404 reaches the callback after the first try.
    /// </summary>
    [Fact]
    public void RetryFollowsCountAndCondition()
    {
        foreach (var status in new[] { 500, 404 })
        {
            // Each status gets its own host, so counting the server's received requests by host
            // isolates that run.
            var url = new Uri("http://retry" + status + ".velrerex.test/");
            Env.server.fail = req => req.host == url.Host ? status : 0;
            HttpStatusCode got = 0;
            var context = new WebRequest2.Context { reportingError = true };
            WebRequest2.Get(url, "ping", null, WebRequest2.RetryIfFailed((s, code, p, c, h, x) => got = code, 3, null, 1f, 1f), context);
            Assert.True(Env.Run(() => got != 0, 15f, 0.5f));
            Assert.Equal(status, (int)got);
            Assert.Equal(status == 500 ? 3 : 1, Env.server.received.Count(r => r.host == url.Host));
        }
        Env.server.fail = null;
    }

    [Fact]
    public void AuthorizedActionsRunOnceAndARefusedSignInEnds()
    {
        Env.Fed();
        // The auth field is private, so it is read by reflection.
        var auth = (Auth)typeof(Fed).GetField("auth", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fed.instance);
        // An action that queues another: both run, once each.
        var ran = new List<string>();
        // The inner action is queued while the outer one is running.
        auth.PerformAuthorizedAction(() => { ran.Add("outer"); auth.PerformAuthorizedAction(() => ran.Add("inner")); });
        Assert.True(Env.Run(() => ran.Contains("inner")));
        // The extra frames give a second run of either action time to show up; the list must still
        // hold each action once, outer first.
        Env.Frames(3);
        Assert.Equal(new[] { "outer", "inner" }, ran);

        // A sign-in refused to the end is over; the next one signs in again.
        string scope = Env.server.Received("auth2").Last().form["scope"];
        // Every auth2 request is refused with 400, yet authorized still turns true, which marks
        // the attempt as over. The next Authorize, with the server answering again, ends with a
        // cookie-style ToString.
        Env.server.fail = req => req.path == "/auth2" ? 400 : 0;
        auth.Authorize(UserType.Anonymous, common.Device.uuid, scope);
        Assert.True(Env.Run(() => auth.authorized));
        Env.server.fail = null;
        auth.Authorize(UserType.Anonymous, common.Device.uuid, scope);
        Assert.True(Env.Run(() => auth.authorized && auth.ToString().StartsWith("cookie:")));
    }

    /// <summary>
    /// Setting TZ alone is not enough. TimeZoneInfo's cache is cleared, and the private static
    /// cache field of the older TimeZone class is nulled by reflection, so both report the new
    /// zone.
    /// </summary>
    static void SetTimeZone(string id)
    {
        Environment.SetEnvironmentVariable("TZ", id);
        TimeZoneInfo.ClearCachedData();
        typeof(TimeZone).GetField("currentTimeZone", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }

    [Fact]
    public void ClosestDomainFollowsTheTimeZone()
    {
        Env.Fed();
        // The previous TZ may be null. Passing null back to SetEnvironmentVariable in the finally
        // block removes the variable again.
        string tz = Environment.GetEnvironmentVariable("TZ");
        try
        {
            SetTimeZone("Asia/Shanghai");
            Assert.Equal("cn", Eve.GetClosestDomain());
            SetTimeZone("America/Bogota");
            Assert.Equal("us", Eve.GetClosestDomain());
            // The debug metadata value wins over the time zone.
            Env.Meta("velrerex.debug.closest_domain", "eu");
            Assert.Equal("eu", Eve.GetClosestDomain());
        }
        finally
        {
            Env.Meta("velrerex.debug.closest_domain", null);
            SetTimeZone(tz);
        }
    }

    [Fact]
    public void PasswordIsFourDigitsOfTheMd5()
    {
        // Builds the expected password from the lower-case hex MD5 of the UTF-8 text: the
        // characters at indexes 8, 12, 16 and 20 of the 32-character string, so always four hex
        // digits.
        Func<string, string> digits = text =>
        {
            var hex = string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            return "" + hex[8] + hex[12] + hex[16] + hex[20];
        };
        Assert.Equal(digits("user1"), Auth.GeneratePassword("user1"));
        // With auth2 off, the bundle identifier is appended after a dot before hashing.
        Config.SetUseAuth2(false);
        try
        {
            Assert.Equal(digits("user1." + Application.bundleIdentifier), Auth.GeneratePassword("user1"));
        }
        finally
        {
            Config.SetUseAuth2(true);
        }
    }
}
