/*
 * Loads the named scene in the background on start and writes its percentage into the text field
 * every quarter second until the load finishes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class AsyncLoader : MonoBehaviour
{
  public string SceneName;
  public Text UiProgress;

	void Start ()
	{
    UiProgress.text = "Loading...";
    StartCoroutine(LoadScene());
	}

  private IEnumerator LoadScene()
  {
    AsyncOperation operation = SceneManager.LoadSceneAsync(SceneName);
    
    while (!operation.isDone)
    {
      // Progress 0 keeps the Loading text, and 0.456 rounds to 46%.
      if (operation.progress > 0)
        UiProgress.text = string.Format("{0}%", Mathf.Round(operation.progress * 100));
      
      yield return new WaitForSeconds(.25f);
    }
  }
}
