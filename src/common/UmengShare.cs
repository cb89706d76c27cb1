/*
 * Init builds a JSON config from isDebug false and the public string fields of the SdkEnabler
 * asset, keyed by field name.
 */
using UnityEngine;
using SimpleJSON;

namespace common
{
    class UmengShare : SdkInstance<UmengShare>
    {
        public override void Init()
        {
            var clientCfgJson = new JSONClass();
            clientCfgJson.Add("isDebug", new JSONData(false));

            var infoList = typeof(SdkEnabler).GetFields();
            foreach (var info in infoList)
            {
                // Non-string fields are skipped, so only string values are copied.
                if (info.FieldType == typeof(string))
                {
                    clientCfgJson.Add(info.Name, (string)info.GetValue(ScriptableConfig<SdkEnabler>.instance));
                }
            }
        }
    }
}
