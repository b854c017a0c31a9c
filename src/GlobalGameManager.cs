/*
 * Holds game-wide state. Score, life and NoAd live only in memory, while the ad purchase and the
 * music, sound and Google settings are stored in PlayerPrefs.
 */
using UnityEngine;

public static class GlobalGameManager
{
  public static int GlobalScore { get; set; }
  public static int GlobalLife { get; set; }

  public static bool NoAd { get; internal set; }

  public static bool IsNoAdPurchased
  {
    // GetInt returns 0 for a missing key, so the purchase reads false by default and the Off-keyed
    // settings read as on.
    get { return PlayerPrefs.GetInt("IsNoAdPurchased") == 1; }
    internal set { PlayerPrefs.SetInt("IsNoAdPurchased", value ? 1 : 0); }
  }

  public static bool IsMusicOn
  {
    get { return PlayerPrefs.GetInt("IsMusicOff") == 0; }
    internal set { PlayerPrefs.SetInt("IsMusicOff", value ? 0 : 1); }
  }

  public static bool IsSfxOn
  {
    // IsSfxOn reads as on while its stored value is 0, including when the key is unset.
    get { return PlayerPrefs.GetInt("IsSfxOn") == 0; }
    internal set { PlayerPrefs.SetInt("IsSfxOn", value ? 0 : 1); }
  }

  public static bool IsGoogleOn
  {
    get { return PlayerPrefs.GetInt("IsGoogleOff") == 0; }
    internal set { PlayerPrefs.SetInt("IsGoogleOff", value ? 0 : 1); }
  }
}
