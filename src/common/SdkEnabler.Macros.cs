/*
 * Derives macro names and values from the enabler config. allEnabledSdks adds the transitive
 * dependencies from SdkDeps to enabledSdks, and allEnabledSdkMacros turns each name into an SDK_
 * symbol. allVariables reflects over public instance fields, and allVariableMacros turns those
 * field names from camel case into upper snake case, each under an SDK_ prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace common {

	public partial class SdkEnabler {

		public List<string> allEnabledSdks {

			get {
				var retList = new List<string>();
				if (enabledSdks == null) {
					return retList;
				}
				retList.AddRange(enabledSdks);
				bool shouldContinue = true;
				// Passes repeat until one adds nothing new, so dependency chains of any depth are
				// followed; names already in the list are skipped, so cycles still end.
				while (shouldContinue) {
					shouldContinue = false;
					// clone list because list will change
					var shouldIterList = new List<string>(retList.ToArray());
					foreach (var sdk in shouldIterList) {
						// Each depDict access builds a fresh cloned dictionary, so this loop
						// rebuilds it twice per SDK.
						if (!ScriptableConfig<SdkDeps>.instance.depDict.ContainsKey(sdk)) {
							continue;
						}
						var dep = ScriptableConfig<SdkDeps>.instance.depDict[sdk];
						foreach (var d in dep.deps) {
							if (!retList.Contains(d)) {
								retList.Add(d);
								shouldContinue = true;
							}
						}
					}
				}
				return retList;
			}
		}

		public List<string> allEnabledSdkMacros {
			get {
				var ret = new List<string>();
				foreach (var e in instance.allEnabledSdks)
				{
					// For example, an SDK named "we-chat" gives SDK_WE_CHAT.
					ret.Add("SDK_" + e.ToUpper().Replace('-', '_'));
				}
				return ret;
			}
		}

		public Dictionary<string, object> allVariables {

			get {
				var variables = new Dictionary<string, object>();
				var enablerType = typeof(SdkEnabler);
				var fields = enablerType.GetFields(BindingFlags.Instance | BindingFlags.Public);
				foreach (var field in fields)
				{
					// Fields marked NonSerialized are skipped, as are HideInInspector fields and
					// fields whose type is not basic.
					if ((field.Attributes & FieldAttributes.NotSerialized) == FieldAttributes.NotSerialized) {
						continue;
					}
					if (field.GetCustomAttributes(typeof(HideInInspector), false).Count() != 0) {
						continue;
					}
					if (!Utils.IsBasicType(field.FieldType)) {
						continue;
					}
					// Values are read from the shared instance, not from this object.
					variables.Add(field.Name, field.GetValue(instance));
				}
				return variables;
			}
		}

		public Dictionary<string, string> allVariableMacros {

			get {
				var ret = new Dictionary<string, string>();
				foreach (var k in allVariables) {

					string name = string.Empty;

					// Upper cases, join with '_'
					if (k.Key.Length <= 2) {
						// Names of one or two characters are kept as they are and only uppercased
						// later.
						name = k.Key;
					} else {
						for (int i = 0; i < k.Key.Length - 1; i++) {
							if (i == 0) {
								// first char
								name += k.Key[i];
							} else if (k.Key[i] == '_') {
								// keep '_'
								name += k.Key[i];
							} else if (Char.IsUpper(k.Key[i]) && Char.IsLower(k.Key[i + 1])) {
								// first upper cases of a word
								name += name[name.Length - 1] == '_' ? string.Empty : "_";
								name += k.Key[i];
							} else if (Char.IsLower(k.Key[i]) && Char.IsUpper(k.Key[i + 1])) {
								// first char after upper cases of a word
								name += k.Key[i];
								name += name[name.Length - 1] == '_' ? string.Empty : "_";
							} else {
								name += k.Key[i];
							}
						}
						// last char
						int lastIndex = k.Key.Length - 1;
						// The final character is handled apart because the loop above needs a
						// following character to look at.
						if (k.Key[lastIndex] == '_') {
							// keep '_'
							name += "_";
						} else if (Char.IsLower(k.Key[lastIndex - 1]) && Char.IsUpper(k.Key[lastIndex])) {
							// first upper cases of a word
							name += name[name.Length - 1] == '_' ? string.Empty : "_";
							name += k.Key[lastIndex];
						} else {
							name += k.Key[lastIndex];
						}
					}

					// A null value becomes an empty string, and a bool becomes "1" or "0".
					var v = k.Value == null ? string.Empty : k.Value.ToString();
					if (k.Value != null && k.Value.GetType() == typeof(bool)) {
						v = (bool)k.Value ? "1" : "0";
					}
					// Add throws if two field names convert to the same macro name.
					ret.Add("SDK_" + name.ToUpper(), v);
				}
				return ret;
			}
		}
	}
}
