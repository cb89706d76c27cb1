/*
 * Exercises the federation services through Fed.instance against Env.server. It covers when
 * tracking uploads go out, and how unsent packs are kept in files under the tracking folder across
 * errors and pauses. It also covers losing no events when pausing while another thread tracks,
 * direct unauthorised posting, payment orders, translation caching and redeem codes. Logs parses
 * each JSON log the server received and filters it by _event_id. Clean empties the tracking folder
 * so file counts start at zero. Player.Pause triggers the client's pause and resume handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using federation;
using SimpleJSON;
using UnityEngine;
using Xunit;

public class ServicesTests
{
    static string trackingDir { get { return Path.Combine(Application.persistentDataPath, "tracking"); } }

    static List<JSONNode> Logs(string eventId)
    {
        return Env.server.logs.Select(l => JSON.Parse(l)).Where(l => l["_event_id"].Value == eventId).ToList();
    }

    static void Clean()
    {
        foreach (var f in Directory.GetFiles(trackingDir)) File.Delete(f);
    }

    [Fact]
    public void TrackingSendsCriticalsAtOnceAndNormalsByTimeOrCount()
    {
        Env.Fed();
        // Critical events go out at once. TrackValue events wait, and values that are not int,
        // float or long are sent as their ToString, as with true becoming "True".
        Fed.instance.Tracking_Critical("crit", new Dictionary<string, string> { { "k", "v" } });
        Fed.instance.Tracking_Critical("crit_json", (JSONClass)JSON.Parse("{\"n\":1}"));
        Fed.instance.Tracking_TrackValue("v_int", 5);
        Fed.instance.Tracking_TrackValue("v_float", 1.5f);
        Fed.instance.Tracking_TrackValue("v_long", 6L);
        Fed.instance.Tracking_TrackValue("v_other", true);
        Assert.True(Env.Run(() => Logs("crit").Count == 1 && Logs("crit_json").Count == 1));
        var crit = Logs("crit")[0];
        Assert.Equal("v", crit["k"].Value);
        // Each log is stamped with a positive _date and _log_id.
        Assert.True(crit["_date"].AsLong > 0);
        Assert.True(crit["_log_id"].AsUlong > 0);
        Assert.Equal("1", Logs("crit_json")[0]["n"].Value);
        // Frame(61f) moves past the one-minute wait, so the waiting values are sent.
        Player.Frame(61f);
        Assert.True(Env.Run(() => Logs("v_other").Count == 1));
        Assert.Equal("5", Logs("v_int")[0]["value"].Value);
        Assert.Equal("1.5", Logs("v_float")[0]["value"].Value);
        Assert.Equal("True", Logs("v_other")[0]["value"].Value);

        // Normal events wait for the next minute, unless more than 50 are waiting.
        Fed.instance.Tracking_TrackValue("later", 1);
        // Five plain frames don't reach the minute, so the event is still waiting.
        Env.Frames(5);
        Assert.Empty(Logs("later"));
        Player.Frame(61f);
        Assert.True(Env.Run(() => Logs("later").Count == 1));
        // 51 waiting events pass the limit of 50, so they go out without advancing time.
        for (int i = 0; i < 51; i++) Fed.instance.Tracking_TrackValue("burst", i);
        Assert.True(Env.Run(() => Logs("burst").Count == 51));
    }

    [Fact]
    public void TrackingKeepsPacksOnServerErrorsAndMergesThemOnResume()
    {
        Env.Fed();
        Clean();
        Env.server.fail = req => req.path == "/log" ? 500 : 0;
        Fed.instance.Tracking_Critical("kept1", new Dictionary<string, string>());
        // The failed upload of kept1 leaves exactly one pack file.
        Assert.True(Env.Run(() => Env.server.fail != null && Directory.GetFiles(trackingDir).Length == 1 && Env.server.Received("log").Count(r => r.form["logs"].Contains("kept1")) == 1));
        Fed.instance.Tracking_TrackValue("kept2", 2);
        // Pausing writes the still-waiting kept2 to a second file.
        Player.Pause(true);
        Assert.Equal(2, Directory.GetFiles(trackingDir).Length);
        // A file cut short is dropped with the merged ones; it doesn't stop the merge.
        File.WriteAllText(Path.Combine(trackingDir, "t_1"), "[{\"_event_id\":");

        Env.server.fail = null;
        // On resume the files are merged into one pack, including the cut-short file, so one file
        // remains. It is deleted once its upload, holding both events, succeeds.
        Player.Pause(false);
        Assert.Single(Directory.GetFiles(trackingDir));
        Assert.True(Env.Run(() => Directory.GetFiles(trackingDir).Length == 0));
        var upload = Env.server.Received("log").Last().form["logs"];
        Assert.Contains("kept1", upload);
        Assert.Contains("kept2", upload);

        // A client error drops the pack: sending it again would be refused again.
        Env.server.fail = req => req.path == "/log" ? 400 : 0;
        // With 400 the pack is neither kept in a file nor retried.
        Fed.instance.Tracking_Critical("dropped", new Dictionary<string, string>());
        Assert.True(Env.Run(() => Env.server.Received("log").Any(r => r.form["logs"].Contains("dropped")) && Directory.GetFiles(trackingDir).Length == 0));
        Env.server.fail = null;
    }

    [Fact]
    public void TrackingFromAnotherThreadLosesNothingOnPause()
    {
        Env.Fed();
        Clean();
        int count = 0;
        bool tracking = true;
        // Tracks from a second thread while the main thread pauses again and again for half a
        // second. Volatile.Read makes the loop see tracking turn false. count is raised after each
        // call, so it ends equal to the number of events tracked.
        var tracker = new System.Threading.Thread(() =>
        {
            for (; System.Threading.Volatile.Read(ref tracking); count++)
            {
                Fed.instance.Tracking_TrackValue("threaded", count);
                if (count % 200 == 0) System.Threading.Thread.Sleep(1);
            }
        });
        tracker.Start();
        for (var until = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < until; ) Player.Pause(true);
        tracking = false;
        tracker.Join();
        // The final pause after Join saves whatever is still waiting. The threaded events across
        // all files must equal count, so none was lost or saved twice.
        Player.Pause(true);
        int saved = Directory.GetFiles(trackingDir).Sum(f => JSON.Parse(File.ReadAllText(f)).Childs.Count(e => e["_event_id"].Value == "threaded"));
        Clean();
        Assert.Equal(count, saved);
    }

    [Fact]
    public void UnauthorizedTrackingPostsDirectlyAndKeepsThePackOnFailure()
    {
        // This metadata switches tracking to direct unauthorised posts. Fed is restarted so the
        // setting takes effect.
        Env.Meta("velrerex.federation.tracking.unauthorized", "1");
        try
        {
            Env.StartFed(null);
            Env.Fed();
            Clean();
            Fed.instance.Tracking_Critical("direct1", new Dictionary<string, string>());
            Fed.instance.Tracking_Critical("direct2", new Dictionary<string, string>());
            Assert.True(Env.Run(() => Logs("direct1").Count == 1 && Logs("direct2").Count == 1 && Directory.GetFiles(trackingDir).Length == 0));
            var upload = Env.server.Received("log_direct").Last();
            Assert.Equal("us-tracking-beta.example", upload.host);
            // The direct post names the anonymous user, client id and connection key in its
            // headers.
            Assert.Equal("Anonymous:" + common.Device.uuid, upload.headers["user"]);
            Assert.Equal(BuildEnv.clientId, upload.headers["client_id"]);
            Assert.Equal("<CONNECTION_KEY>", upload.headers["connection_key"]);

            // With 503 the post is made but not accepted: its events never reach the logs, and the
            // pack stays as one file.
            Env.server.fail = req => req.path == "/log_direct" ? 503 : 0;
            Fed.instance.Tracking_Critical("direct3", new Dictionary<string, string>());
            Assert.True(Env.Run(() => Env.server.Received("log_direct").Any(r => r.form["logs"].Contains("direct3"))));
            Env.Frames(2);
            Assert.Single(Directory.GetFiles(trackingDir));
            Assert.Empty(Logs("direct3"));
        }
        finally
        {
            // Restarting after the metadata reset returns later tests to authorised tracking.
            Env.server.fail = null;
            Env.Meta("velrerex.federation.tracking.unauthorized", "0");
            Clean();
            Env.StartFed(null);
        }
    }

    [Fact]
    public void PaymentOrdersAreCreatedListedAndCancelled()
    {
        Env.Fed();
        string orderId = null, notifyUrl = null;
        Payment.OrderStatus status = Payment.OrderStatus.Error;
        // The callback receives the order id, the notify URL and the status. Here the ids start
        // with "o".
        Fed.instance.Payment_CreateOrder("gold", (id, url, s) => { orderId = id; notifyUrl = url; status = s; });
        Assert.True(Env.Run(() => orderId != null));
        Assert.Equal(Payment.OrderStatus.Success, status);
        Assert.StartsWith("o", orderId);
        Assert.EndsWith("-payment.velrerex.test/notify/", notifyUrl);

        List<Payment.Order> pending = null;
        Fed.instance.Payment_GetPendingOrders((ok, list) => pending = list);
        Assert.True(Env.Run(() => pending != null));
        var order = pending.Single(o => o.orderId == orderId);
        Assert.Equal("gold", order.storeSpecificId);
        // createTime is compared with UtcNow, so it must be UTC and within a minute.
        Assert.True(Math.Abs((DateTime.UtcNow - order.createTime).TotalMinutes) < 1);

        var cancelled = new List<bool>();
        // Cancelling the same order twice answers true then false, and the order leaves the
        // pending list.
        Fed.instance.Payment_Cancel(orderId, cancelled.Add);
        Assert.True(Env.Run(() => cancelled.Count == 1));
        Fed.instance.Payment_Cancel(orderId, cancelled.Add);
        Assert.True(Env.Run(() => cancelled.Count == 2));
        Assert.Equal(new[] { true, false }, cancelled);
        pending = null;
        Fed.instance.Payment_GetPendingOrders((ok, list) => pending = list);
        Assert.True(Env.Run(() => pending != null));
        Assert.DoesNotContain(pending, o => o.orderId == orderId);

        // When order creation fails, the status is Error and the id comes back empty rather than
        // null, while the URL is empty or null.
        Env.server.fail = req => req.path == "/order_id" ? 500 : 0;
        orderId = null;
        Fed.instance.Payment_CreateOrder("gold", (id, url, s) => { orderId = id; notifyUrl = url; status = s; });
        Assert.True(Env.Run(() => orderId != null));
        Assert.Equal(Payment.OrderStatus.Error, status);
        Assert.Equal(string.Empty, orderId + notifyUrl);

        // An error reply to the pending list answers false.
        Env.server.fail = req => req.path == "/order_pending_list" ? 500 : 0;
        bool? listed = null;
        Fed.instance.Payment_GetPendingOrders((ok, list) => listed = ok);
        Assert.True(Env.Run(() => listed != null));
        Assert.False(listed.Value);
        Env.server.fail = null;
    }

    [Fact]
    public void TranslationIsAskedOnceThenCachedAndSaved()
    {
        Env.Fed();
        string text = null;
        // The first request goes to the server. The repeat is answered from the cache before the
        // call returns, with no new translate request.
        Fed.instance.Translation_CreateTranslation("hello world", "h1", "fr", t => text = t);
        Assert.True(Env.Run(() => text != null));
        Assert.Equal("[fr] hello world", text);
        int asked = Env.server.Received("translate").Count;
        text = null;
        Fed.instance.Translation_CreateTranslation("hello world", "h1", "fr", t => text = t);
        Assert.Equal("[fr] hello world", text);
        Assert.Equal(asked, Env.server.Received("translate").Count);

        // Pausing saves the cache, so a new Translation reads the text back locally.
        Player.Pause(true);
        Player.Pause(false);
        Assert.Equal("[fr] hello world", new Translation().RetrieveLocalTranslation("hello world", "fr"));
    }

    [Fact]
    public void RedeemAnswersTheStatusCode()
    {
        Env.Fed();
        var codes = new List<int>();
        // The callback gets the HTTP status: 200 for WELCOME and 404 for NOPE. The payload is JSON
        // with serverid as a string and userid as a number.
        Fed.instance.Redeem_UseRedeemCode("WELCOME", "s1", 7, codes.Add);
        Assert.True(Env.Run(() => codes.Count == 1));
        Fed.instance.Redeem_UseRedeemCode("NOPE", "s1", 7, codes.Add);
        Assert.True(Env.Run(() => codes.Count == 2));
        Assert.Equal(new[] { 200, 404 }, codes);
        var sent = Env.server.Received("redeem").Last(r => r.form["code"] == "WELCOME");
        Assert.Equal("{\"serverid\":\"s1\",\"userid\":7}", sent.form["payload"]);
    }
}
