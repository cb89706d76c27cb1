/*
 * Gathers device facts for an Android Unity build: network address, a persistent install
 * identifier, model, OS, memory and several platform identifiers. Values come from Unity's
 * SystemInfo and Network, from BuildEnv, from the Utils file helpers, or from Android classes
 * reached through AndroidJavaClass interop. uuid and sysDeviceModel cache their first result in
 * static fields, so later reads skip the file and Java calls. certificate is plain shared storage
 * that callers assign and read. ipAddress depends on ipAddressOnInternet being assigned elsewhere,
 * and falls back to the local address until then.
 */
using UnityEngine;
using System.Reflection;

namespace common
{
    /// <summary>
    /// 从Unity中获取手机的信息
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// 外网环境下的 ip 地址
        /// </summary>
        public static string ipAddressOnInternet;

        /// <summary>  
        /// 内网环境下获取ipAddress
        /// </summary>
        public static string ipAddress
        {
            get
            {
                // A non-empty ipAddressOnInternet always wins; an empty string counts as unset, so
                // the Unity local address is returned instead.
                if (!string.IsNullOrEmpty(ipAddressOnInternet))
                    return ipAddressOnInternet;
                return Network.player.ipAddress;
            }
        }

        /// <summary>
        /// Holds the uuid once it has been read or generated, for the lifetime of the process.
        /// </summary>
        private static string uuid_;
        /// <summary>
        /// UUID , 设备唯一标识码<br></br>
        /// soc3 , 网络问题导致tv上的国内服账号丢失
        /// /storage/emulated/legacy/soltetiagames/ 目录下的文件在tv的重装过程中是不丢失的
        /// 我推到文件保存在app的目录下 /storage/emulated/legacy/Android/data/com.soltetia.ty/files
        /// </summary>
        public static string uuid
        {
            get
            {
                // The cache test uses IsNullOrEmpty, so an empty cached value would send the
                // getter back to the files.
                if (!string.IsNullOrEmpty(uuid_))
                    return uuid_;

                //文件列表
                string[] paths = 
                {
                    Utils.GetFilesDir() + "/_UUID",          //保存到沙盒的文件目录下
                    Utils.GetExternalFilesDir() + "/_UUID",  //保存到 /sdcard/Android/data
                    Utils.GetExternalStorageDirectory() + "/soltetiagames/_UUID"  //原来老的账号， 保存到 soltetiagames 目录下
                };

                //从文件中获取uuid
                string uuid = null;
                // The paths are tried in order, and the first non-empty read wins. For example, if
                // only the legacy soltetiagames file holds a value, the first two reads come back
                // empty and the third supplies it. In that case nothing is written to the other
                // two paths.
                foreach (var path in paths)
                {
                    // A null or empty result is treated as "no id here", and the loop moves on to
                    // the next path.
                    uuid = Utils.ReadAllTextSafety(path);
                    if (!string.IsNullOrEmpty(uuid))
                        break;
                }

                //如果没有获取到，那么创建重新生成uuid并保存到文件中
                if (string.IsNullOrEmpty(uuid))
                {
                    // Guid.ToString() gives the 36-character hyphenated form, such as 8-4-4-4-12
                    // hex digits.
                    uuid = System.Guid.NewGuid().ToString(); //guid
                    // The new id is written to all three locations, so a later run can recover it
                    // from whichever file survives a reinstall.
                    foreach (var path in paths)
                    {
                        Utils.WriteAllTextSafety(path, uuid);
                    }
                }

                // The id is cached whether it came from a file or was freshly generated.
                uuid_ = uuid;
                return uuid;
            }
        }
        
        /// <summary>
        /// Nothing in this class fills certificate_; it stays null until a caller assigns the
        /// property.
        /// </summary>
        private static string certificate_;
        /// <summary>
        /// 证书， 用于验证手机登录的账号有效性<br></br>
        /// 由通行证服务端动态发出 <br></br>
        /// 其中会包含UUID在里面<br></br>
        /// </summary>
        public static string certificate
        {
            get { return certificate_; }
            set { certificate_ = value; }
        }

        /// <summary>
        /// 判断是否越狱或者ROOT过后的手机
        /// </summary>
        public static bool isJailbreak
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// 国家代码
        /// </summary>
        public static string countryCode
        {
            get
            {
                // The value is passed straight through from BuildEnv, with no caching or fallback
                // here.
                return BuildEnv.userIsoCountryCode;
            }
        }

        /// <summary>
        /// 总内存大小(单位:MB)
        /// </summary>
        public static long memorySize { get { return SystemInfo.systemMemorySize; } }

