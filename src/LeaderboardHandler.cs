/*
 * Signs in to Google Play Games and shows a leaderboard on request, greying out the button when
 * the Google setting is off. Sign-in is asynchronous, so _loginResponse stores its outcome: null
 * while pending, then true or false from the callback. The leaderboard coroutine polls that value
 * before it opens the UI.
 */
using GooglePlayGames;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

public class LeaderboardHandler : MonoBehaviour
{
    private bool? _loginResponse;

    public Button LeaderboardButton;
    public Text LeaderboardText;

    // Use this for initialization
    private void Start()
    {
        if (GlobalGameManager.IsGoogleOn)
            LogIntoGooglePlayService();
        else
            DisableButton();
    }

    private void DisableButton()
    {
        // Assigning false also sets _loginResponse, and the text drops to a quarter alpha.
        _loginResponse = LeaderboardButton.interactable = false;
        LeaderboardText.color = new Color(1f, 1f, 1f, 0.25f);
    }

    private void EnableButton()
    {
        _loginResponse = LeaderboardButton.interactable = true;
        LeaderboardText.color = new Color(1f, 1f, 1f, 1f);
    }

    #region Console Functions

    /// <summary>
    ///     Method called from the Leaderboard Service Button, from Start() and from ShowLeaderBoard()
    /// </summary>
    public void LogIntoGooglePlayService()
    {
        if (Social.localUser.authenticated) return;

        // Resetting to null makes a waiting ShowLeaderBoard coroutine wait for this attempt's
        // callback rather than use an earlier result.
        _loginResponse = null;

        PlayGamesPlatform.Activate();

        //authenticate the user
        Social.localUser.Authenticate((success, message) => { _loginResponse = success; });
    }

    public void ShowLeaderBoard()
    {
        LogIntoGooglePlayService();
        StartCoroutine(ShowLeaderBoard("YOUR_LEADERBOARD_ID"));
    }

    /// <summary>
    ///     Method Called from ShowLeaderBoard Button.
    /// </summary>
    private System.Collections.IEnumerator ShowLeaderBoard(string lbId)
    {
        if (Social.localUser.authenticated == false)
        {
            while (_loginResponse == null) yield return new WaitForSeconds(0.5f);

            if (_loginResponse.Value)
                // show leaderboard
                ((PlayGamesPlatform) Social.Active).ShowLeaderboardUI(lbId);
        }
        else
        {
            // show leaderboard
            ((PlayGamesPlatform) Social.Active).ShowLeaderboardUI(lbId);
        }
    }

    #endregion
}
