/*
 * Reports a failed request to the error-logging service. Post packs the auth cookie text, a client
 * message and the stringified request parameters into a JSON body, sends it together with the URL,
 * status code and payload, and hands the same parameter dictionary to onPosted. The target is
 * Eve's Error URL, or the built-in fallback when Eve has none. If posting to Eve's URL fails, the
 * report is sent once more to the fallback with failbackLogging set in the body.
 */
using System;
using System.Net;
using System.Collections.Generic;
using SimpleJSON;
using common;

namespace federation {
internal class Error : InstanceTemplate<Error>
{
	const string loggingFunc = "fed_error";
	Uri errorUrl {
		get {
			var url = InstanceTemplate<Eve>.instance.GetUrl("Error");
			if (url == null) {
				url = Config.failbackErrorUrl;
			}
			return url;
		}
	}

	public Action<Dictionary<string, object>> onPosted;

	public void Post(Auth auth, Uri srv, string func, Dictionary<string, object> parameters, HttpStatusCode code, JSONClass payload, string errorMessage=null)
	{
		var loggingUrl = errorUrl;

		var loggingBody = new JSONClass();
		if (auth != null) {
			loggingBody["auth"] = auth.ToString();
		}

		if (!String.IsNullOrEmpty(errorMessage)) {
			loggingBody["client_error"] = errorMessage;
		}

		if (parameters != null) {
			JSONClass parametersList = new JSONClass();

			foreach(var kv in parameters) {
				parametersList[kv.Key] = kv.Value.ToString();
			}

			loggingBody["parameters"] = parametersList.ToString();
		}

		Dictionary<string, object> loggingParameters = new Dictionary<string, object> {
			{"url", srv != null ? srv.ToString() : "nohost/"+func},
			{"code", ((int)code).ToString()},
			{"message", payload == null ? "null" : payload.ToString()},
			{"body", loggingBody.ToString()},
		};

		var requestContext = new WebRequest2.Context();
        requestContext.muteErrorLog = true; // Mute!
        requestContext.reportingError = true;

		WebRequest2.Post(loggingUrl, loggingFunc, loggingParameters, (status, errorlog_code, _1, _2, _3, _4) => {
			// The URL comparison keeps a failed post to the fallback from resending to the
			// fallback itself.
			if (errorlog_code != HttpStatusCode.OK && loggingUrl != Config.failbackErrorUrl) {
				loggingBody["failbackLogging"] = new JSONData(true);
				loggingParameters["body"] = loggingBody.ToString();

				WebRequest2.Post(Config.failbackErrorUrl, loggingFunc, loggingParameters, (_, _errorlog_code, __1, __2, __3, __4) => {
				}, requestContext);
			}
		}, requestContext);

		if (onPosted != null) {
			onPosted(loggingParameters);
		}
	}
}
}
