// Stand-in for the Unity engine's static services: Application, Time, Debug, PlayerPrefs, Screen,
// SystemInfo, Network, and the value types the scripts use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Debug writes to the console and passes every message to logMessageReceivedThreaded
    /// subscribers through Application.RaiseLog, trimming reflection frames from exception traces.
    /// PlayerPrefs loads its XML file once, on first use, and writes it back only on Save, under a
    /// single lock. The other services read the host machine or return fixed values.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static string persistentDataPath { get; internal set; }
        public static string productName { get; internal set; }
        public static string bundleIdentifier { get; internal set; }
        public static bool isPlaying { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceivedThreaded;
            if (handler != null) handler(condition, stackTrace, type);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)Player.now; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }

        public static void LogException(Exception exception)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            System.Console.Error.WriteLine(text);
            // The script's own frames, as the engine reports them: not the reflection that called it.
            var frames = (exception.StackTrace ?? string.Empty).Split('\n').ToList();
            while (frames.Count > 1 && (frames[frames.Count - 1].Contains(" System.Reflection.") || frames[frames.Count - 1].Contains(" System.RuntimeMethodHandle.") || frames[frames.Count - 1].Contains("InvokeStub_")))
                frames.RemoveAt(frames.Count - 1);
            Application.RaiseLog(text, string.Join("\n", frames), LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            if (type == LogType.Log) System.Console.WriteLine(text);
            else System.Console.Error.WriteLine(type + ": " + text);
            Application.RaiseLog(text, new System.Diagnostics.StackTrace(2, false).ToString(), type);
        }
    }

    /// <summary>
    /// Kept in one XML file as Android keeps them:
    /// &lt;device&gt;/data/&lt;package&gt;/shared_prefs/&lt;package&gt;.v2.playerprefs.xml.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string path
        {
            get { return Path.Combine(Player.deviceRoot, "data", Application.bundleIdentifier, "shared_prefs", Application.bundleIdentifier + ".v2.playerprefs.xml"); }
        }

        static Dictionary<string, string> Values()
        {
            lock (typeof(PlayerPrefs))
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(path))
                        foreach (var e in XDocument.Load(path).Root.Elements("string"))
                            values[(string)e.Attribute("name")] = e.Value;
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (typeof(PlayerPrefs)) return Values().TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (typeof(PlayerPrefs)) Values()[key] = value;
        }

        public static void DeleteKey(string key)
        {
            lock (typeof(PlayerPrefs)) Values().Remove(key);
        }

        public static void Save()
        {
            lock (typeof(PlayerPrefs))
            {
                var map = new XElement("map", Values().Select(kv => new XElement("string", new XAttribute("name", kv.Key), kv.Value)));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XDocument(map).Save(path);
            }
        }
    }

    public static class Screen
    {
        /// <summary>Settable by the host: the device's screen density.</summary>
        public static float dpi { get; set; } = 320f;
    }

    public enum DeviceType
    {
        Unknown,
        Handheld,
        Console,
        Desktop
    }

    public static class SystemInfo
    {
        public static string deviceName { get { return Environment.MachineName; } }
        /// <summary>
        /// This is a fixed name, unlike Unity, which reports the device's own model.
        /// </summary>
        public static string deviceModel { get { return "Stand-in Device"; } }
        public static string operatingSystem { get { return "Android OS stand-in / " + System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
        /// <summary>
        /// This is taken from the memory the .NET garbage collector may use, not from the device's
        /// RAM as in Unity.
        /// </summary>
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        public static DeviceType deviceType { get { return DeviceType.Handheld; } }
    }

    public struct NetworkPlayer
    {
        public string ipAddress
        {
            get
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var a in nic.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) return a.Address.ToString();
                }
                return "127.0.0.1";
            }
        }
    }

    public static class Network
    {
        public static NetworkPlayer player { get { return new NetworkPlayer(); } }
    }
}
