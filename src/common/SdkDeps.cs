/*
 * Stores, as a serialized config asset, which other SDKs each SDK depends on. Entries live in a
 * list because dictionaries don't serialize. The depDict getter builds a new dictionary of cloned
 * entries on each call, and the setter replaces the list with clones, so edits to a returned
 * dictionary change nothing until it is assigned back.
 */
using System;
using System.Collections.Generic;

namespace common {

	/// <summary>
	/// record the dependancies between sdks
	/// </summary>
	public class SdkDeps : ScriptableConfig<SdkDeps> {

		[Serializable]
		public class Dep {
			public string sdk;
			public List<string> deps;
			public Dep(string sdk) {
				this.sdk = sdk;
				this.deps = new List<string>();
			}
			public Dep Clone() {
				var dep = new Dep(sdk);
				dep.deps = new List<string>(deps.ToArray());
				return dep;
			}
		}

		// don't use dictionary directly. Because unity can't serialize and deserialize dictionary.
		public List<Dep> depList;

		public Dictionary<string, Dep> depDict {
			get {
				var dict = new Dictionary<string, Dep>();
				if (depList != null) {
					foreach (var dep in depList) {
						// Dictionary.Add throws if two entries share the same sdk name.
						dict.Add(dep.sdk, dep.Clone());
					}
				}
				return dict;
			}
			set {
				if (depList == null) {
					depList = new List<Dep>();
				}
				depList.Clear();
				foreach (var pair in value)
				{
					depList.Add(pair.Value.Clone());
				}
			}
		}

		protected override bool isCommon {
			get {
				return true;
			}
		}
	}
}
