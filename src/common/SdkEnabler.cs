/*
 * Serialized config asset holding the names of enabled SDKs and the per-SDK ids and keys that the
 * macro partial turns into SDK_ macros.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace common {
	public partial class SdkEnabler : ScriptableConfig<SdkEnabler> {

        /// <summary>
        /// HideInInspector keeps this list out of allVariables; it reaches macros only through
        /// allEnabledSdks.
        /// </summary>
        [HideInInspector]
        public List<string> enabledSdks;

		// 开天
		public string KTAppKeyAndroid;
		public string KTAppSecretAndroid;
		/// <summary>
		/// Values saved under the name KTAppKeyiOS still load into this field.
		/// </summary>
		[FormerlySerializedAs("KTAppKeyiOS")]
		public string KTAppKeyIOS;
		[FormerlySerializedAs("KTAppSecretiOS")]
		public string KTAppSecretIOS;
		// helpshift
		public bool useHelpshiftNotification;
		public string gcmSenderId;
		// 热云
		public string ReYunAppKey;
		public string ReYunAppKeyIOS;
		// make app pie
		public string MatAdvertiserId;
		public string MatConversionKey;
		// chartboost
		public string ChartboostAppId;
		public string ChartboostAppKey;
		// 引Button
		public int inTouchAppId;
		public string intouchAppKey;
		// 支付宝
		public string aliPayAppId;
		public string aliPayAppKey;
		public string aliPayNotifyUrl;
		// 微信
		public string wechatAppId;
		public string wechatPartnerId;
		public string wechatAppKey;
		public string wechatNotifyUrl;
		// adjust
		public string adjustAppToken;
		// google adwords
		public string adwordsConversionId;
		public string adwordsLabel;
		// yoMob
		public string yoMobAppId;
		public string yoMobAppIdCN;
		public string yoMobInterstitialId;
		// share, facebook shared in general settings
		public string qqAppId;
		public string sinaAppKey;
		public string sinaAppSecret;
		public string dingDingAppKey;
		public string yiXinAppKey;
		public string ddChongAppId;
		public string linkedInAppId;
		public string facebookId;
		public string VKontakteId;
		public string twitterAppKey;
		public string twitterAppSecret;
		// umen share, push
		public string umengShareAppKeyAndroid;
		public string umengShareAppKeyiOS;
		// admob
		public string admobAppIdAndroid;
		public string admobAppIdiOS;
		public string admobBannerIdAndroid;
		public string admobBannerIdiOS;
		public string admobInterstitialIdAndroid;
		public string admobInterstitialIdiOS;
		/// <summary>
		/// When included, this field gives SDK_ADMOB_VUNGLE_PLACEMENT.
		/// </summary>
		public string admobVunglePlacement;
		public string admobVunglePlacementiOS;
	}
}
