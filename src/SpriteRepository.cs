using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The crystal designs, one sprite per type, shine level and design index, each loaded once from
/// Resources/Crystals, such as "Crystals/3_Medium_12".
/// </summary>
public static class SpriteRepository
{
    private static readonly Dictionary<string, Sprite> Designs = new Dictionary<string, Sprite>();

    /// <summary>
    /// Returns null where there is no such sprite.
    /// </summary>
    public static Sprite RetrieveDesign(int type, ShineLevel shineLevel, int designIndex)
    {
        var path = string.Format("Crystals/{0}_{1}_{2}", type, shineLevel, designIndex);

        Sprite design;
        if (!Designs.TryGetValue(path, out design))
        {
            design = Resources.Load<Sprite>(path);
            Designs[path] = design;
        }

        return design;
    }
}
