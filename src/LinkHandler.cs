/*
 * Opens the given URL through Application.OpenURL when GoToUrl is called.
 */
using UnityEngine;

public class LinkHandler : MonoBehaviour
{
    public void GoToUrl(string url)
    {
        Application.OpenURL(url);
    }
}
