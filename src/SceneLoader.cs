using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoader : MonoBehaviour
{
  /// <summary>
  /// Called from the screens' buttons and from ButtonHandler.
  /// </summary>
  public void LoadScene(string sceneName)
  {
    SceneManager.LoadScene(sceneName);
  }
}
