/*
 * Client for the payment service. It creates an order for a store item, lists pending orders, and
 * cancels an order. Authorize must run first: it adds the PaymentWrite scope to the shared Auth
 * and keeps it. Each request then runs inside Auth.PerformAuthorizedAction and reports its result
 * only through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SimpleJSON;
using common;

namespace federation {
	public class Payment : IAuthorizable {
		public enum ErrorCode {
			Pending,
			Completed,
			Failed
		}
		public struct Order {
			public string orderId;
			public string storeSpecificId;
			public DateTime createTime;
		}

		/// <summary>
		/// Endpoint names. order_id also names the order id field in requests and responses.
		/// </summary>
		private const string func_order_id = "order_id";
		private const string func_order_pending_list = "order_pending_list";
		private const string func_order_cancel = "order_cancel";

		public const string scope = "PaymentWrite";
		private Auth auth;

		public Payment() { }

		private Uri srv {
			get { return Eve.instance.GetUrl("Payment"); }
		}

		public void Authorize(Auth auth) {
			auth.AddScope(scope);
			this.auth = auth;
		}

		public enum OrderStatus {
			Success,
			Error
		}

		/// <summary>
		/// On HTTP 200 the callback gets the order id and notify_url from the reply with Success.
		/// Any other status or a network failure gives two empty strings and Error.
		/// </summary>
		public void CreateOrder(string storeSpecificId,
			Action<string, string, OrderStatus> complete)
		{
			auth.PerformAuthorizedAction(() => {
				WebRequest2.GetWithAuth(srv, func_order_id, auth, new Dictionary<string, object> {
					{ "item_id", storeSpecificId }
				}, (WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection _1, WebHeaderCollection _2, WebRequest2.Context _3) => {
					if (status == WebExceptionStatus.Success && code == HttpStatusCode.OK) {
						JSONNode orderId = payload[func_order_id];
						JSONNode notifyUrl = payload["notify_url"];
						complete((string)orderId, (string)notifyUrl, OrderStatus.Success);
					} else {
						complete(string.Empty, string.Empty, OrderStatus.Error);
					}
				});
			}, unbreakable: false);
		}

		/// <summary>
		/// A non-200 reply gives false and null. When the request itself fails, the callback isn't
		/// called.
		/// </summary>
		public void GetPendingOrders(Action<bool, List<Order>> complete) {
			auth.PerformAuthorizedAction(() => {
				WebRequest2.GetWithAuth(srv, func_order_pending_list, auth, null, (WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection _1, WebHeaderCollection _2, WebRequest2.Context _3) => {
					if (status == WebExceptionStatus.Success) {
						if (code == HttpStatusCode.OK) {
							JSONArray orders = payload["orders"].AsArray;
							List<Order> result = new List<Order>();
							for (int i = 0; i < orders.Count; ++i) {
								JSONNode o = orders[i];
								// create_time is read as a long and converted with
								// FromUnixTimeStamp.
								Order order = new Order {
									orderId = o[func_order_id],
									storeSpecificId = o["item_id"],
									createTime = o["create_time"].AsLong.FromUnixTimeStamp()
								};
								result.Add(order);
							}
							complete(true, result);
						} else {
							complete(false, null);
						}
					}
				});
			}, unbreakable: false);
		}

		/// <summary>
		/// Reports true only for a successful request that returns HTTP 200.
		/// </summary>
		public void CancelOrder(string orderId, Action<bool> complete) {
			auth.PerformAuthorizedAction(() => {
				WebRequest2.PostWithAuth(srv, func_order_cancel, auth, new Dictionary<string, object> {
					{ func_order_id, orderId }
				}, (WebExceptionStatus status, HttpStatusCode code, JSONClass _1, CookieCollection _2, WebHeaderCollection _3, WebRequest2.Context _4) => {
					if (status == WebExceptionStatus.Success && code == HttpStatusCode.OK) {
						complete(true);
					} else {
						complete(false);
					}
				});
			}, unbreakable: false);
		}
	} // class Payment
} // namespace federation
