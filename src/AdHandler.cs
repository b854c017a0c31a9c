/*
 * Shows AdMob ads unless ads are turned off. On start it initializes the SDK and loads a bottom
 * smart banner and an interstitial. Both ads are held in static fields that every instance shares.
 * On destroy it removes the banner and shows the interstitial if it has loaded.
 */
using GoogleMobileAds.Api;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AdHandler : MonoBehaviour
{
  private static BannerView _bannerView;
  private static InterstitialAd _interstitial;

  private void Start()
  {
    // Either the stored purchase flag or the in-memory NoAd flag skips setup, so neither ad is
    // created.
    if (GlobalGameManager.IsNoAdPurchased)
      return;

    if (GlobalGameManager.NoAd)
      return;

    string appId = "YOUR_ADMOB_APP_ID";
    MobileAds.Initialize(appId);

    RequestBanner();
    RequestInterstitialAd();
  }

  private void RequestInterstitialAd()
  {
    string adUnitId = "YOUR_INTERSTITIAL_AD_UNIT_ID";

    // Because the field is static, destroying the previous ad first keeps a single interstitial
    // alive across instances.
    if (_interstitial != null)
      _interstitial.Destroy();

    _interstitial = new InterstitialAd(adUnitId);

    AdRequest request = new AdRequest.Builder().Build();
    _interstitial.LoadAd(request);
  }

  private void RequestBanner()
  {
    string adUnitId = "YOUR_BANNER_AD_UNIT_ID";

    if (_bannerView != null)
      _bannerView.Destroy();

    _bannerView = new BannerView(adUnitId, AdSize.SmartBanner, AdPosition.Bottom);

    AdRequest request = new AdRequest.Builder().Build();
    _bannerView.LoadAd(request);
  }

  private void OnDestroy()
  {
    if (_bannerView != null)
      _bannerView.Destroy();

    // The interstitial is shown only if IsLoaded reports it ready.
    if (_interstitial != null && _interstitial.IsLoaded())
      _interstitial.Show();
  }
}
