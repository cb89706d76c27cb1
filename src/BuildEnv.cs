/*
 * Exposes build and distribution settings as static properties on a ScriptableConfig singleton.
 * Most values are read on each access from manifest keys through Utils.GetConfigFromManifest, and
 * some fall back to defaults such as "0" or "other" when the lookup is null or empty. A few values
 * come from serialized editor fields, from BuildEnv_Gen constants, or from Initialize. Those
 * values need the instance to exist. gameVersion and projectId are plain statics that other code
 * must assign before clientId builds its fallback string.
 */
using UnityEngine;

using common;
using federation;

public class BuildEnv : ScriptableConfig<BuildEnv> {
    /// <summary>
    /// Manifest value that federationSrvSuffix and federationPort treat as unset. For example, a
    /// port of "[]" yields an empty string, just as null or "" does.
    /// </summary>
    const string kEmptyField = "[]";

    private string persistentDataPath_;
    /// <summary>
    /// Stays null until Initialize has run on the instance.
    /// </summary>
    public static string persistentDataPath { get { return instance.persistentDataPath_; } }

    /// <summary>
    /// Not assigned in this class; clientId reads them, and they stay null until set elsewhere.
    /// </summary>
    public static string gameVersion;
    static public string projectId;
    public static string whosBuild { get { return BuildEnv_Gen.whosBuild; } }
    public static string buildNumber { get { return BuildEnv_Gen.buildNumber; } }

    public static string platform { get { return Platform.Android.ToString(); } }

    /// <summary>
    /// Uses the manifest name when it is non-empty, otherwise UnityEngine.Application.productName.
    /// </summary>
    public static string appName {
        get {
            string name = Utils.GetConfigFromManifest("velrerex.app_name");
            if (string.IsNullOrEmpty(name)) {
                return UnityEngine.Application.productName;
            } else {
                return name;
            }
        }
    }
    public static string appStoreChannel {
        get {
            return Utils.GetConfigFromManifest("velrerex.appstorechannel.name");
        }
    }
    public static string yijieSdkId {
        get {
            return Utils.GetConfigFromManifest("com.snowfish.channelid");
        }
    }
    /// <summary>
    /// An empty or missing id becomes "0". Only the id "soldaren_yijie" is remapped through
    /// yijieSdkId.
    /// </summary>
    public static string appStoreChannelId {
        get {
            string id = Utils.GetConfigFromManifest("velrerex.appstorechannel.id");
            if (string.IsNullOrEmpty(id)) {
                id = "0";
            }
            if (id == "soldaren_yijie") {
                string snowfish_id = yijieSdkId;
                // Upper-casing makes the comparison below ignore the case of the manifest value.
                snowfish_id = snowfish_id.ToUpper();
                if (snowfish_id == "{4CB4C42B-71641CB3}") {
                    return "10059";
                } else if (snowfish_id == "{66B5E990-24A83695}") {
                    return "10094";
                } else if (snowfish_id == "{C57B3EF1-72DB3ED6}") {
                    return "10079";
                } else if (snowfish_id == "{A80FCDF4-62CC675F}") {
                    return "10128";
                } else if (snowfish_id == "{AA41112D-0CCA498D}") {
                    return "10003";
                } else if (snowfish_id == "{66840AA7-D171A7F7}") {
                    return "20008";
                }
            }
            // Returns the manifest id, or "0" if it is empty. A "soldaren_yijie" id whose sdk id
            // matches none of the values above is returned unchanged as "soldaren_yijie".
            return id;
        }
    }
    public static string appStoreChannelSubId {
        get {
            string id = Utils.GetConfigFromManifest("velrerex.appstorechannel.sub_id");
            if (string.IsNullOrEmpty(id)) {
                id = "0";
            }
            return id;
        }
    }
    /// <summary>
    /// Unlike payChannel below, payType and payCategory never return empty; they default to
    /// "other".
    /// </summary>
    public static string payType {
        get {
            string type = Utils.GetConfigFromManifest("velrerex.iap.pay_type");
            if (string.IsNullOrEmpty(type)) {
                type = "other";
            }
            return type;
        }
    }
    public static string payCategory {
        get {
            string category = Utils.GetConfigFromManifest("velrerex.iap.pay_category");
            if (string.IsNullOrEmpty(category)) {
                category = "other";
            }
            return category;
        }
    }
    public static string payChannel {
        get {
            return Utils.GetConfigFromManifest("velrerex.iap.pay_channel");
        }
    }
    public static string socialPlatform {
        get {
            return Utils.GetConfigFromManifest("velrerex.social_platform.type");
        }
    }
    public static string gameNoticeFailbackAddr {
        get {
            return Utils.GetConfigFromManifest("velrerex.notice.failback");
        }
    }
    [SerializeField]
    private string editor_overrided_userIsoCountryCode_ = "us";
    /// <summary>
    /// Serialized on the config asset with default "us". userIsoCountryCode below does not read it
    /// and asks Utils.GetIsoCountryCode instead.
    /// </summary>
    public static string editor_overrided_userIsoCountryCode { get { return instance.editor_overrided_userIsoCountryCode_; } }

