// Stand-in for the mobile ad service, which can't be reached here: an ad loads as soon as it is asked
// for, and each load, show and destroy writes a line to the console. No ad is shown and nothing is paid.
using System;

namespace GoogleMobileAds.Api
{
  public static class MobileAds
  {
    public static void Initialize(string appId) => Console.WriteLine("[ads] initialized " + appId);
  }

  public class AdRequest
  {
    public class Builder
    {
      public AdRequest Build() => new AdRequest();
    }
  }

  public class AdSize
  {
    public static readonly AdSize SmartBanner = new AdSize();
  }

  public enum AdPosition
  {
    Bottom
  }

  public class BannerView
  {
    private readonly string _adUnitId;

    public BannerView(string adUnitId, AdSize adSize, AdPosition position)
    {
      _adUnitId = adUnitId;
    }

    public void LoadAd(AdRequest request) => Console.WriteLine("[ads] banner loaded " + _adUnitId);

    public void Destroy() => Console.WriteLine("[ads] banner destroyed " + _adUnitId);
  }

  public class InterstitialAd
  {
    private readonly string _adUnitId;
    private bool _isLoaded;

    public InterstitialAd(string adUnitId)
    {
      _adUnitId = adUnitId;
    }

    public void LoadAd(AdRequest request)
    {
      _isLoaded = true;
      Console.WriteLine("[ads] interstitial loaded " + _adUnitId);
    }

    public bool IsLoaded() => _isLoaded;

    public void Show() => Console.WriteLine("[ads] interstitial shown " + _adUnitId);

    public void Destroy() => Console.WriteLine("[ads] interstitial destroyed " + _adUnitId);
  }
}
