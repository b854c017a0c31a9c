/*
 * Binds three option toggles to the GlobalGameManager settings. Start copies the stored values
 * into the toggles, and each toggle method writes its toggle back. Changing the music setting also
 * plays or stops the persistent AudioSource.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsHandler : MonoBehaviour
{
    public Toggle MusicToggle;
    public Toggle SfxToggle;
    public Toggle GoogleToggle;

    // Use this for initialization
    private void Start()
    {
        MusicToggle.isOn = GlobalGameManager.IsMusicOn;
        SfxToggle.isOn = GlobalGameManager.IsSfxOn;
        GoogleToggle.isOn = GlobalGameManager.IsGoogleOn;
    }

    public void ToggleMusic()
    {
        var change = true;

        // When the setting already matches, the audio is left alone, because Play on an
        // AudioSource that is playing restarts it.
        if (GlobalGameManager.IsMusicOn == MusicToggle.isOn)
            change = false;

        GlobalGameManager.IsMusicOn = MusicToggle.isOn;

        if (!change)
            return;

        var persistentMusic = PersistantObject.Instance.GetComponent<AudioSource>();
        if (GlobalGameManager.IsMusicOn)
            persistentMusic.Play();
        else
            persistentMusic.Stop();
    }

    public void ToggleSfx()
    {
        GlobalGameManager.IsSfxOn = SfxToggle.isOn;
    }

    public void ToggleGoogle()
    {
        GlobalGameManager.IsGoogleOn = GoogleToggle.isOn;
    }
}
