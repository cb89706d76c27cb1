/*
 * Static helpers. Some reach Android through AndroidJavaClass for manifest meta-data and storage
 * paths. File reads and writes here answer null or false instead of throwing. The rest hash,
 * format and convert values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace common
{
    public static class Utils
    {
        /// <summary>
        /// Made on first use and kept for later calls.
        /// </summary>
        private static AndroidJavaClass configManifest_;

        /// <summary>
        /// Reads a &lt;meta-data&gt; value of the app's manifest; null when the key is missing.
        /// </summary>
        public static string GetConfigFromManifest(string key)
        {
            if (configManifest_ == null)
            {
                configManifest_ = new AndroidJavaClass("net.velrerex.channelsdkinterface.ConfigManifest");
            }
            return configManifest_.CallStatic<string>("getMetaString", key);
        }

        /// <summary>
        /// The two-letter country of the device's locale, lower case; the editor's country when
        /// the locale names none.
        /// </summary>
        public static string GetIsoCountryCode()
        {
            try
            {
                // RegionInfo throws ArgumentException for a culture that names no region, for
                // example a neutral one such as "en".
                return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName.ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return BuildEnv.editor_overrided_userIsoCountryCode;
            }
        }

        public static long GetFreeSpace(string path)
        {
            // Free bytes on the drive that holds the path.
            return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
        }

        /// <summary>
        /// Pixels to density-independent pixels: one dp is one pixel at 160 dpi.
        /// </summary>
        public static int Px2Dp(int px)
        {
            // Screen.dpi is 0 when the device does not report it; the pixel count is then returned
            // unchanged.
            if (Screen.dpi <= 0f)
            {
                return px;
            }
            // Example: 480 px at 320 dpi gives 480 * 160 / 320 = 240 dp.
            return Mathf.RoundToInt(px * 160f / Screen.dpi);
        }

        public static string Md5Sum(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder();
                foreach (var b in hash)
                {
                    // "x2" writes two lowercase hex digits per byte, so the 16-byte MD5 becomes 32
                    // characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string Join(char separator, IEnumerable<string> values)
        {
            return string.Join(separator.ToString(), values);
        }

        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// The bytes of the PlayerPrefs file, which Android keeps in the app's shared_prefs folder;
        /// null when there is none.
        /// </summary>
        public static byte[] GetPrefs()
        {
            // The ".." steps from the files folder up to the app's data folder, where shared_prefs
            // lives.
            string path = Path.Combine(GetFilesDir(), "..", "shared_prefs", Application.bundleIdentifier + ".v2.playerprefs.xml");
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string ReadAllTextSafety(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool WriteAllTextSafety(string path, string text)
        {
            try
            {
                // The parent folder is created first, so a write into a new folder does not fail
                // for lack of it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Looked up again on every read, not cached.
        /// </summary>
        private static AndroidJavaObject currentActivity
        {
            get { return new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity"); }
        }

        public static string GetFilesDir()
        {
            return currentActivity.Call<AndroidJavaObject>("getFilesDir").Call<string>("getAbsolutePath");
        }

        public static string GetExternalFilesDir()
        {
            // A null type asks for the root of the app's own external files folder.
            return currentActivity.Call<AndroidJavaObject>("getExternalFilesDir", (object)null).Call<string>("getAbsolutePath");
        }

        public static string GetExternalStorageDirectory()
        {
            return new AndroidJavaClass("android.os.Environment").CallStatic<AndroidJavaObject>("getExternalStorageDirectory").Call<string>("getAbsolutePath");
        }

        /// <summary>
        /// Types a settings field can hold as a plain value: primitives, strings, enums, decimals.
        /// </summary>
        public static bool IsBasicType(Type type)
        {
            // For example, int and bool pass; a class or a struct such as DateTime does not.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
        }

        public static T ToEnum<T>(this string value)
        {
            // The match ignores case; an unknown name throws.
            return (T)Enum.Parse(typeof(T), value, true);
        }

        public static DateTime FromUnixTimeStamp(this long seconds)
        {
            // Example: 86400 gives 1970-01-02 00:00 UTC.
            return MyTime.origin.AddSeconds(seconds);
        }
    }
}
