/*
 * Drives a crystal's visuals from its Crystal model. On start it finds the child particle system
 * named Sparkles and the first child tagged Bonus, and each frame it starts the sparkles once the
 * model is discovered. FadeIn and FadeOut move the sprite's alpha toward a target opacity in a
 * coroutine and show or hide the bonus Animate. A left click on a discovered crystal calls the
 * model's TagToHandle.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class CrystalBehaviour : MonoBehaviour
{
  private ParticleSystem _particleSystem;

  private GameObject _bonusTag;
  private Animate _bonusAnimation;

  public Crystal Model { get; set; }

  private void Start()
  {
    _particleSystem = GetComponentsInChildren<ParticleSystem>().FirstOrDefault(p => p.name == "Sparkles");
    // A child named Sparkles must exist; otherwise FirstOrDefault yields null and Stop throws.
    _particleSystem.Stop();

    foreach (Transform child in transform)
    {
      if (child.tag == "Bonus")
      {
        _bonusTag = child.gameObject;
        _bonusAnimation = child.GetComponent<Animate>();
        // Only the first Bonus child is used; without one, the animation stays null and the fades
        // skip it.
        break;
      }
    }
  }

  private void Update()
  {
    if (Model.IsDiscovered && !_particleSystem.isPlaying)
      _particleSystem.Play();
  }

  public void FadeIn(float opacity, float speed = 20f)
  {
    StartCoroutine(FadeIn(GetComponent<SpriteRenderer>(), opacity, speed));

    if (_bonusAnimation != null)
      _bonusAnimation.Show();
  }

  public void FadeOut(float opacity, float speed = 20f)
  {
    StartCoroutine(FadeOut(GetComponent<SpriteRenderer>(), opacity, speed));

    if (_bonusAnimation != null)
      _bonusAnimation.Hide();
  }

  private IEnumerator FadeOut(SpriteRenderer sprite, float opacity, float speed)
  {
    var color = sprite.color;
    while (color.a > opacity)
    {
      // At the default speed of 20 per second, alpha goes from 1 to 0.3 in about 0.035 seconds,
      // roughly two frames at 60 fps.
      color.a -= speed * Time.deltaTime;

      if (color.a < opacity)
        color.a = opacity;

      sprite.color = color;
      yield return null;
    }

    sprite.color = color;
  }

  private IEnumerator FadeIn(SpriteRenderer sprite, float opacity, float speed)
  {
    var color = sprite.color;
    while (color.a < opacity)
    {
      color.a += speed * Time.deltaTime;

      if (color.a > opacity)
        color.a = opacity;

      sprite.color = color;
      yield return null;
    }

    sprite.color = color;
  }

  private void OnMouseOver()
  {
    // OnMouseOver runs every frame the pointer is over the collider, so this check catches only
    // the frame the button goes down.
    if (!Input.GetMouseButtonDown(0))
      return;

    if (!Model.IsDiscovered)
      return;

    Model.TagToHandle();
  }
}
