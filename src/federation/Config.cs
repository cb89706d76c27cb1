/*
 * Holds federation constants and builds service addresses. CreateServiceUrl concatenates the
 * scheme, service name, suffix, domain and port from BuildEnv, and GetLocationTo prefixes the host
 * with a location and a hyphen. The location comes from SetFedLocation and falls back to
 * BuildEnv.failbackDomain while unset. The public URL properties apply that prefix on every read,
 * so they follow later location changes; proxyUrl prefers the proxy from Eve's config when one
 * exists.
 */
using System;
using UnityEngine;

namespace federation {
public class Config {

	public const float webRequestTimeoutTime = 30f;
	public const int maxTries = 3;
	public const float retryDurationIncreasement = 5f;

	public const string cookiePath = "/";

	public static float initializeTimeoutTime {
		get {
			// Example: (5 + 30) * 3 = 105 seconds, one timeout plus one retry delay for each try.
			return (retryDurationIncreasement + webRequestTimeoutTime) * maxTries;
		}
	}

	static string fedLocation_;
	public static string fedLocation {
		get {
			if (!String.IsNullOrEmpty(fedLocation_)) {
				return fedLocation_;
			} else {
				return BuildEnv.failbackDomain;
			}
		}
	}

	/// <summary>
	/// Returns the previous value so a caller can restore it.
	/// </summary>
	internal static string SetFedLocation(string localtion) {
		var ret = fedLocation_;
		fedLocation_ = localtion;
		return ret;
	}

	internal static bool useAuth2_ = true;
	public static bool useAuth2 {
		get {
			return useAuth2_;
		}
	}

	public static bool SetUseAuth2(bool bUse) {
		var ret = useAuth2_;
		useAuth2_ = bUse;

		return ret;
	}

	public static string packageName = Application.bundleIdentifier;
	public static readonly string cookieDomain = BuildEnv.federationDomain;

	internal static Uri CreateServiceUrl(string srv) {
		var sb = new System.Text.StringBuilder();
		sb.Append(BuildEnv.federationScheme);
		sb.Append(srv);
		sb.Append(BuildEnv.federationSrvSuffix);
		sb.Append(BuildEnv.federationDomain);
		sb.Append(BuildEnv.federationPort);
		return new Uri(sb.ToString());
	}

	static readonly Uri eveUrl_ = CreateServiceUrl("eve");
	public static Uri eveUrl {
		get {
			return GetLocationTo(eveUrl_);
		}
	}

	static readonly Uri fallbackErrorUrl_ = CreateServiceUrl("error-beta");
	public static Uri failbackErrorUrl {
        get {
			return GetLocationTo(fallbackErrorUrl_);
        }
    }

    private static Uri overridedProxyUrl
    {
        get {
            return InstanceTemplate<Eve>.instance.proxyUrl;
        }
    }

    static readonly Uri proxyUrl_ = CreateServiceUrl("proxy");
    public static Uri proxyUrl {
        get {
            if (overridedProxyUrl != null)
            {
                return overridedProxyUrl;
            }
            return GetLocationTo(proxyUrl_);
        }
    }

    static Uri GetLocationTo(Uri uri) {
		return GetLocationTo(fedLocation, uri);
	}

	public static Uri GetLocationTo(string location, Uri uri) {
		var urlBuilder = new UriBuilder(uri);
		// Example: location eu and host eve.d give the host eu-eve.d.
		urlBuilder.Host = location + '-' + urlBuilder.Host;
		return urlBuilder.Uri;
	}
}
}
