/// <summary>
/// How brightly a crystal's design is drawn. None is the plain design of a discovered crystal.
/// </summary>
public enum ShineLevel
{
    None,
    Dark,
    Low,
    Medium,
    Bright
}