        public static long memoryFreeSize
        {
            get
            {
                return 10000;
            }
        }

        /// <summary>
        /// 操作系统
        /// </summary>
        public static string os
        {
            // The getter returns a fixed string; it does not query the running platform.
            get { return "Android" ; }
        }
        /// <summary>
        /// 操作系统版本
        /// </summary>
        public static string osVersion { get { return SystemInfo.operatingSystem; } }
        /// <summary>
        /// 手机型号
        /// </summary>
        public static string deviceName { get { return SystemInfo.deviceModel; } }        

        /// <summary>
        /// 设备类型
        /// </summary>
        public static string deviceType { get { return SystemInfo.deviceType.ToString(); } }

        private static string sysDeviceModel_;
        /// <summary>
        /// 手机型号，用在登录统计， 不会出现变化的surface
        /// </summary>
        public static string sysDeviceModel
        {
            get
            {
                // Unlike uuid, the cache test is a null check, so an empty MODEL string is cached
                // and never re-read.
                if(sysDeviceModel_ == null)
                {
                    // Reads the static MODEL field of android.os.Build once.
                    AndroidJavaClass aj = new AndroidJavaClass("android.os.Build");
                    sysDeviceModel_ = aj.GetStatic<string>("MODEL");
                }
                return sysDeviceModel_;
            }
        }

        /// <summary>
        /// 获取谷歌广告提供的设备唯一标识
        /// </summary>
        public static string googleAid
        {
            get
            {
                // Any exception from the interop chain is swallowed, for example when the
                // advertising-id class cannot be loaded, and the getter returns null.
                try
                {
                    AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    AndroidJavaObject activity = jc.GetStatic<AndroidJavaObject>("currentActivity");
                    
                    AndroidJavaClass js = new AndroidJavaClass("com.google.android.gms.ads.identifier.AdvertisingIdClient");
                    AndroidJavaObject param = js.CallStatic<AndroidJavaObject>("getAdvertisingIdInfo", activity);
                    // Each read repeats every Java call, because the result is not cached.
                    return param.Call<string>("getId");
                }
                catch(System.Exception)
                {

                }
                return null;
            }
        }

        /// <summary>
        /// 获取Andorid手机的唯一标识 <br></br>
        /// 在ro.setupwizard.mode==DISABLED Andorid 4.1的手机中可能是个不变的值， 例如：9774d56d682e549c<br></br>
        /// </summary>
        public static string androidId
        {
            get
            {
                // There is no try/catch here, so interop exceptions reach the caller, unlike in
                // googleAid.
                AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                AndroidJavaObject activity = jc.GetStatic<AndroidJavaObject>("currentActivity");
                
                AndroidJavaObject cr = activity.Call<AndroidJavaObject>("getContentResolver");
                AndroidJavaClass secure = new AndroidJavaClass( "android.provider.Settings$Secure");
                // Calls Settings.Secure.getString with the activity's content resolver and the
                // "android_id" key.
                return secure.CallStatic<string>("getString", cr, "android_id");
            }
        }

        /// <summary>
        /// 获取手机的唯一标识
        /// </summary>
        public static string deviceId
        {
            get
            {
                AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                AndroidJavaObject activity = jc.GetStatic<AndroidJavaObject>("currentActivity");

                // getSystemService("phone") returns the telephony service object, whose
                // getDeviceId result is returned without caching.
                AndroidJavaObject telm = activity.Call<AndroidJavaObject>("getSystemService","phone");
                return telm.Call<string>("getDeviceId");
            }
        }
        
        /// <summary>
        /// 获取android设备的mac地址
        /// </summary>
        public static string macAddress
        {
            get
            {
                // Delegates the lookup to the static getMacAddress method of a Java helper class;
                // failures are not caught.
                AndroidJavaClass java_class = new AndroidJavaClass("com.evnorex.Utils");
                return  java_class.CallStatic<string>("getMacAddress");
            }
        }

        private static string idfa_;
        /// <summary>
        /// 获取iOS手机的唯一标识
        /// </summary>
        public static string idfa
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// 获取iOS手机的唯一标识
        /// </summary>
        public static string idfv
        {
            get
            {
                return null;
            }
        }
    }


    class DeviceTest
    {
        [FloatingDebug.Item("Utils", "Device", FloatingDebug.ItemAttribute.Type.Normal)]
        static void D()
        {
            // Reflection collects each public static property of Device, such as uuid, ipAddress
            // and googleAid.
            PropertyInfo[] pis = typeof(Device).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach( var pi in pis )
            {
            }
        }
    }
}
