/// <summary>
/// Holds a grid position, X and Y, paired with a Bonus value.
/// </summary>
public class BonusConfiguration
{
    public BonusConfiguration(int x, int y, Bonus bonus)
    {
        this.X = x;
        this.Y = y;
        this.Bonus = bonus;
    }

    public int X { get; set; }

    public int Y { get; set; }

    public Bonus Bonus { get; set; }
}
