/*
 * Keeps one instance alive across scene loads: the first to wake becomes Instance, and any later
 * copy destroys its GameObject.
 */
using UnityEngine;

public class PersistantObject : MonoBehaviour
{
    private static PersistantObject _instance;

    public static PersistantObject Instance => _instance;

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
    }
}