    public static string userIsoCountryCode {
        get {
            return Utils.GetIsoCountryCode();
        }
    }
    public static string splash {
        get {
            // Tries the per-country key first. For example, country "us" reads
            // "velrerex.splash.us".
            string splashKey = "velrerex.splash." + userIsoCountryCode;

            string splashValue = Utils.GetConfigFromManifest(splashKey);
            // If the per-country key is missing or empty, the wildcard key "velrerex.splash.*" is
            // tried.
            if (string.IsNullOrEmpty(splashValue)) {
                splashValue = Utils.GetConfigFromManifest("velrerex.splash.*");
                // Turns null into an empty string so callers never receive null. An empty wildcard
                // value is already returned as empty.
                if (splashValue == null) {
                    splashValue = string.Empty;
                }
            }
            return splashValue;
        }
    }
    public static string clientId {
        get {
            // A non-empty debug client id overrides the composed one. Otherwise projectId "p",
            // gameVersion "1.0" and channel "c" give "p:1.0:Android:c". string.Format writes null
            // fields as empty text.
            string id = Utils.GetConfigFromManifest("velrerex.debug.client_id");
            if (!string.IsNullOrEmpty(id)) {
                return id;
            } else {
                return string.Format("{0}:{1}:{2}:{3}"
                    , BuildEnv.projectId
                    , BuildEnv.gameVersion
                    , BuildEnv.platform
                    , BuildEnv.appStoreChannel);
            }

        }
    }
    public static string dlcEnv {
        get {
            return Utils.GetConfigFromManifest("velrerex.debug.dlc.env");
        }
    }
    public static string federationScheme {
        get {
            return Utils.GetConfigFromManifest("velrerex.federation.scheme");
        }
    }
    public static string federationSrvSuffix {
        get {
            string suffix = Utils.GetConfigFromManifest("velrerex.federation.srv_suffix");
            // Collapses null, empty and "[]" into string.Empty.
            if (!string.IsNullOrEmpty(suffix) && suffix != kEmptyField) {
                return suffix;
            } else {
                return string.Empty;
            }
        }
    }
    public static string federationDomain {
        get {
            return Utils.GetConfigFromManifest("velrerex.federation.domain");
        }
    }
    public static string federationPort {
        get {
            string port = Utils.GetConfigFromManifest("velrerex.federation.port");
            if (!string.IsNullOrEmpty(port) && port != kEmptyField) {
                return port;
            } else {
                return string.Empty;
            }
        }
    }
    public static bool debugWebRequest2 {
        get {
            // Only the exact text "1" counts as true; "true" or "yes" give false.
            return Utils.GetConfigFromManifest("velrerex.debug.webrequest2") == "1";
        }
    }
    public static string[] domainUrls {
        get {
            string urlsAsCsv = Utils.GetConfigFromManifest("velrerex.domain.urls");
            // Splits on commas and drops empty pieces without trimming spaces. For example,
            // "a,,b," gives ["a","b"], while "a, b" keeps " b" with its space.
            return urlsAsCsv.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
    public static string failbackDomain {
        get {
            return Utils.GetConfigFromManifest("velrerex.domain.failback");
        }
    }
    public static bool federationUnauthorizedTracking {
        get {
            // Same rule as debugWebRequest2: true only for "1".
            return Utils.GetConfigFromManifest("velrerex.federation.tracking.unauthorized") == "1";
        }
    }
    public static string talkingDataAppId {
        get {
            return Utils.GetConfigFromManifest("velrerex.misc.data0");
        }
    }
    public static string soldaRenEnv {
        get {
            return Utils.GetConfigFromManifest("velrerex.debug.soldaren.env");
        }
    }
    public static string tencentEnv {
        get {
            return Utils.GetConfigFromManifest("velrerex.debug.tencent.env");
        }
    }
    public static string failbackUpdateRedirect {
        get { return Utils.GetConfigFromManifest("velrerex.update_redirect"); }
    }
    [SerializeField]
    private bool editor_run_script_in_package_ = false;
    /// <summary>
    /// Serialized editor flag read through the instance. runScriptInPackage below does not consult
    /// it.
    /// </summary>
    public static bool editor_run_script_in_package {
        get { return instance.editor_run_script_in_package_; }
    }
    public static bool runScriptInPackage {
        get { return true; }    //client always run script in package files
    }

    private static void MarkAsDirty() {
    }
    /// <summary>
    /// Runs the base initialization first, then caches Application.persistentDataPath so the static
    /// getter reads the stored field.
    /// </summary>
    public override void Initialize() {
        base.Initialize();
        persistentDataPath_ = UnityEngine.Application.persistentDataPath;
    }
}
