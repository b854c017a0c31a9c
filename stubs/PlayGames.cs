// Stand-in for the online sign-in and leaderboard service, which can't be reached here: signing in
// succeeds, and showing a leaderboard writes its id to the console.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
  public class PlayGamesPlatform : ISocialPlatform, ILocalUser
  {
    /// <summary>
    /// Makes the service the active social platform, once.
    /// </summary>
    public static void Activate()
    {
      if (!(Social.Active is PlayGamesPlatform))
        Social.Active = new PlayGamesPlatform();
    }

    public ILocalUser localUser => this;
    public bool authenticated { get; private set; }

    public void Authenticate(Action<bool, string> callback)
    {
      authenticated = true;
      Console.WriteLine("[sign-in] signed in");
      callback(true, "");
    }

    public void ShowLeaderboardUI(string leaderboardId) => Console.WriteLine("[leaderboard] showing " + leaderboardId);
  }
}
