// Stand-in for the post-processing effects of the renderer: the profile's data only, as the game's
// scripts set it. Nothing is rendered.
namespace UnityEngine.PostProcessing
{
  public class PostProcessingProfile : Object
  {
    public BloomModel bloom = new BloomModel();
    public ColorGradingModel colorGrading = new ColorGradingModel();
  }

  public class BloomModel
  {
    public bool enabled;
    public Settings settings;

    public struct Settings
    {
      public BloomSettings bloom;
    }

    public struct BloomSettings
    {
      public float intensity;
    }
  }

  public class ColorGradingModel
  {
    public bool enabled;
    public Settings settings;

    public struct Settings
    {
      public BasicSettings basic;
    }

    public struct BasicSettings
    {
      public float postExposure;
    }
  }
}
