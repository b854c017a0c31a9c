/// <summary>
/// The steps of one move, in the order GridManager.Update walks them with += 1 and -= 1.
/// </summary>
public enum UpdateStep
{
    Resolving,
    DesignUpdating,
    ResolvedAnimating,
    BonusAnimating,
    Destroying,
    Validating,
    Restarting
}
