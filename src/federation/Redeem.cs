/*
 * Posts a redeem code to the service URL that Eve registers under the same name as the Redeem
 * scope. Authorize must run first. The server id and user id travel as JSON text in the payload
 * field. The caller gets the HTTP status code cast to int, and the network status is not checked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SimpleJSON;

namespace federation {
	public class Redeem : IAuthorizable {
		private const string func_redeem = "redeem";
		public const string scope = "Redeem";
		private Auth auth;

		public Redeem() { }

		private Uri srv {
			get { return Eve.instance.GetUrl(scope); }
		}

		public void Authorize(Auth auth) {
			auth.AddScope(scope);
			this.auth = auth;
		}

		public void UseRedeemCode(string Code, string serverid, int userid, Action<int> complete) {
			JSONClass jsonOfRedeem = new JSONClass();
			jsonOfRedeem["serverid"] = new JSONData(serverid);
			jsonOfRedeem["userid"] = new JSONData(userid);

			auth.PerformAuthorizedAction(() => {
				WebRequest2.PostWithAuth(srv, func_redeem, auth, new Dictionary<string, object> {
					{ "code", Code},{ "payload",jsonOfRedeem.ToString()}
				}, (WebExceptionStatus _1, HttpStatusCode code, JSONClass _2, CookieCollection _3, WebHeaderCollection _4, WebRequest2.Context _5) => {
					complete((int)code);
				});
			}, unbreakable: false);
		}

	} // class Redeem
} // namespace federation
