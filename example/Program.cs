// The host's part: what Unity and a game's boot do before these scripts run. It sets up the
// player, starts federation with the service modules, tracks one event, runs frames until the
// client is authorised (or has failed) and prints what the server stand-in acknowledged.
// HTTP goes through the proxy named by http_proxy and https_proxy (the server stand-in; see run.sh).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using federation;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "velrerex-device");
        Player.Setup(root, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
        BuildEnv.projectId = "demo";
        BuildEnv.gameVersion = "1.0.0";

        bool failed = false;
        Fed.instance.Init(BuildEnv.clientId, () => failed = true, null,
            typeof(Payment), typeof(Translation), typeof(Redeem), typeof(Tracking));
        Fed.instance.Tracking_Critical("example_start", new Dictionary<string, string> { { "client", BuildEnv.clientId } });

        // Once authorised, the event is packed to a file under tracking/ and the file is deleted
        // when the server has taken it.
        string tracking = Path.Combine(Application.persistentDataPath, "tracking");
        bool packed = false;
        bool sent = Player.RunUntil(() => {
            int waiting = Directory.GetFiles(tracking).Length;
            packed |= waiting > 0;
            return failed || (packed && waiting == 0);
        }, 60f);
        if (failed || !sent)
        {
            System.Console.WriteLine("federation failed to start");
            return 1;
        }
        System.Console.WriteLine("user id: " + Fed.instance.userId);
        using (var client = new WebClient())
        {
            System.Console.WriteLine("server acknowledged: " + client.DownloadString("http://stand-in.velrerex.test/received"));
        }
        return 0;
    }
}
