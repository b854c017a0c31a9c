/*
 * Groups the crystals cleared in one resolve, the nested resolves triggered by bonuses, and the
 * bonuses involved.
 */
using System.Collections.Generic;
using System.Linq;

public class ResolveConfiguration
{
    public ResolveConfiguration()
    {
        ResolvedCrystals = new List<Crystal>();
        ResolvedByBonus = new List<ResolveConfiguration>(0);
        ResolvedBonus = new List<BonusConfiguration>(0);
    }

    public List<Crystal> ResolvedCrystals { get; private set; }
    public List<ResolveConfiguration> ResolvedByBonus { get; private set; }
    public List<BonusConfiguration> ResolvedBonus { get; set; }

    public int TotalResolved => ResolvedCrystals.Count + ResolvedByBonus.Sum(b => b.ResolvedCrystals.Count);

    /// <summary>
    /// With no nested resolves the multiplier is 1, and three nested resolves give 3.
    /// </summary>
    public int ComboMultiplier => ResolvedByBonus.Count == 0 ? 1 : ResolvedByBonus.Count;
}
