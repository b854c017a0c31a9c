// Stand-in for the Unity engine's UI: the values that the game's scripts set and read. Nothing is drawn.
namespace UnityEngine.UI
{
  public class Graphic : MonoBehaviour
  {
    public Color color = new Color(1, 1, 1);

    public Transform rectTransform => transform;
  }

  public class Text : Graphic
  {
    public string text = "";
  }

  public class Image : Graphic
  {
  }

  public class RawImage : Graphic
  {
  }

  public class Selectable : MonoBehaviour
  {
    public bool interactable = true;
  }

  public class Button : Selectable
  {
  }

  public class Toggle : Selectable
  {
    public bool isOn;
  }
}
