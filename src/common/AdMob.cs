namespace common {
using UnityEngine;
using GoogleMobileAds;
using GoogleMobileAds.Api;


class AdMob : SdkInstance<AdMob> {
	BannerView bannerView;

	InterstitialLoader interstitialLoader;

	static readonly string[] TEST_DEVICES = new string[] {
		"1489ed52599c087f0a88c875ec611f98",
		"9CEA43D611C8C5AC51E16E7DCEDE006E",
		"CBF32DE061FFB26FDD8B70766BF5D12D", /* Fire HD8 */
	};

	public override void Init () {
		MobileAds.Initialize (ScriptableConfig<SdkEnabler>.instance.admobAppIdAndroid);

		var interstitialId = ScriptableConfig<SdkEnabler>.instance.admobInterstitialIdAndroid;
		if (!string.IsNullOrEmpty (interstitialId)) {
			interstitialLoader = new InterstitialLoader (interstitialId);
		}
	}

	/** Banner広告リクエスト */
	public void RequestBanner (int width, int height, AdPosition position) {
		/* Unity の座標値は pixelベースで、解像度/dpi によって現実の大きさが異なる。
		 * Android では dp (Device Independent Pixel, 48dp=9mm) 単位で指定する必要がある。
		 * ここでの width == height == 200px。(横幅720px、200px 高さ、74% 幅をバナーが占めている)
		 * dpi480 の場合、200px pは200px dp。
		 * dpi320 のNexus5では200px / 480*320 = 127 dp.
		 * dpi440 のG Flex では200px / 320*440 = 181.25 dp.
		 */
		int width_dp = Utils.Px2Dp(width);
		int height_dp = Utils.Px2Dp(height);

		if (bannerView != null) bannerView.Destroy ();
		bannerView = new BannerView (ScriptableConfig<SdkEnabler>.instance.admobBannerIdAndroid, new AdSize (width_dp, height_dp), position);

		LoadBanner ();
	}

	public void RequestBanner (int width, int height, int x, int y) {
		int width_dp = Utils.Px2Dp(width);
		int height_dp = Utils.Px2Dp(height);
		int x_dp = Utils.Px2Dp(x);
		int y_dp = Utils.Px2Dp(y);

		if (bannerView != null) bannerView.Destroy ();
		bannerView = new BannerView (ScriptableConfig<SdkEnabler>.instance.admobBannerIdAndroid, new AdSize (width_dp, height_dp), x_dp, y_dp );

		LoadBanner ();
	}

	private void LoadBanner () {
		var builder = new AdRequest.Builder ();
		var request = builder.Build ();
		bannerView.LoadAd (request);
	}

	/** Interstitial 広告リクエスト */
	public void RequestInterstitial (System.Action<bool> endCallback) {
		if (interstitialLoader == null) {
			endCallback (false);
			return;
		}
		interstitialLoader.RequestInterstitial (endCallback);
	}


	class InterstitialLoader {
		string id;
		InterstitialAd interstitial;
		System.Action<bool> endCallback;
		int retryAfterSeconds = 2;	// リトライまでの待機時間

		public InterstitialLoader (string id) {
			this.id = id;
			Load ();
		}

		void Load () {
			var extras = new GoogleMobileAds.Api.Mediation.Vungle.VungleInterstitialMediationExtras ();
			extras.SetAllPlacements (new string[]{ ScriptableConfig<SdkEnabler>.instance.admobVunglePlacement });

			var builder = new AdRequest.Builder ().AddMediationExtras (extras);

			/* テスト機指定で生成した AdRequest は、リリースバイナリで動かしても TEST_DEVICE にセットした機種ではIF広告が表示されない。
			 * VunglePlacement は実IDを指定しているので、広告表示されたことを確認済み。
			 */
			var request = builder.Build ();

			// 過去に設定した interstitial のイベントハンドラを除去（再度読み込むと2→4→8→...と呼び出され続けるので）
			if( interstitial != null ) {
				interstitial.OnAdLoaded -= OnAdLoaded;
				interstitial.OnAdFailedToLoad -= OnAdFailedToLoad;
				interstitial.OnAdClosed -= OnAdClosed;
				interstitial.Destroy ();
			}

			interstitial = new InterstitialAd (id);
			interstitial.OnAdLoaded += OnAdLoaded;
			interstitial.OnAdFailedToLoad += OnAdFailedToLoad;
			interstitial.OnAdClosed += OnAdClosed;
			interstitial.LoadAd (request);
		}

		void OnAdLoaded (object sender, System.EventArgs args) {
			retryAfterSeconds = 2;	// 読み込み成功してたらリトライ秒数を初期化
		}

		void OnAdFailedToLoad (object sender, System.EventArgs args) {
			CommonApplication.DelayExecute (retryAfterSeconds, () => {
				retryAfterSeconds *= 2;
				if( retryAfterSeconds > 30 ) retryAfterSeconds = 30;

				Load ();
			});
		}

		void OnAdClosed (object sender, System.EventArgs args) {
			endCallback (true);
			endCallback = null;
			Load ();
		}

		/** Interstitial 広告リクエスト */
		public void RequestInterstitial (System.Action<bool> endCallback) {
			if (interstitial.IsLoaded ()) {
				this.endCallback = endCallback;
				interstitial.Show ();
			} else {
				endCallback (false);
			}
		}
	}

	#if _FLOATING_DEBUG
	class _Test {
		[FloatingDebug.Item("AdMob", "Banner", FloatingDebug.ItemAttribute.Type.Normal)]
		static void RequestBanner () {
			AdMob.instance.RequestBanner (600, 200, AdPosition.Top);
		}
		[FloatingDebug.Item("AdMob", "Interstitial", FloatingDebug.ItemAttribute.Type.Normal)]
		static void RequestInterstitial () {
			AdMob.instance.RequestInterstitial ((bool shown) => {});
		}
	}
	#endif
}
}
