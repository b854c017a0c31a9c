using UnityEngine;

/// <summary>
/// This component adds no behaviour; both lifecycle methods are empty.
/// </summary>
public class Construct : MonoBehaviour
{
    // Use this for initialization
    private void Start()
    {
    }

    // Update is called once per frame
    private void Update()
    {
    }
}
