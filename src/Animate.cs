/*
 * Makes an object blink by squashing its x scale. While active, Update advances a timer, and each
 * time the timer passes 1 it starts a coroutine that shrinks x to 0 or grows it to 0.75, then
 * flips the visible flag. Show and Hide set the active flag and run one grow or shrink directly.
 */
using System.Collections;
using UnityEngine;

public class Animate : MonoBehaviour
{
  private bool _isActive;
  private float _timer;
  private bool _isVisible;

  private void Start()
  {
    _isVisible = true;
    _isActive = true;
  }

  public void Show()
  {
    _isActive = true;
    StartCoroutine(FadeIn());
  }

  public void Hide()
  {
    _isActive = false;
    StartCoroutine(FadeOut());
  }

  private void Update()
  {
    if (!_isActive)
      return;

    // A visible phase lasts about three seconds, because the timer gains only a third of
    // deltaTime, and a hidden phase lasts about one second.
    if (_isVisible)
      _timer += Time.deltaTime / 3;
    else
      _timer += Time.deltaTime;

    if (_timer > 1)
    {
      if (_isVisible)
        StartCoroutine(FadeOut());
      else
        StartCoroutine(FadeIn());

      _isVisible = !_isVisible;
      _timer = 0;
    }
  }

  private IEnumerator FadeOut()
  {
    var scale = transform.localScale;
    while (scale.x > 0)
    {
      // At 5 units per second, the full 0.75 range takes about 0.15 seconds.
      scale.x -= (Time.deltaTime * 5);

      if (scale.x < 0)
        scale.x = 0;

      transform.localScale = scale;
      yield return null;
    }

    transform.localScale = scale;
  }

  private IEnumerator FadeIn()
  {
    var scale = transform.localScale;
    while (scale.x < 0.75f)
    {
      scale.x += (Time.deltaTime * 5);

      if (scale.x > .75f)
        scale.x = .75f;

      transform.localScale = scale;
      yield return null;
    }

    transform.localScale = scale;
  }
}
