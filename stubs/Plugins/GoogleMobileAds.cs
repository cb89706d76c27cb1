// Stand-in for the Google Mobile Ads plug-in. No ad network is reached: a load succeeds at once
// (unless a test sets loadFails), and Show raises OnAdClosed.
using System;

namespace GoogleMobileAds
{
}

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        public static string appId { get; private set; }

        public static void Initialize(string appId)
        {
            MobileAds.appId = appId;
        }
    }

    public enum AdPosition
    {
        Top
    }

    public class AdSize
    {
        public AdSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public abstract class MediationExtras
    {
    }

    public class AdRequest
    {
        public class Builder
        {
            readonly AdRequest request = new AdRequest();

            /// <summary>
            /// The extras are ignored here, so the built request carries none, unlike the plug-in's
            /// builder, which adds them to the request.
            /// </summary>
            public Builder AddMediationExtras(MediationExtras extras)
            {
                return this;
            }

            public AdRequest Build()
            {
                return request;
            }
        }
    }

    public class BannerView
    {
        /// <summary>The banner made last, for the host to look at.</summary>
        public static BannerView last { get; private set; }

        public BannerView(string adUnitId, AdSize size, AdPosition position)
        {
            this.size = size;
            last = this;
        }

        public BannerView(string adUnitId, AdSize size, int x, int y) : this(adUnitId, size, AdPosition.Top)
        {
            this.x = x;
            this.y = y;
        }

        public readonly AdSize size;
        public readonly int x, y;
        public bool loaded { get; private set; }

        public bool destroyed { get; private set; }

        public void LoadAd(AdRequest request)
        {
            loaded = true;
        }

        public void Destroy()
        {
            destroyed = true;
        }
    }

    public class InterstitialAd
    {
        /// <summary>Set by a test: loads fail while this is above zero, and each failure counts it down.</summary>
        public static int loadFails;

        bool loaded;

        public event EventHandler<EventArgs> OnAdLoaded;
        public event EventHandler<EventArgs> OnAdFailedToLoad;
        public event EventHandler<EventArgs> OnAdClosed;

        public InterstitialAd(string adUnitId)
        {
        }

        /// <summary>
        /// OnAdLoaded or OnAdFailedToLoad is raised inside this call, before LoadAd returns,
        /// whereas the plug-in loads over the network and raises them later.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
            if (loadFails > 0)
            {
                loadFails--;
                if (OnAdFailedToLoad != null) OnAdFailedToLoad(this, EventArgs.Empty);
                return;
            }
            loaded = true;
            if (OnAdLoaded != null) OnAdLoaded(this, EventArgs.Empty);
        }

        public bool IsLoaded()
        {
            return loaded;
        }

        public void Destroy()
        {
            loaded = false;
        }

        public void Show()
        {
            if (!loaded) return;
            loaded = false;
            if (OnAdClosed != null) OnAdClosed(this, EventArgs.Empty);
        }
    }
}

namespace GoogleMobileAds.Api.Mediation.Vungle
{
    public class VungleInterstitialMediationExtras : GoogleMobileAds.Api.MediationExtras
    {
        public void SetAllPlacements(string[] placements)
        {
        }
    }
}
