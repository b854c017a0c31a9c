/*
 * On start, plays the persistent object's AudioSource if music is on and it isn't already playing,
 * and stops it otherwise.
 */
using UnityEngine;

internal class MusicInitializer : MonoBehaviour
{
    private static bool _isSet;

    private void Start()
    {
        var persistentMusic = PersistantObject.Instance.GetComponent<AudioSource>();

        if (GlobalGameManager.IsMusicOn)
        {
            if (!persistentMusic.isPlaying) persistentMusic.Play();
        }
        else
        {
            persistentMusic.Stop();
        }
    }
}
