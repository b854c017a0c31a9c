/*
 * Makes bloom flicker. Every fifth of a second it picks a random target intensity between MinBloom
 * and MaxBloom in 0.1 steps, and each frame it eases the profile's bloom intensity toward that
 * target.
 */
using UnityEngine;
using System;

public class BloomFlickering : MonoBehaviour
{
  public UnityEngine.PostProcessing.PostProcessingProfile PostProcessStack;
  public float MinBloom = 15f;
  public float MaxBloom = 45f;
  private readonly System.Random _random = new System.Random();

  private float _nextIntensity;
  private float _timer;
  private UnityEngine.PostProcessing.BloomModel.Settings _bloomEffect;

  private void Start()
  {
    _bloomEffect = PostProcessStack.bloom.settings;
  }

	private void Update ()
	{
	  if (_timer < 1f)
	  {
	    _timer += Time.deltaTime * 5;

	    if (_timer > 1)
	      _timer = 1;
	  }
	  else
	  {
	    // Next excludes its upper bound, hence the +1. With the defaults, 150 to 450 inclusive
	    // gives 15.0 to 45.0.
	    _nextIntensity = _random.Next((int)(MinBloom * 10), (int)(MaxBloom * 10) + 1) / 10f;
	    _timer = 0;
	  }

    // This weighted average (i + target*dt)/(1 + dt) moves the intensity dt/(1+dt) of the way to
    // the target each frame.
    _bloomEffect.bloom.intensity = (_bloomEffect.bloom.intensity + _nextIntensity * Time.deltaTime)/(1 + 1 * Time.deltaTime);

	  // Writing the settings back to the profile applies the new intensity.
	  PostProcessStack.bloom.settings = _bloomEffect;
  }
}
