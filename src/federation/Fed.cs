/*
 * Entry object through which the game reaches the backend services. Init stores the requested
 * module types and starts Federation with the client id string. It then builds an Auth and one
 * service per module, and waits without blocking for initialization to finish or fail before
 * authorizing anonymously by device id. Module instances are placed into the private fields by
 * reflection, and tracking is built last, with or without Auth depending on a build flag. The
 * prefixed service methods forward to those fields; app update and pause events go to tracking and
 * translation until OnDestroy unsubscribes, flushes and tears down the singletons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using SimpleJSON;

namespace federation {
	public class Fed : InstanceTemplate<Fed> {
		private Auth auth;
		private Tracking tracking;
		private Payment payment;
		private Translation translation;
		private Redeem redeem;
		private Action<string> onErrorPosted;

		/// <summary>
		/// Types passed to Init. Each entry other than Tracking must match a private instance field
		/// of this class by its lowercased type name.
		/// </summary>
		private Type[] modules;

		public Fed() { }

		#region Properties
		public ClientId clientId {
			get { return Federation.instance.clientId; }
		}

		public bool isInitialized {
			get { return Eve.instance.isInitialized; }
		}
		#endregion

		/// <summary>
		/// Set as Error.instance.onPosted in Init. It turns the posted content into JSON text and
		/// forwards it only when Init was given a callback.
		/// </summary>
		private void OnErrorPosted(Dictionary<string, object> content) {
			if (onErrorPosted != null) {
				JSONClass jsonObject = JSON.FromDictionary(content);
				onErrorPosted(jsonObject.ToString());
			}
		}

		/// <summary>
		/// Reconfigures Eve for a new location, rebuilds every service against a fresh Auth, then
		/// authorizes anonymously by device id. Unlike Init, it doesn't wait for Eve to finish.
		/// Init must have run first, because that is where the module list is set.
		/// </summary>
		public void RestartServicesWith(string location, Eve.Config eveConfig) {
			Eve.instance.InitWithConfig(location, eveConfig);
			RestartServices();
			auth.Authorize(UserType.Anonymous, common.Device.uuid);
		}

		public void RestartServices() {

			// Auth is created first because each service built below is authorized against it.
			this.auth = Eve.instance.CreateSrv<Auth>();

			Type fedType = typeof(Fed);
			Type trackingType = typeof(Tracking);
			foreach (Type m in modules) {
				// Handle tracking seperately.
				//
				if (m == trackingType) {
					continue;
				}

				if (m != null) {
					IAuthorizable module = Federation.instance.CreateSrv(m, auth);
					// The type name picks the field, so Payment lands in payment. A module type
					// with no matching private field makes GetField return null, and SetValue then
					// throws.
					FieldInfo field = fedType.GetField(m.Name.ToLower(), BindingFlags.NonPublic | BindingFlags.Instance);
					field.SetValue(this, module);
				}
			}

			// When BuildEnv.federationUnauthorizedTracking is set, tracking gets a null Auth and
			// sends through its direct path.
			tracking = Federation.instance.CreateSrv<Tracking>(
				BuildEnv.federationUnauthorizedTracking ? null : auth
			);
		}

		/// <summary>
		/// Returns at once when Eve is already initialized, so a second call neither replaces the
		/// callbacks nor rebuilds the services.
		/// </summary>
		public void Init(string clientId, Action onInitializeFailed=null, Action<string> onErrorPosted=null, params Type[] modules) {
			if (isInitialized) return;

			this.modules = modules;
			this.onErrorPosted = onErrorPosted;

			Error.instance.onPosted = OnErrorPosted;

			// Set by the failure callback so that the wait condition below stops on failure as
			// well as on success.
			bool fedInitializeFailed = false;
			Action initializeFailedCallback = () => {
				fedInitializeFailed = true;
			};
			Federation.instance.Init(clientId, initializeFailedCallback);

			// Services are built before Eve finishes initializing. Authorization is deferred to
			// the callback below.
			RestartServices();

			// With proper config, the following should perform unbreakably at startup.
			//
			common.CommonApplication.ExecuteUnbreakableIf(
				() => {
					return isInitialized || fedInitializeFailed;
				},
				() => {
					if (fedInitializeFailed) {
						if (onInitializeFailed != null) {
							onInitializeFailed();
						}
					} else {
						auth.Authorize(UserType.Anonymous, common.Device.uuid);
					}
				},
				timeout: Config.initializeTimeoutTime,
				timeoutAction: () => {
					// A timeout runs the same caller callback as an initialization failure, so
					// callers can't tell the two apart.
					if (onInitializeFailed != null) {
						onInitializeFailed();
					}
				}
			);

			// Hooks are added only in play mode, matching their removal in OnDestroy.
			if (Application.isPlaying) {
				common.CommonApplication.onAppUpdate += OnAppUpdate;
				common.CommonApplication.onAppPause += OnAppPause;
			}
		}

		/// <summary>
		/// Pending tracking events and new translations are written out before the Error and
		/// Federation singletons are destroyed. Federation's own OnDestroy also destroys Eve.
		/// </summary>
		override protected void OnDestroy() {
			if (Application.isPlaying) {
				common.CommonApplication.onAppUpdate -= OnAppUpdate;
				common.CommonApplication.onAppPause -= OnAppPause;
			}
			if (tracking != null) {
				tracking.Flush();
			}
			if (translation != null) {
				translation.Flush();
			}

			Error.DestoryInstance();
			Federation.DestoryInstance();

			base.OnDestroy();
		}

		#region Services

		public string Eve_GetConfig(string key) {
			return Eve.instance.Get3rdConfig(key);
		}

		public Uri Eve_GetRedirectUri(string projectId, string action, Dictionary<string, object> parameters) {
			return Eve.instance.GetRedirectUri(projectId, action, parameters);
		}

		public string userId {
			// Reads from the Auth built by the latest RestartServices.
			get { return this.auth.userId; }
		}

		public void Tracking_Track(string id, JSONClass json) {
			tracking.Track(id, json);
		}

		public void Tracking_TrackValue<T>(string id, T value) {
			tracking.TrackValue(id, value);
		}

		public void Tracking_Critical(string id, JSONClass json) {
			tracking.Critical(id, json);
		}

		public void Tracking_Critical(string id, Dictionary<string, string> content) {
			Tracking_Critical(id, JSON.FromDictionary(content));
		}

		public void Tracking_Flush() {
			tracking.Flush();
		}

		public void Payment_CreateOrder(string storeSpecificId, Action<string, string, Payment.OrderStatus> complete) {
			payment.CreateOrder(storeSpecificId, complete);
		}

		public void Payment_GetPendingOrders(Action<bool, List<Payment.Order>> complete) {
			payment.GetPendingOrders(complete);
		}

		public void Payment_Cancel(string orderId, Action<bool> complete) {
			payment.CancelOrder(orderId, complete);
		}

		public void Translation_CreateTranslation(string originalText, string Hash, string Lang ,Action<string> complete) {
			translation.CreateTranslation(originalText, Hash, Lang, complete);
		}

		public void Redeem_UseRedeemCode(string Code, string serverid, int userid, Action<int> complete) {
			redeem.UseRedeemCode(Code, serverid, userid, complete);
		}

		#endregion

		#region Callbacks

		public void OnAppUpdate() {
			if (tracking != null) {
				tracking.OnAppUpdate();
			}
		}

		public void OnAppPause(bool pauseState) {
			if (tracking != null) {
				tracking.OnAppPause(pauseState);
			}
			if (translation != null) {
				translation.Flush();
			}
		}

		#endregion
	}
}
