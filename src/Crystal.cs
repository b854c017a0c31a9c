/*
 * Models one cell in a grid of typed crystals, each linked to up to four neighbours, and tracks
 * its shine, discovery and resolution. ResolveNeighbours follows the links to gather every
 * connected crystal of the same Type. Isolate cuts a crystal's links both ways, and a missing
 * in-bounds link makes a crystal discovered in UpdateDiscovery. The flags are only ever set to
 * true here.
 */
using System.Collections.Generic;

public class Crystal
{
    #region Attributes

    /// <summary>
    /// These are the bounds UpdateDiscovery uses: ColCount limits Y and RowCount limits X.
    /// </summary>
    private const int ColCount = 14;
    private const int RowCount = 9;

    #endregion

    #region Constructors

    public Crystal(int type, int x, int y, Bonus bonus, int designIndex)
    {
        Type = type;
        X = x;
        Y = y;
        Bonus = bonus;
        DefaultShine = bonus == Bonus.None ? ShineLevel.Medium : ShineLevel.Low;
        DesignIndex = designIndex;
    }

    #endregion

    #region Properties

    public int Type { get; }
    public int X { get; }
    public int Y { get; }
    public int DesignIndex { get; private set; }

    public ShineLevel DefaultShine { get; private set; }
    public ShineLevel ShineLevel { get; private set; }

    public Bonus Bonus { get; }

    public bool IsResolved { get; private set; }
    public bool IsDiscovered { get; private set; }
    public bool IsToHandle { get; private set; }

    public Crystal UpNeighbour { get; set; }
    public Crystal BottomNeighbour { get; set; }
    public Crystal RightNeighbour { get; set; }
    public Crystal LeftNeighbour { get; set; }

    #endregion

    #region Controller methods

    /// <summary>
    /// Sets the shine that shows now, which the next UpdateDiscovery call overwrites.
    /// </summary>
    internal void ForceShine(ShineLevel shineLevel)
    {
        ShineLevel = shineLevel;
    }

    /// <summary>
    /// Changes only the fallback shine, which appears once UpdateDiscovery runs on a crystal that
    /// is still undiscovered.
    /// </summary>
    internal void UpdateShine(ShineLevel shineLevel)
    {
        DefaultShine = shineLevel;
    }

    internal void TagToHandle()
    {
        IsToHandle = true;
    }

    /// <summary>
    /// A null link on a side where the grid continues means that neighbour was removed, so the
    /// crystal counts as discovered. A cell on the edge, for example Y = 0, skips that side's
    /// check. Nothing here sets discovery back to false.
    /// </summary>
    internal void UpdateDiscovery()
    {
        if (Y > 0 && UpNeighbour == null) IsDiscovered = true;
        if (Y < ColCount - 1 && BottomNeighbour == null) IsDiscovered = true;
        if (X > 0 && LeftNeighbour == null) IsDiscovered = true;
        if (X < RowCount - 1 && RightNeighbour == null) IsDiscovered = true;

        ShineLevel = IsDiscovered ? ShineLevel.None : DefaultShine;
    }

    internal void UpdateNeighboursDiscovery()
    {
        if (!IsDiscovered)
            return;

        if (UpNeighbour != null && !UpNeighbour.IsDiscovered) UpNeighbour.ShineLevel = ShineLevel.Medium;
        if (BottomNeighbour != null && !BottomNeighbour.IsDiscovered) BottomNeighbour.ShineLevel = ShineLevel.Medium;
        if (LeftNeighbour != null && !LeftNeighbour.IsDiscovered) LeftNeighbour.ShineLevel = ShineLevel.Medium;
        if (RightNeighbour != null && !RightNeighbour.IsDiscovered) RightNeighbour.ShineLevel = ShineLevel.Medium;
    }

    internal List<Crystal> ResolveNeighbours()
    {
        var neighbours = new List<Crystal>();

        // Marking this crystal first stops a neighbour's recursive call from adding it back.
        IsResolved = true;

        if (UpNeighbour != null && !UpNeighbour.IsResolved && UpNeighbour.Type == Type)
        {
            neighbours.Add(UpNeighbour);
            UpNeighbour.IsResolved = true;
        }

        if (BottomNeighbour != null && !BottomNeighbour.IsResolved && BottomNeighbour.Type == Type)
        {
            neighbours.Add(BottomNeighbour);
            BottomNeighbour.IsResolved = true;
        }

        if (LeftNeighbour != null && !LeftNeighbour.IsResolved && LeftNeighbour.Type == Type)
        {
            neighbours.Add(LeftNeighbour);
            LeftNeighbour.IsResolved = true;
        }

        if (RightNeighbour != null && !RightNeighbour.IsResolved && RightNeighbour.Type == Type)
        {
            neighbours.Add(RightNeighbour);
            RightNeighbour.IsResolved = true;
        }

        // Only the direct matches below the starting count are recursed. Items that AddRange
        // appends lie past i and are not visited again. For crystals A-B-C in a line with one
        // Type, A gets [B, C] and never itself.
        for (var i = neighbours.Count - 1; i >= 0; i--) neighbours.AddRange(neighbours[i].ResolveNeighbours());

        return neighbours;
    }

    internal void Handle()
    {
        IsResolved = true;
    }

    /// <summary>
    /// The back-links are cleared too, so the former neighbours see a null link in UpdateDiscovery.
    /// </summary>
    internal void Isolate()
    {
        if (UpNeighbour != null) UpNeighbour.BottomNeighbour = null;
        UpNeighbour = null;

        if (BottomNeighbour != null) BottomNeighbour.UpNeighbour = null;
        BottomNeighbour = null;

        if (LeftNeighbour != null) LeftNeighbour.RightNeighbour = null;
        LeftNeighbour = null;

        if (RightNeighbour != null) RightNeighbour.LeftNeighbour = null;
        RightNeighbour = null;
    }

    #endregion
}
