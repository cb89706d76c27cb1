/*
 * Translates text through the translation service, backed by a local cache keyed by the text, an
 * underscore and the language code. The constructor loads the cache from a JSON file in persistent
 * storage. CreateTranslation answers from the cache when it holds a non-empty entry; otherwise it
 * asks the server and caches non-empty replies. New entries mark the cache dirty, and Flush,
 * called by Fed on pause and destroy, writes the file again.
 */
using System.IO;
using System.Net;
using System.Collections.Generic;
using System;
using SimpleJSON;

namespace federation {
	public class Translation : IAuthorizable {
		private const string func_translate = "translate";
		public const string scope = "Translation";
		private const string kTranslationFile = "Translation";

		private Auth auth;
		/// <summary>
		/// For example, text Hello with lang fr is stored under Hello_fr.
		/// </summary>
		private Dictionary<string, string> TranslationDict = new Dictionary<string, string>();
		/// <summary>
		/// Set when AddLocalTranslation adds a key; cleared by Flush.
		/// </summary>
		private bool isDictUpdate = false;

		public enum ErrorCode {
			Pending,
			Completed,
			Failed
		}

		/// <summary>
		/// A file that fails to load is ignored. Entries read before the error stay in the cache.
		/// </summary>
		public Translation() {
			try {
				if (File.Exists(TranslationPath)) {
					InitTranslation();
				}
			} catch (Exception) {
				// Ignored.
			}
		}

		private Uri srv {
			get { return Eve.instance.GetUrl("Translation"); }
		}

		public void Authorize(Auth auth) {
			auth.AddScope("Translation");
			this.auth = auth;
		}

		private static string TranslationPath {
			get { return Path.Combine(UnityEngine.Application.persistentDataPath, kTranslationFile); }
		}

		public void CreateTranslation(string Text, string Hash, string Lang, Action<string> complete) {
			string transText = RetrieveLocalTranslation(Text, Lang);
			if (!string.IsNullOrEmpty(transText)) {
				complete(transText);
				return;
			}

			// Authorize must have run first, since that is the only place auth is set.
			auth.PerformAuthorizedAction(() => {
				// The text is sent URL-encoded, while the cache key uses the raw text.
				WebRequest2.GetWithAuth(srv, func_translate, auth, new Dictionary<string, object> {
					{ "text", WebRequest2.UrlEncode(Text) }, { "hash", Hash }, { "lang" , Lang }
				}, (WebExceptionStatus status, HttpStatusCode code, JSONClass payload, CookieCollection _1, WebHeaderCollection _2, WebRequest2.Context _3) => {
					if (status == WebExceptionStatus.Success && code == HttpStatusCode.OK) {
						// The reply holds the translation under the language code key; an empty one isn't cached.
						JSONNode result = payload[Lang];
						if (!string.IsNullOrEmpty(result)) {
							AddLocalTranslation(Text, Lang, result);
						}
						complete(result);
					} else {
						complete(string.Empty);
					}
				});
			}, unbreakable: false);
		}

		/// <summary>
		/// Expects an array of single-key objects, as Flush writes them. A key that appears again
		/// overwrites the earlier value.
		/// </summary>
		public void InitTranslation() {
			FileStream fs = null;
			fs = new FileStream(TranslationPath, FileMode.Open);
			try {
				JSONArray json = JSONNode.LoadFromStream(fs) as JSONArray;

				foreach (JSONClass o in json) {
					foreach (KeyValuePair<string, JSONNode> kv in o) {
						TranslationDict[kv.Key] = kv.Value;
					}
				}
			} finally {
				fs.Close();
			}
		}

		public string RetrieveLocalTranslation(string text, string lang) {
			string textLang = text + "_" + lang;
			string result = null;
			TranslationDict.TryGetValue(textLang, out result);
			return result;
		}

		public void AddLocalTranslation(string text, string lang, string transText) {
			string textLang = text + "_" + lang;
			// An existing key is kept, so a later reply for the same text and language doesn't
			// replace the first one.
			if (!TranslationDict.ContainsKey(textLang)) {
				TranslationDict[textLang] = transText;
				isDictUpdate = true;
			}
		}

		/// <summary>
		/// The dirty flag is cleared before writing, so a failed open or write is not tried again
		/// until another entry is added.
		/// </summary>
		public void Flush() {
			if (isDictUpdate) {
				isDictUpdate = false;
				FileStream fs = null;
				try {
					fs = new FileStream(TranslationPath, FileMode.OpenOrCreate);
				} catch (IOException) {
					fs = null;
				}
				if (fs != null) {
					try {
						JSONArray json = new JSONArray();
						foreach (KeyValuePair<string, string> kv in TranslationDict) {
							JSONClass o = new JSONClass();
							o[kv.Key] = kv.Value;
							json.Add(o);
						}
						json.SaveToStream(fs);
					} catch (Exception) {
						fs.Close();
						fs = null;
					}
					if (fs != null) {
						fs.Flush();
						fs.Close();
						fs = null;
					}
				}
			}
		}
	} // class Translation
} // namespace federation
