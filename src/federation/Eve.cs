/*
 * Discovers and holds the federation configuration. FetchDomains requests every domain list URL
 * from BuildEnv, and the first successful reply fills a domain table sorted by time zone and sets
 * domainFetched, so later replies and retries are ignored. Init either reuses a location from a
 * manifest debug key or PlayerPrefs and fetches that location's config, or waits for the domain
 * list, picks the domain nearest the device's UTC offset and fetches its config. The stored config
 * backs the accessors, GetUrl and the other helpers, which return null or empty values until it
 * arrives.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using System.Net;

using SimpleJSON;
using common;

namespace federation {
public class Eve : InstanceTemplate<Eve>
{
	const float kEveTimeout = 15f;

	const string func_config = "config";
	const string kEveLocation = "EveLocation";

	/// <summary>
	/// Parsed reply of the config call: third-party settings, server time, client IP and
	/// environment, an optional proxy and the per-module service URLs.
	/// </summary>
	public class Config
	{
		public MyTime srvTime;
		public Dictionary<string, string> _3rdConfig = new Dictionary<string, string>();

		public string ipAddr;
		public string env;

		public Uri proxyUrl;
		public Uri url;

		public Dictionary<string, Uri> srvs = new Dictionary<string, Uri>();
	}

	/// <summary>
	/// One server region: its hour offset from UTC, its location name and display names keyed by
	/// their Name. field.
	/// </summary>
	public class Domain
	{
		public int timeZone;
		public string domain;
		public Dictionary<string, string> localizedName = new Dictionary<string, string>();
	}

	Config config;

	static List<Domain> domains = new List<Domain>();
	/// <summary>
	/// Keyed by domain name; when two entries share a name, the one with the smaller offset is kept
	/// because the list is sorted first.
	/// </summary>
	public static Dictionary<string, Domain> availableDomains = new Dictionary<string, Domain>();
	public static bool domainFetched = false;

	public bool isInitialized {
		get {
			return config != null;
		}
	}

	public MyTime srvTime {
		get {
			if (config != null) {
				return config.srvTime;
			} else {
				return null;
			}
		}
	}

	public Uri proxyUrl {
		get {
			if (config != null) {
				return config.proxyUrl;
			} else {
				return null;
			}
		}
	}

	public string ipAddr {
		get {
			if (config != null) {
				return config.ipAddr;
			} else {
				return string.Empty;
			}
		}
	}

	public string env {
		get {
			if (config != null) {
				return config.env;
			} else {
				return string.Empty;
			}
		}
	}

	static void FetchDomains()
	{
		if (domainFetched) {
			return;
		}

        var urls = BuildEnv.domainUrls;

		domains.Clear();
		availableDomains.Clear();

        foreach (var u in urls)
        {
            Uri url = new Uri(u);
            // Stops retrying every URL once any of them has delivered the list.
            Func<WebExceptionStatus, HttpStatusCode, bool> retryCondition =
                (status, code) => {
                    if (domainFetched) {
                        return false;
                    }

                    return WebRequest2.DefaultRetryCondition(status, code);
                };

            WebRequest2.Get(url,
                null, null, WebRequest2.RetryIfFailed((s, code, payload, _1, headers, _2) =>
                {
                    if (s == WebExceptionStatus.Success &&
                        code == HttpStatusCode.OK)
                    {
                        // Checked again because several requests are outstanding and a later reply
                        // must not append a second copy of the list.
                        if (domainFetched) {
                            return;
                        }

                        // A malformed reply keeps whatever entries were parsed before the error
                        // and still sets domainFetched, so the list can end up partial or empty.
                        try
                        {
                            var domainList = payload["domains"].AsArray;

                            for (int i = 0; i < domainList.Count; i++)
                            {
                                var domainObj = (JSONClass)domainList[i];
                                var timeZone = domainObj["TimeZone"].AsInt;

                                var domain = new Domain();

                                domain.timeZone = timeZone;
                                domain.domain = domainObj["Domain"];

                                foreach (var pair in domainObj)
                                {
                                    if (pair.Key.StartsWith("Name."))
                                    {
                                        if (pair.Value != null)
                                        {
                                            domain.localizedName[pair.Key] = pair.Value;
                                        }
                                        else
                                        {
                                            // A null name value falls back to the domain name.
                                            domain.localizedName[pair.Key] = domain.domain;
                                        }
                                    }
                                }

                                domains.Add(domain);
                            }

                            // Sorting by offset also makes GetClosestDomain keep the lowest offset
                            // among equally close entries, since it only replaces on a strictly
                            // smaller difference.
                            domains.Sort((Domain a, Domain b) =>
                            {
                                return a.timeZone - b.timeZone;
                            });

                            foreach (var d in domains)
                            {
                                if (!availableDomains.ContainsKey(d.domain))
                                {
                                    availableDomains[d.domain] = d;
                                }
                            }
                        }
                        catch
                        {
                        }

                        domainFetched = true;
                    }
                }, federation.Config.maxTries, retryCondition, federation.Config.retryDurationIncreasement, federation.Config.retryDurationIncreasement));
        }
	}

	public static string GetClosestDomain() {
        {
            object result;
            // When the Lua hot-patch hub handles the call, its result replaces the whole method.
            if (lua.hotpatch.LuaHotPatchLoader.Hub("System.String federation.Eve::GetClosestDomain()", typeof(Eve).GetMethod("GetClosestDomain", new Type[0]), null, out result, null))
            {
                return (string)result;
            }
        }
        {
            // A manifest debug setting overrides the time-zone choice.
            var configDomain = Utils.GetConfigFromManifest("velrerex.debug.closest_domain");
            if (!String.IsNullOrEmpty(configDomain))
            {
                return configDomain;
            }
        }

        var tz = TimeZone.CurrentTimeZone;

        var localOffset = tz.GetUtcOffset(DateTime.Now);
        // Only whole hours count: an offset of +5:30 gives 5.
        int hourOffset = localOffset.Hours;

        int diff = Int32.MaxValue;
        Domain domain = null;

        for (int i = 0; i < domains.Count; i++)
        {
            var d = domains[i];
            var domainOffset = d.timeZone;

            // Example: a local offset of 5 with domains at 1, 8 and 9 gives differences 4, 3 and
            // 4, so the domain at 8 is chosen.
            int localDiff = Math.Abs(domainOffset - hourOffset);
            if (localDiff < diff)
            {
                diff = localDiff;
                domain = d;
            }
        }

        if (domain != null)
        {
            return domain.domain;
        }
        else
        {
            // With no domains, as after an empty or failed fetch, the build's fallback domain is
            // returned.
            return BuildEnv.failbackDomain;
        }
	}

    private void ResetSavedEveLocation() {
		PlayerPrefs.DeleteKey (kEveLocation);
	}

	public void Init(Action onInitializeFailed=null)
	{
        {
            object result;
            if (lua.hotpatch.LuaHotPatchLoader.Hub("System.Void federation.Eve::Init(System.Action)", typeof(Eve).GetMethod("Init", new Type[] { typeof(Action) }), this, out result, new object[]{onInitializeFailed}))
            {
                return;
            }
        }
        // A manifest debug domain takes precedence over the one saved by SaveDomain.
        var eveLocation = Utils.GetConfigFromManifest("velrerex.debug.domain");
		if (String.IsNullOrEmpty(eveLocation)) {
            eveLocation = PlayerPrefs.GetString(kEveLocation, string.Empty);
		}

        if (!string.IsNullOrEmpty(eveLocation))
        {
            // On this path the location is not saved again on success; on failure the saved key is
            // deleted so the next Init chooses by time zone.
            FetchConfig(eveLocation, (eveConf) =>
            {
                if (eveConf != null)
                {
                    federation.Config.SetFedLocation(eveLocation);
                    config = eveConf;
                } else {
						ResetSavedEveLocation ();

                        if (onInitializeFailed != null) {
                            onInitializeFailed();
                        }
                }
            });

            // The domain list is still fetched on this path, for availableDomains and
            // GetClosestDomain.
            FetchDomains();
        }
        else
        {
            FetchDomains();
            // The config is fetched only after domainFetched is set, so GetClosestDomain sees the
            // sorted list.
            CommonApplication.ExecuteUnbreakableIf(() => {
                return domainFetched;
            }, () => {
                var location = GetClosestDomain();
                    FetchConfig(location, (eveConf) =>
                    {
                        if (eveConf != null)
                        {
                            // Unlike the saved-location path, success here also writes the
                            // location to PlayerPrefs.
                            InitWithConfig(location, eveConf);
                        }
                        else if (onInitializeFailed != null)
                        {
                            onInitializeFailed();
                        }
                });
            });
        }
	}

	/// <summary>
	/// Sets the location that every Config URL property prefixes, stores the config, then persists
	/// the location.
	/// </summary>
	public void InitWithConfig(string location, Config config) {
		federation.Config.SetFedLocation(location);
		this.config = config;
		SaveDomain ();
	}

	public void SaveDomain() {
		PlayerPrefs.SetString(kEveLocation, federation.Config.fedLocation);
		PlayerPrefs.Save ();
	}
      
	static Config CreateConfig(JSONClass payload, WebHeaderCollection headers)
	{
		Config conf = new Config();

		// The 3rd section is optional; its fed_proxy entry becomes the proxy URL, and a value that
		// does not parse leaves proxyUrl null.
		JSONClass _3rdConfig = (payload["3rd"] as JSONClass);
		if (_3rdConfig != null) {
			foreach(var kv in _3rdConfig) {
				conf._3rdConfig[kv.Key] = kv.Value;
			}
		}

		string proxyUrl;
		if (conf._3rdConfig.TryGetValue("fed_proxy", out proxyUrl)) {
			try {
				conf.proxyUrl =	new Uri(proxyUrl);
			} catch (Exception) {}
		}

		// Server time comes from the HTTP Date header, not from the body.
		conf.srvTime = MyTime.FromString(headers["Date"]);

		// Each key of the Fed object names a module, such as the Auth or Error looked up through
		// GetUrl, and maps to that service's URL.
		JSONClass[] confTable = new JSONClass[] {
			payload["Fed"] as JSONClass,
		};

		foreach (var srvList in confTable) {
			foreach(var kv in srvList) {
				conf.srvs[kv.Key] = new Uri(kv.Value);
			}
		}

		// Client IP and environment come from the custom Ip and Env response headers.
		conf.ipAddr = headers["Ip"];
		conf.env = headers["Env"];

		return conf;
	}

	public static void FetchConfig(string location, Action<Config> complete)
	{
		try {
			// Built directly for the given location rather than through eveUrl, because
			// fedLocation is set only after a successful fetch.
			var url = federation.Config.GetLocationTo(location, federation.Config.CreateServiceUrl("eve"));
			WebRequest2.Get(url, func_config,
				new Dictionary<string, object> {
					{"client_id", InstanceTemplate<Federation>.instance.clientId},
				},
				WebRequest2.RetryIfFailed((s, code, payload, cookies, headers, _) => {
					if (s == WebExceptionStatus.Success && code == HttpStatusCode.OK) {
						var conf = CreateConfig(payload, headers);

						conf.url = url;
						complete(conf);
						return;
					} else {
						complete(null);
					}
				}, 2, null, 0f, 0f), new WebRequest2.Context {
					timeOutTime = kEveTimeout
				});
		} catch {
			// Building the URL or starting the request can throw, for example when the location
			// does not form a valid host; complete still receives null.
			complete(null);
		}
	}

	public Uri GetUrl(string module) {
		if (!isInitialized) {
			return null;
		}

		Uri uri;
		// An unknown module leaves uri at its default, null, the same result as before
		// initialization.
		config.srvs.TryGetValue(module, out uri);

		return uri;
	}

    public T CreateSrv<T>() {
        return System.Activator.CreateInstance<T>();
    }

    public IAuthorizable CreateSrv(Type srvType)
    {
        return System.Activator.CreateInstance(srvType) as IAuthorizable;
    }

	public string Get3rdConfig(string key) {
		if (config != null) {
			string val;
			// A missing key and a missing config both yield an empty string.
			if (!config._3rdConfig.TryGetValue(key, out val)) {
				val = string.Empty;
			}
			return val;	
		}
		return string.Empty;
	}

	/// <summary>
	/// Keeps the scheme and host of the fetched eve URL, replaces the path with
	/// redirect/projectId/action and appends the parameters as a query; any exception gives null.
	/// </summary>
	public Uri GetRedirectUri(string projectId, string action, Dictionary<string, object> parameters) {
		if (config != null) {
			try {
				var urlBuilder = new UriBuilder(config.url);
				urlBuilder.Path = string.Format("redirect/{0}/{1}", projectId, action);
				return WebRequest2.BuildGetQuery(urlBuilder.Uri, parameters);
			} catch  {}
		}

		return null;
	}
}
}
