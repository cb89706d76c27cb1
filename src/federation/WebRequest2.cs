/*
 * Each request runs its HTTP work on a thread-pool thread. Its Context records what was sent, and
 * a Result carries what came back. Send records method, service, function, auth and parameters in
 * the Context. Perform builds and sends the request on a worker thread and fills a Result. Finish
 * then runs on the main thread, logs and reports a failure and calls the Completion. Because the
 * Context holds the whole request, RetryIfFailed can resend it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using SimpleJSON;
using UnityEngine;
using common;

namespace federation {
/// <summary>
/// The backend's request layer: GET and POST to a service, the reply body read as JSON, and the
/// completion run on the main thread. A failed request is reported through Error unless it is a
/// report itself.
/// </summary>
public static class WebRequest2
{
	/// <summary>
	/// Runs on the main thread. An HTTP error code still arrives with status Success, so callers
	/// check both status and code.
	/// </summary>
	public delegate void Completion(WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection cookies, WebHeaderCollection headers, Context context);

	public class Context
	{
		public bool muteErrorLog = false;
		public bool reportingError = false;
		/// <summary>
		/// Seconds; Perform turns it into milliseconds for both the connect and the read/write
		/// timeout.
		/// </summary>
		public float timeOutTime = Config.webRequestTimeoutTime;
		public WebHeaderCollection headers;

		// The request itself, kept so that RetryIfFailed can send it again.
		internal string method;
		internal Uri srv;
		internal string func;
		internal Auth auth;
		internal Dictionary<string, object> parameters;
		internal string boundary;
	}

	class Result
	{
		/// <summary>
		/// Starts as UnknownError. Cookies and headers start empty, so a completion gets non-null
		/// collections even when no response came.
		/// </summary>
		public WebExceptionStatus status = WebExceptionStatus.UnknownError;
		public HttpStatusCode code;
		public JSONClass payload;
		public CookieCollection cookies = new CookieCollection();
		public WebHeaderCollection headers = new WebHeaderCollection();
		public string errorMessage;
	}

	public static void Get(Uri srv, string func, Dictionary<string, object> parameters, Completion complete, Context context = null)
	{
		Send("GET", srv, func, null, parameters, complete, context, null);
	}

	/// <summary>
	/// A form that holds byte[] values (or dictionaries of them) goes as multipart, split by
	/// <paramref name="boundary"/> when one is given.
	/// </summary>
	public static void Post(Uri srv, string func, Dictionary<string, object> parameters, Completion complete, Context context = null, string boundary = null)
	{
		Send("POST", srv, func, null, parameters, complete, context, boundary);
	}

	public static void GetWithAuth(Uri srv, string func, Auth auth, Dictionary<string, object> parameters, Completion complete)
	{
		Send("GET", srv, func, auth, parameters, complete, null, null);
	}

	public static void PostWithAuth(Uri srv, string func, Auth auth, Dictionary<string, object> parameters, Completion complete)
	{
		Send("POST", srv, func, auth, parameters, complete, null, null);
	}

	/// <summary>
	/// A completion that sends the same request again, after <paramref name="delay"/> seconds and
	/// then <paramref name="delayIncrease"/> more each time, while the condition holds and fewer
	/// than <paramref name="maxTries"/> tries were made; otherwise it hands on to
	/// <paramref name="complete"/>.
	/// </summary>
	public static Completion RetryIfFailed(Completion complete, int maxTries, Func<WebExceptionStatus, HttpStatusCode, bool> retryCondition, float delay, float delayIncrease)
	{
		var condition = retryCondition ?? DefaultRetryCondition;
		// These counters belong to the returned completion, so each request needs its own
		// RetryIfFailed. Example with maxTries 3, delay 1, increase 2: the first failure resends
		// after 1 s, the second after 3 s, and the third goes to complete, three sends in all.
		int tries = 1;
		float wait = delay;
		Completion retry = null;
		retry = (status, code, payload, cookies, headers, context) => {
			if (tries < maxTries && context != null && condition(status, code)) {
				tries++;
				float thisWait = wait;
				wait += delayIncrease;
				// Resends the stored Context with this same completion, so the next result comes
				// back here. Each failed try is still logged and reported by Finish.
				CommonApplication.DelayExecute(thisWait, () => Send(context, retry));
			} else {
				complete(status, code, payload, cookies, headers, context);
			}
		};
		return retry;
	}

	/// <summary>
	/// Retries what may pass next time: transport failures and server errors, not a 4xx.
	/// </summary>
	public static bool DefaultRetryCondition(WebExceptionStatus status, HttpStatusCode code)
	{
		if (status == WebExceptionStatus.Success && code == HttpStatusCode.OK) {
			return false;
		}
		// A transport failure leaves the code at 0, which is not 4xx, so it is retried. For
		// example, 503 is retried and 404 is not.
		return !IsClientSideError(code);
	}

	public static bool IsClientSideError(HttpStatusCode code)
	{
		return (int)code >= 400 && (int)code < 500;
	}

	public static string UrlEncode(string text)
	{
		return Uri.EscapeDataString(text);
	}

	/// <summary>
	/// Appends the parameters as key=value pairs to the query; values go as given, so callers
	/// encode what needs it.
	/// </summary>
	public static Uri BuildGetQuery(Uri uri, Dictionary<string, object> parameters)
	{
		if (parameters == null || parameters.Count == 0) {
			return uri;
		}
		var query = new StringBuilder(uri.Query.TrimStart('?'));
		foreach (var kv in parameters) {
			if (query.Length > 0) {
				query.Append('&');
			}
			query.Append(kv.Key).Append('=').Append(kv.Value);
		}
		var builder = new UriBuilder(uri);
		builder.Query = query.ToString();
		return builder.Uri;
	}

	public static void SetupServerCertificateValidationCallback(bool validate)
	{
		if (validate) {
			ServicePointManager.ServerCertificateValidationCallback = null;
		} else {
			// With validate false, the callback answers true, so no server certificate is refused.
			// With validate true, the callback is removed and default checking applies again.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
		}
	}

	static void Send(string method, Uri srv, string func, Auth auth, Dictionary<string, object> parameters, Completion complete, Context context, string boundary)
	{
		// A caller may pass its own Context to set timeout, headers or logging flags. The request
		// fields are written into it here.
		if (context == null) {
			context = new Context();
		}
		context.method = method;
		context.srv = srv;
		context.func = func;
		context.auth = auth;
		context.parameters = parameters;
		context.boundary = boundary;
		Send(context, complete);
	}

	static void Send(Context context, Completion complete)
	{
		var result = new Result();
		// Perform runs on the thread pool, and Finish is queued to the main thread once Perform
		// returns.
		CommonApplication.PerformTaskAsync(_ => Perform(context, result), null, _ => Finish(context, result, complete));
	}

	static Uri MakeUrl(Context context)
	{
		var url = context.srv;
		if (!string.IsNullOrEmpty(context.func)) {
			url = new Uri(context.srv.AbsoluteUri.TrimEnd('/') + "/" + context.func);
		}
		if (context.method == "GET") {
			// Only GET puts parameters in the URL; POST sends them as the body.
			url = BuildGetQuery(url, context.parameters);
		}
		return url;
	}

	static void Perform(Context context, Result result)
	{
		try {
			var req = (HttpWebRequest)WebRequest.Create(MakeUrl(context));
			req.Method = context.method;
			req.Timeout = (int)(context.timeOutTime * 1000);
			req.ReadWriteTimeout = req.Timeout;
			// The auth's container carries cookies between that auth's requests. Without an auth,
			// each request starts with an empty one.
			req.CookieContainer = (context.auth != null && context.auth.cookieContainer != null) ? context.auth.cookieContainer : new CookieContainer();
			if (context.headers != null) {
				foreach (string key in context.headers.AllKeys) {
					req.Headers[key] = context.headers[key];
				}
			}
			if (context.method == "POST") {
				string contentType;
				byte[] body = MakeForm(context.parameters, context.boundary, out contentType);
				req.ContentType = contentType;
				req.ContentLength = body.Length;
				using (var stream = req.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
			}
			using (var resp = (HttpWebResponse)req.GetResponse()) {
				Read(resp, result);
			}
			result.status = WebExceptionStatus.Success;
		} catch (WebException e) {
			result.status = e.Status;
			result.errorMessage = e.Message;
			var resp = e.Response as HttpWebResponse;
			// An HTTP error response is read like a normal reply. Status becomes Success and the
			// code is kept, so Finish still treats a non-200 as a failure.
			if (resp != null) {
				using (resp) {
					Read(resp, result);
				}
				result.status = WebExceptionStatus.Success;
			}
		} catch (Exception e) {
			result.status = WebExceptionStatus.UnknownError;
			result.errorMessage = e.Message;
		}
	}

	static void Read(HttpWebResponse resp, Result result)
	{
		result.code = resp.StatusCode;
		result.headers = resp.Headers;
		result.cookies = resp.Cookies;
		using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
			string body = reader.ReadToEnd();
			try {
				// A body that is not a JSON object, such as an array or plain text, leaves payload
				// null.
				result.payload = JSON.Parse(body) as JSONClass;
			} catch (Exception) {
				result.payload = null;
			}
		}
	}

	static void Finish(Context context, Result result, Completion complete)
	{
		// Only a completed transport with 200 counts as success.
		bool failed = result.status != WebExceptionStatus.Success || result.code != HttpStatusCode.OK;
		if (BuildEnv.debugWebRequest2) {
			Debug.Log(string.Format("WebRequest2 {0} {1}/{2}: {3} {4}", context.method, context.srv, context.func, result.status, (int)result.code));
		}
		if (failed) {
			if (!context.muteErrorLog) {
				Debug.LogWarning(string.Format("WebRequest2 failed {0}/{1}: {2} {3} {4}", context.srv, context.func, result.status, (int)result.code, result.errorMessage));
			}
			if (!context.reportingError) {
				Error.instance.Post(context.auth, context.srv, context.func, context.parameters, result.code, result.payload, result.errorMessage);
			}
		}
		complete(result.status, result.code, result.payload, result.cookies, result.headers, context);
	}

	static bool HasFiles(Dictionary<string, object> parameters)
	{
		foreach (var kv in parameters) {
			// A single byte[] or dictionary of byte[] switches the whole form to multipart.
			if (kv.Value is byte[] || kv.Value is IDictionary<string, byte[]>) {
				return true;
			}
		}
		return false;
	}

	static byte[] MakeForm(Dictionary<string, object> parameters, string boundary, out string contentType)
	{
		if (parameters == null) {
			parameters = new Dictionary<string, object>();
		}
		if (!HasFiles(parameters)) {
			contentType = "application/x-www-form-urlencoded";
			var sb = new StringBuilder();
			foreach (var kv in parameters) {
				if (sb.Length > 0) {
					sb.Append('&');
				}
				// A null value is sent as an empty string.
				sb.Append(UrlEncode(kv.Key)).Append('=').Append(UrlEncode(kv.Value == null ? string.Empty : kv.Value.ToString()));
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		if (string.IsNullOrEmpty(boundary)) {
			// Random boundary: a fixed prefix plus 32 hex digits from a new Guid.
			boundary = "----WebRequest2" + Guid.NewGuid().ToString("N");
		}
		contentType = "multipart/form-data; boundary=" + boundary;
		var ms = new MemoryStream();
		Action<string> write = text => {
			var bytes = Encoding.UTF8.GetBytes(text);
			ms.Write(bytes, 0, bytes.Length);
		};
		Action<string, string, byte[]> writeFile = (name, fileName, data) => {
			write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
			ms.Write(data, 0, data.Length);
			write("\r\n");
		};
		foreach (var kv in parameters) {
			if (kv.Value is byte[]) {
				// A single byte[] uses its key as both the field name and the file name.
				writeFile(kv.Key, kv.Key, (byte[])kv.Value);
			} else if (kv.Value is IDictionary<string, byte[]>) {
				foreach (var file in (IDictionary<string, byte[]>)kv.Value) {
					// Each entry becomes its own part under the same field name, named by the
					// entry's key.
					writeFile(kv.Key, file.Key, file.Value);
				}
			} else {
				write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
			}
		}
		// The closing boundary with its trailing "--" ends the body.
		write("--" + boundary + "--\r\n");
		return ms.ToArray();
	}
}
}
