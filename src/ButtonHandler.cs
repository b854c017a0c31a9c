/*
 * On Escape, loads PreviousScene through the SceneLoader, or quits the application when
 * PreviousScene is null or empty.
 */
using UnityEngine;

public class ButtonHandler : MonoBehaviour
{
  public SceneLoader SceneLoader;
  public string PreviousScene = "MenuScene";

  private void Update()
  {
    if (Input.GetKeyDown(KeyCode.Escape))
    {
      if (!string.IsNullOrEmpty(PreviousScene))
        SceneLoader.LoadScene(PreviousScene);
      else
        Application.Quit();
    }
  }
}
