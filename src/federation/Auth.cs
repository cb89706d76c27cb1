/*
 * Manages a session against the Auth service. Authorize posts the user type, the name, a derived
 * password and the pipe-joined scope list, and on success stores the returned token cookie in a
 * fresh CookieContainer. PerformAuthorizedAction queues a caller's action, waits for a first
 * successful authorization, merges scopes added through AddScope, and then either re-authorizes
 * with the widened list or runs the queue at once. The authoring flag marks a request in flight,
 * so authorized reads false during a re-authorization even after an earlier success.
 */
using System;
using System.Net;
using SimpleJSON;
using System.Collections.Generic;

namespace federation {
public class Auth
{
	public const string connectionKey = "YOUR_CONNECTION_KEY";

	List<string> scopes = new List<string>();
	/// <summary>
	/// Scopes requested through AddScope but not yet sent; PerformAuthorizedAction or Authorize
	/// merges them into scopes.
	/// </summary>
	List<string> pendingScopeArray = new List<string>();

	List<Action> pendingActions = new List<Action>();
		
	const string func_verify = "verify";
	const string func_login = "login";

	string func_auth {
		get {
			if (Config.useAuth2) {
				return "auth2";
			} else {
				return "auth";
			}
		}
	}

	UserType userType;
	String userName;

	bool authoring = false;
	bool authorizedOnce = false;

	Uri srv { 
		get {
			return InstanceTemplate<Eve>.instance.GetUrl("Auth");
		}
	}

	public bool authorized {
		get {
			return authorizedOnce && !authoring;
		}
	}

	public string userId
	{
		get {
			if (String.IsNullOrEmpty (userName)) {
				return String.Empty;
			} else {
				return MakeUserId (userType, userName);
			}
		}
	}

	public CookieContainer cookieContainer;
	Cookie cookie;

	public void AddScope(string scope)
	{
		// Only scopes not already sent are queued; a scope queued twice is harmless because both
		// consumers skip or deduplicate repeats.
		if (!scopes.Contains(scope)) {
			pendingScopeArray.Add(scope);
		}
	}

	void ConsumePendingActions()
	{
		// Actions queued while these run stay for the next round.
		var actions = pendingActions.ToArray ();
		foreach (Action action in actions) {
			action.Invoke ();
		}

		pendingActions.RemoveRange (0, actions.Length);
	}

	public void PerformAuthorizedAction(Action action, bool renewAuth = false, bool unbreakable = true)
	{		
		pendingActions.Add (action);

		// Gated on authorizedOnce rather than authorized, so a re-authorization already in flight
		// does not hold this block back.
		common.CommonApplication.ExecuteIf(unbreakable, () => {
			return authorizedOnce;
		}, () => {
			
			bool shouldUpdateScope = false;
			foreach (string scope in pendingScopeArray) {
				if (!scopes.Contains(scope)) {
					scopes.Add(scope);
					shouldUpdateScope = true;
				}
			}

			pendingScopeArray.Clear();

			if (shouldUpdateScope || renewAuth) {
				// The full merged list is sent, and the queue is drained only from the success
				// callback.
				Authorize(userType, userName, common.Utils.Join('|', scopes), ConsumePendingActions);
			} else {
				ConsumePendingActions();
			}
		});
	}


	public void Authorize(UserType userType, string userName, string scope = null, Action complete=null)
	{
		// With nothing to request, this returns at once and complete is never called.
		if (pendingScopeArray.Count == 0 && String.IsNullOrEmpty(scope)) {
			return;
		}

		authoring = true;

		// A new container drops the previous token before the new request goes out.
		cookieContainer = new CookieContainer();
		cookie = null;

		this.userType = userType;
		this.userName = userName;

		var scopesToAdd = new System.Collections.Generic.HashSet<string>();

		foreach (string pendingScope in pendingScopeArray) {
			scopesToAdd.Add (pendingScope);
		}

		pendingScopeArray.Clear ();

		if (!string.IsNullOrEmpty (scope)) {
			var scopes = scope.Split (new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries);

			foreach (var sc in scopes) {
				scopesToAdd.Add (sc);
			}
		}

		// The list is replaced by the union of pending and passed scopes, so any earlier scope
		// missing from both is dropped.
		scopes = new List<string>();
		foreach (var sc in scopesToAdd) {
			scopes.Add (sc);	
		}

		WebRequest2.Post(srv, func_auth,
			new Dictionary<string, object>{
				{"client_id", InstanceTemplate<Federation>.instance.clientId},
				{"user_type", userType.ToString()},
				{"user_name", userName},
				{"user_pass", GeneratePassword(userName)},
				{"scope", common.Utils.Join('|', scopes)},
			}, WebRequest2.RetryIfFailed((s, code, payload, cookies, headers, _) => {
				// Only a 200 marks the session authorized, stores the token and runs complete; any
				// other code just clears authoring, leaving authorizedOnce as it was.
				if (code == HttpStatusCode.OK) {
					authorizedOnce = true;
					var c = cookies["token"];
					cookie = new Cookie(c.Name, c.Value, "/", Config.cookieDomain);
					cookieContainer.Add(cookie);
					authoring = false;
					if (complete != null) {
						complete();
					}
				} else {
					authoring = false;
				}
			}, Config.maxTries, null, Config.retryDurationIncreasement, Config.retryDurationIncreasement));
	}

	public void ToString(System.Text.StringBuilder sb) {
		if (cookie != null) {
			sb.Append("cookie: ");
			sb.Append(cookie.ToString());
		} else {
			sb.Append("no cookie.");
		}
	}

	public override String ToString() {
		var sb = new System.Text.StringBuilder();
		ToString(sb);
		return sb.ToString();
	}

	/// <summary>
	/// The password is four characters of the MD5 digest string, at indices 8, 12, 16 and 20;
	/// without auth2, "." and the package name are appended to the user name before hashing.
	/// </summary>
	public static string GeneratePassword(string userName)
	{
		string userPass = userName;

        if (!Config.useAuth2)
        {
            userPass += "."+Config.packageName;
        }

		string userMd5Hash = common.Utils.Md5Sum(userPass);

		return common.Utils.Format("{0}{1}{2}{3}",
			userMd5Hash[8], userMd5Hash[12], userMd5Hash[16], userMd5Hash[20]);
	}

	public static string MakeUserId(UserType type, string userName) {
		return type.ToString () + ":" + userName;
	}
}
}
