// Stand-in for Unity's Android bridge. AndroidJavaObject and AndroidJavaClass route to small C#
// stand-ins of the Java classes the project names (see Java.cs); an unknown class throws
// AndroidJavaException, as on a device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Maps a fixed set of Java class names to C# types and forwards Call, CallStatic and GetStatic
    /// to them by reflection. AndroidJavaObject arguments are passed on as the objects they wrap,
    /// and AndroidJavaObject results are wrapped again. A thrown exception is rethrown as
    /// AndroidJavaException with its type name and message.
    /// </summary>
    public class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject
    {
        internal static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>
        {
            { "com.unity3d.player.UnityPlayer", typeof(Java.UnityPlayer) },
            { "java.io.File", typeof(Java.File) },
            { "android.os.Environment", typeof(Java.Environment) },
            { "android.os.Build", typeof(Java.Build) },
            { "android.provider.Settings$Secure", typeof(Java.SettingsSecure) },
            { "org.json.JSONObject", typeof(Java.JSONObject) },
            { "net.velrerex.channelsdkinterface.ConfigManifest", typeof(Java.ConfigManifest) },
            { "net.velrerex.channelsdk.ChannelSdkUnity", typeof(Java.ChannelSdkUnity) },
            { "com.evnorex.Utils", typeof(Java.EvnorexUtils) },
        };

        internal Type type;
        internal object target;

        internal AndroidJavaObject(object target)
        {
            this.target = target;
            type = target.GetType();
        }

        protected AndroidJavaObject(string className, bool isClass)
        {
            type = Lookup(className);
        }

        public AndroidJavaObject(string className, params object[] args)
        {
            type = Lookup(className);
            target = Activator.CreateInstance(type, Unwrap(args));
        }

        static Type Lookup(string className)
        {
            Type t;
            if (!classes.TryGetValue(className, out t))
                throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
            return t;
        }

        public void Call(string methodName, params object[] args) { Invoke(target, methodName, args); }
        public T Call<T>(string methodName, params object[] args) { return Convert<T>(Invoke(target, methodName, args)); }
        public void CallStatic(string methodName, params object[] args) { Invoke(null, methodName, args); }
        public T CallStatic<T>(string methodName, params object[] args) { return Convert<T>(Invoke(null, methodName, args)); }

        public T GetStatic<T>(string fieldName)
        {
            var p = type.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Static);
            if (p != null) return Convert<T>(p.GetValue(null));
            var f = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if (f == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: " + fieldName);
            return Convert<T>(f.GetValue(null));
        }

        object Invoke(object on, string methodName, object[] args)
        {
            args = Unwrap(args ?? new object[0]);
            var flags = BindingFlags.Public | (on == null ? BindingFlags.Static : BindingFlags.Instance);
            // An overload is picked by name and argument count alone, taking the first match,
            // whereas Unity builds a JNI signature from the argument types.
            var m = type.GetMethods(flags).FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == args.Length);
            if (m == null) throw new AndroidJavaException("java.lang.NoSuchMethodError: " + methodName);
            try
            {
                return m.Invoke(on, args);
            }
            catch (TargetInvocationException e)
            {
                throw new AndroidJavaException(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }

        static object[] Unwrap(object[] args)
        {
            return args.Select(a => a is AndroidJavaObject j ? j.target : a).ToArray();
        }

        static T Convert<T>(object result)
        {
            if (typeof(T) == typeof(AndroidJavaObject)) return result == null ? default(T) : (T)(object)new AndroidJavaObject(result);
            return result == null ? default(T) : (T)result;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className, true) { }
    }
}
