/*
 * Buffers analytics events in memory, writes them to files under a tracking folder, and posts
 * those files to the tracking service. Each file is deleted once the server accepts it or answers
 * with a client error. Track and Critical queue events under locks. OnAppUpdate, run from Fed's
 * app update hook, packs critical events at once, and normal events once a minute or when more
 * than fifty are queued. On pause both queues go to disk; on resume every saved file is merged
 * into one pack and sent, to the authorized log endpoint or, with a null Auth, to a fixed host.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Net;
using SimpleJSON;
using UnityEngine;
using common;

using Time = UnityEngine.Time;

namespace federation {
	public class Tracking : IAuthorizable {
		private const string func_log = "log";
		private const string func_log_direct = "log_direct";

		public const string scope = "TrackingWrite";

		/// <summary>
		/// Reserved keys that each saved event carries beside its content fields.
		/// </summary>
		private const string kEventId = "_event_id";
		private const string kLogId = "_log_id";
		private const string kDate = "_date";

		private const string kTrackingDir = "tracking";

		/// <summary>
		/// One queued event: its id, seconds since MyTime.origin, a unique log id, and the caller's
		/// JSON fields.
		/// </summary>
		struct Stub {
			public string _event_id;
			public int _date;
			public UInt64 _log_id;
			public JSONClass content;

			public Stub(string event_id, JSONClass content_) {
				_event_id = event_id;
				_date = currentTimeStamp;
				_log_id = MakeId();
				content = content_;
			}

			/// <summary>
			/// Reserved keys are written first and the content is copied over them, so a content
			/// field with a reserved name replaces that value.
			/// </summary>
			public JSONClass ToJson() {
				JSONClass json = new JSONClass();

				json[kEventId] = _event_id;
				json[kDate] = new JSONData(_date);
				json[kLogId] = new JSONData(_log_id);

				foreach (KeyValuePair<string, JSONNode> kv in content) {
					json[kv.Key] = kv.Value;
				}
				return json;
			}
		}

		private Uri srvUnauthorizedAtVelrerex_;
		private Uri srv {
			get { return Eve.instance.GetUrl("Tracking"); }
		}

		/// <summary>
		/// Chosen on first use and cached. Country code cn gets the cn host unless the store
		/// channel matches the first check. Every other case gets the us host.
		/// </summary>
		private Uri srvUnauthorizedAtVelrerex {
			get
			{
				if (srvUnauthorizedAtVelrerex_ == null)
				{
					if (BuildEnv.appStoreChannel == "Gomo")
					{
						srvUnauthorizedAtVelrerex_ = new Uri("https://us-tracking-beta.example");
					}
					else if (BuildEnv.userIsoCountryCode == "cn")
					{
						srvUnauthorizedAtVelrerex_ = new Uri("https://cn-tracking-beta.example");
					}
					else
					{
						srvUnauthorizedAtVelrerex_ = new Uri("https://us-tracking-beta.example");
					}
				}
				return srvUnauthorizedAtVelrerex_;
			}
		}

		private static string trackingPath {
			get { return Path.Combine(UnityEngine.Application.persistentDataPath, kTrackingDir); }
		}

		private Auth auth;

		private List<Stub> criticals = new List<Stub>();
		private List<Stub> normals = new List<Stub>();

		/// <summary>
		/// Earliest time for the next normal pack. It starts at zero, so the first update that has
		/// normal events sends them.
		/// </summary>
		private float checkTime = 0f;
		private const float kCheckDuration = 60f;
		private const int kMaxNormalCount = 50;

		/// <summary>
		/// A failure to create the folder is swallowed. Later pack writes then fail, and the events
		/// stay queued in memory.
		/// </summary>
		public Tracking() {
			try {
				if (!Directory.Exists(trackingPath)) {
					Directory.CreateDirectory(trackingPath);
				}
			} catch (Exception) {
				// Ignored.
			}
		}

		/// <summary>
		/// A null Auth is allowed and selects the direct, unauthorized send path.
		/// </summary>
		public void Authorize(Auth auth) {
			this.auth = auth;
			if (auth != null) {
				auth.AddScope(scope);
			}
		}

		private static int currentTimeStamp {
			get { return (int)(DateTime.UtcNow - MyTime.origin).TotalSeconds; }
		}

		/// <summary>
		/// The top 32 bits hold the timestamp in seconds and the low 32 bits a sequence number. For
		/// example, timestamp 100 with sequence 7 gives 100 × 4294967296 + 7 = 429496729607.
		/// </summary>
		private static UInt64 MakeId() {
			UInt32 seq = SequenceGenerator.GetNextUintInSequence();
			return (((UInt64)currentTimeStamp) << 32) + seq;
		}

		public void Critical(string id, JSONClass json) {
			lock (criticals) {
				criticals.Add(new Stub(id, json));
			}
		}

		public void TrackValue(string id, int value) {
			JSONClass json = new JSONClass();
			json["value"] = new JSONData(value);
			Track(id, json);
		}

		public void TrackValue(string id, float value) {
			JSONClass json = new JSONClass();
			json["value"] = new JSONData(value);
			Track(id, json);
		}

		public void TrackValue(string id, Int64 value) {
			JSONClass json = new JSONClass();
			json["value"] = new JSONData(value);
			Track(id, json);
		}

		/// <summary>
		/// Calls typed as int, float or long bind to the numeric overloads. A call through an
		/// unconstrained type parameter, as in Fed.Tracking_TrackValue, binds here and stores
		/// value.ToString() as text.
		/// </summary>
		public void TrackValue<T>(string id, T value) {
			JSONClass json = new JSONClass();
			json["value"] = value.ToString();
			Track(id, json);
		}

		public void Track(string id, JSONClass json) {
			lock (normals) {
				normals.Add(new Stub(id, json));
			}
		}

		/// <summary>
		/// Sends the JSON text in pack[1] with headers naming the anonymous device user and the
		/// client id. HTTP 200 or any client-side error deletes the file, so a rejected pack is
		/// never retried. Other outcomes keep the file for the next merge on resume.
		/// </summary>
		private void SendUnauthorized_(string[] pack) {
			WebHeaderCollection header = new WebHeaderCollection();
			header.Add("connection_key", "<CONNECTION_KEY>");
			header.Add("user", Auth.MakeUserId(UserType.Anonymous, Device.uuid));
			header.Add("client_id", BuildEnv.clientId);

			WebRequest2.Post(srvUnauthorizedAtVelrerex, func_log_direct, new Dictionary<string, object> {
				{ "logs", pack[1] }
			}, (WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection cookies, WebHeaderCollection _1, WebRequest2.Context _2) => {
				if (code == HttpStatusCode.OK || WebRequest2.IsClientSideError(code)) {
					if (WebRequest2.IsClientSideError(code)) {
					}
					DeleteSavedPack(pack);
				} else {
				}
			}, new WebRequest2.Context { headers = header });
		}


		/// <summary>
		/// Same delete rule as the direct path, but through the authorized log endpoint.
		/// </summary>
		private void Send_(string[] pack) {
			WebRequest2.PostWithAuth(srv, func_log, auth, new Dictionary<string, object> {
				{ "logs", pack[1] }
			}, (WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection cookies, WebHeaderCollection headers, WebRequest2.Context _1) => {
				if (code == HttpStatusCode.OK || WebRequest2.IsClientSideError(code)) {
					if (WebRequest2.IsClientSideError(code)) {
					} 
					DeleteSavedPack(pack);
				} else {
				}
			});
		}

		private static string GeneratePackName() {
			return "t_" + MakeId();
		}

		/// <summary>
		/// Writes the stubs to a new file, clears the list, and returns the file name and JSON
		/// text. It returns null when the list is empty, no file could be created in five tries, or
		/// the write failed; in those cases the list keeps its stubs. Callers passing a shared
		/// queue hold its lock.
		/// </summary>
		private string[] PackAndSaveStubs(List<Stub> stubs) {
			if (stubs.Count > 0) {
				string[] pack = new string[2];
				FileStream fs = null;
				int trial = 5;
				do {
					--trial;
					try {
						pack[0] = GeneratePackName();
						string path = Path.Combine(trackingPath, pack[0]);
						// CreateNew throws when the name already exists, so a clash retries with a
						// fresh name.
						fs = new FileStream(path, FileMode.CreateNew);
						break;
					} catch (IOException) {
						fs = null;
					}
				} while (trial > 0);
				if (fs != null) {
					try {
						JSONArray json = new JSONArray();
						foreach (Stub s in stubs) {
							json.Add(s.ToJson());
						}
						pack[1] = json.ToString();
						json.SaveToStream(fs);
						stubs.Clear();
					} catch (Exception) {
						fs.Close();
						fs = null;
						// A partly written file is removed so that a later merge doesn't pick it
						// up.
						DeleteSavedPack(pack);
						pack = null;
					}
					if (fs != null) {
						fs.Flush();
						fs.Close();
						fs = null;
					}
					return pack;
				}
			}
			return null;
		}

		private void CheckUnsentTrackingLimits(List<Stub> stubs) {
			// Do nothing.
		}

		/// <summary>
		/// Merges every saved file into one new pack and deletes the originals only after that pack
		/// was written; a file that can't be opened abandons the merge and leaves all files in place.
		/// </summary>
		private string[] CombineAllPackedStubs() {
			string[] pack = null;
			string[] files = Directory.GetFiles(trackingPath);
			if (files.Length > 0) {
				try {
					List<Stub> stubs = new List<Stub>();
					FileStream fs = null;
					foreach (string p in files) {
						fs = new FileStream(p, FileMode.Open);
						try {
							JSONArray json = JSONNode.LoadFromStream(fs) as JSONArray;
							foreach (JSONClass stub in json) {
								string event_id = stub[kEventId];
								// Reserved keys are separated from the content so that ToJson
								// rebuilds the same shape when the merged pack is saved.
								int date = stub[kDate].AsInt;
								UInt64 log_id = stub[kLogId].AsUlong;
								JSONClass content = new JSONClass();
								foreach (KeyValuePair<string, JSONNode> kv in stub) {
									if (kv.Key != kEventId && kv.Key != kDate && kv.Key != kLogId) {
										content[kv.Key] = kv.Value;
									}
								}
								stubs.Add(new Stub {
									_event_id = event_id,
									_log_id = log_id,
									_date = date,
									content = content
								});
							}
						} catch (Exception) {
							// A file that doesn't read as saved events is dropped with the merged ones.
						} finally {
							fs.Close();
						}
					}
					fs = null;
					CheckUnsentTrackingLimits(stubs);
					pack = PackAndSaveStubs(stubs);
					// files was listed before the merged pack was written, so the new pack is not
					// among the files deleted.
					if (pack != null) {
						foreach (string p in files) {
							try {
								File.Delete(p);
							} catch {
							}
						}
					}
				} catch {
				}
			}
			return pack;
		}

		/// <summary>
		/// Only IOException is swallowed here.
		/// </summary>
		private void DeleteSavedPack(string[] pack) {
			string path = Path.Combine(trackingPath, pack[0]);
			try {
				File.Delete(path);
			} catch (IOException) {
			}
		}

		/// <summary>
		/// Pausing writes both queues to disk, and resuming merges and sends everything saved. One
		/// call therefore sends current and earlier unsent events together.
		/// </summary>
		public void Flush() {
			OnAppPause(true);
			OnAppPause(false);
		}

		public void OnAppUpdate() {
			// With an Auth that isn't authorized yet, events stay queued in memory. A null Auth
			// goes ahead on the direct path.
			if (auth != null && !auth.authorized) {
				return;
			}
			string[] pack = null;
			lock (criticals) {
				pack = PackAndSaveStubs(criticals);
			}
			if (pack != null) {
				if (auth != null) {
					auth.PerformAuthorizedAction(() => {
						Send_(pack);
					}, unbreakable: false);
				} else {
					SendUnauthorized_(pack);
				}
			}
			lock (normals) {
				// Example: with checkTime at 60 and 51 events queued at time 30, the count test
				// packs now and checkTime moves to 90.
				if (Time.realtimeSinceStartup > checkTime || normals.Count > kMaxNormalCount) {
					checkTime = Time.realtimeSinceStartup + kCheckDuration;
					pack = PackAndSaveStubs(normals);
					if (pack != null) {
						if (auth != null) {
							auth.PerformAuthorizedAction(() => {
								Send_(pack);
							}, unbreakable: false);
						} else {
							SendUnauthorized_(pack);
						}
					}
				}
			}
		}

		/// <summary>
		/// Resume merges every saved file, including files left from earlier runs. With an Auth
		/// that isn't authorized yet, the merged pack stays on disk for a later resume.
		/// </summary>
		public void OnAppPause(bool pauseStatus) {
			if (pauseStatus) {
				lock (criticals) {
					PackAndSaveStubs(criticals);
				}
				lock (normals) {
					PackAndSaveStubs(normals);
				}
			} else {
				string[] pack = CombineAllPackedStubs();
				if (pack != null) {
					if (auth != null) {
						if (auth.authorized) {
							auth.PerformAuthorizedAction(() => {
								Send_(pack);
							}, unbreakable: false);
						}
					} else {
						SendUnauthorized_(pack);
					}
				}
			}
		}
	} // class Tracking
} // namespace federation
