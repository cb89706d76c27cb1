/*
 * Singleton that parses the client id string, starts Eve, and builds services already attached to
 * an Auth. Init must run before clientId is read. Both CreateSrv forms ask Eve for the service and
 * call Authorize only when Eve returns one, passing auth as given, which may be null.
 */
using System;
using UnityEngine;
using SimpleJSON;

namespace federation {
	public class FederationInitializeTimeoutException : Exception {
		public FederationInitializeTimeoutException() {}
	}

	public class Federation : InstanceTemplate<Federation> {
		public ClientId clientId;

		public Federation() { }

		public void Init(string clientIdString, Action onInitializeFailed) {
			WebRequest2.SetupServerCertificateValidationCallback(false);
			// A malformed client id string throws here, before Eve starts.
			clientId = ClientId.FromString(clientIdString);
			Eve.instance.Init(onInitializeFailed);
		}

		override protected void OnDestroy() {
			Eve.DestoryInstance();
			base.OnDestroy();
		}

		public T CreateSrv<T>(Auth auth) where T : IAuthorizable {
			T service = Eve.instance.CreateSrv<T>();
			if (service != null) {
				service.Authorize(auth);
			}
			return service;
		}

		public IAuthorizable CreateSrv(Type srvType, Auth auth) {
			IAuthorizable service = Eve.instance.CreateSrv(srvType);
			if (service != null) {
				service.Authorize(auth);
			}
			return service;
		}
	} // class Federation
} // namespace federation
