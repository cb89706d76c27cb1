/*
 * Routes every Unity log message, from any thread, to the Log file and the in-game Console.
 * StartLogging stores an optional metadata callback and subscribes Logging to
 * Application.logMessageReceivedThreaded. Logging picks the output level from the log type. For
 * exceptions it also hops to the main thread to start SendMailToDev, which builds a crash-report
 * form and posts it with federation.WebRequest2.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;
using SimpleJSON;

namespace common
{
    public class DebugCallback
    {
        /// <summary>
        /// Created on first use of the class. Its constructor truncates the Log file and starts the
        /// writer thread.
        /// </summary>
        static LogToFile logToFile = new LogToFile("Log");

        public static void GrabLastLog(Action<string> complete, int gragSize = 1024 * 50)
        {

            logToFile.GrabLastLog(complete, gragSize);
        }

        static Func<System.Collections.Generic.Dictionary<string, string>> logWillSendThreaded;

        /// <summary>
        /// Each call adds another subscription, so calling it twice handles each message twice. The
        /// callback, if given, supplies extra form fields for crash reports.
        /// </summary>
        public static void StartLogging(Func<System.Collections.Generic.Dictionary<string, string>> logWillSendWithMetaThreaded =
            null)
        {

            logWillSendThreaded = logWillSendWithMetaThreaded;
            Application.logMessageReceivedThreaded += Logging;
        }

        static void Logging(string msg, string stackTrace, LogType type)
        {
            switch (type)
            {
                case LogType.Exception:
                    logToFile.LogError(msg + "\n" + stackTrace);
                    Console.instance.LogError(msg);
                    // Time is taken here, before the main-thread hop, so the report shows when the
                    // exception was logged.
                    var time = DateTime.Now;
                    CommonApplication.PerformTaskOnMainThread(_ =>
                    {
                        CommonApplication.StartCoroutine(SendMailToDev(msg, stackTrace, time), null);
                    }, null);
                    break;

                case LogType.Assert:
                    logToFile.LogError(msg);
                    Console.instance.LogError(msg);
                    break;

                case LogType.Error:
                    logToFile.LogError(msg);
                    Console.instance.LogError(msg);
                    break;

                case LogType.Log:
                    logToFile.Log(msg);
                    Console.instance.Log(msg);
                    break;
                case LogType.Warning:
                    logToFile.LogWarning(msg);
                    Console.instance.LogWarning(msg);
                    break;

            }
        }

        static void CheckLastCrash()
        {
        }
        
        static System.Collections.Generic.List<string> sentStackList = new System.Collections.Generic.List<string>();

        static IEnumerator SendMailToDev(string msg, string stackTrace, DateTime time, bool fromLast = false,
            System.Collections.Generic.Dictionary<string, byte[]> attachFiles = null)
        {

            // The stack trace is the dedup key, so a repeated trace is not reported again while
            // the process runs. Exceptions with different messages but the same trace are dropped
            // too.
            if (sentStackList.Contains(stackTrace))
            {
                yield break;
            }

            sentStackList.Add(stackTrace);

            var form = new System.Collections.Generic.Dictionary<string, object>();

            form.Add("log_type", fromLast ? "Signal" : LogType.Exception.ToString());
            form.Add("client_time", time.ToString("MM-dd HH:mm"));

            string deviceName = SystemInfo.deviceName;
            if (string.IsNullOrEmpty(deviceName) || deviceName == "<unknown>")
            {

                deviceName = SystemInfo.deviceModel;

            }


            form.Add("device_name", deviceName);
            form.Add("msg", msg);
            form.Add("stacktrace", stackTrace);
            form.Add("platform", Device.os);
            form.Add("uuid", Device.uuid);

            if (logWillSendThreaded != null)
            {

                var meta = logWillSendThreaded();

                if (meta != null)
                {

                    // Uses Dictionary.Add, so a metadata key equal to an existing field such as
                    // "msg" throws, and the report is not posted.
                    foreach (var m in meta)
                    {

                        form.Add(m.Key, m.Value);

                    }

                }


            }

            if (attachFiles != null)
            {

                form.Add("attach", attachFiles);

            }

            var prefs = Utils.GetPrefs();

            // PlayerPrefs data is attached only when it is non-empty.
            if (prefs != null && prefs.Length > 0)
            {

                form.Add("prefs", new System.Collections.Generic.Dictionary<string, byte[]>()
                {
                    {
                        "PlayerPrefs", prefs
                    }
                });
            }

            Uri r = new Uri("https://203.0.113.10:8101/CrashReport");
            // A non-empty manifest value replaces the default endpoint. The response callback
            // ignores the result.
            string crashReportUrl = Utils.GetConfigFromManifest("velrerex.debug.crash_report_url");
            if (!string.IsNullOrEmpty(crashReportUrl))
            {
                r = new Uri(crashReportUrl);
            }
            federation.WebRequest2.Post(r, null, form,
                (status, code, response, cookies, header, context) => { }, null, string.Empty);

        }

        [DllImport("google_breakpad")]
        private static extern void InitBreakpad(IntPtr dir);
    }
}
