/// <summary>
/// The bonus a crystal carries. GridManager draws 1..6 and casts them to this type.
/// </summary>
public enum Bonus
{
    None,
    ExtraLife,
    Bomb,
    Cross,
    Horizontal,
    Vertical,
    Radar
}
