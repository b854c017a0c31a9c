/*
 * Checks the rules that the features rest on, in two ways. CrystalRuleTests builds crystals by
 * hand and wires their four neighbour links itself, with no engine running, to test discovery,
 * shine, chain resolving, isolation and combo counting. GridRuleTests runs the game through
 * GameTest to test the combo formula and the reach of each bonus on real boards.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the features rest on, by part.
/// </summary>
public class CrystalRuleTests
{
  [Fact]
  public void OnlyAGapInsideTheBoardDiscoversACrystal()
  {
    // A corner crystal with both of its inner neighbours present stays undiscovered at medium
    // shine. The links that point off the board, up and left, are null, yet they don't count as
    // gaps.
    var corner = new Crystal(1, 0, 0, Bonus.None, 1);
    var right = new Crystal(1, 1, 0, Bonus.None, 2);
    var below = new Crystal(1, 0, 1, Bonus.None, 3);
    corner.RightNeighbour = right;
    corner.BottomNeighbour = below;
    corner.UpdateDiscovery();
    Assert.False(corner.IsDiscovered);
    Assert.Equal(ShineLevel.Medium, corner.ShineLevel);

    // The far corner, a bomb of another type, is also undiscovered with both of its inner
    // neighbours present, but its shine is low.
    var farCorner = new Crystal(2, 8, 13, Bonus.Bomb, 4) { UpNeighbour = right, LeftNeighbour = below };
    farCorner.UpdateDiscovery();
    Assert.False(farCorner.IsDiscovered);
    Assert.Equal(ShineLevel.Low, farCorner.ShineLevel);

    // Removing one inner neighbour leaves a gap inside the board, which discovers the corner and
    // takes away its shine.
    corner.BottomNeighbour = null;
    corner.UpdateDiscovery();
    Assert.True(corner.IsDiscovered);
    Assert.Equal(ShineLevel.None, corner.ShineLevel);
  }

  [Fact]
  public void ResolveNeighboursFollowsAChainOfItsOwnTypeOnce()
  {
    // The links are set on both sides by hand. Crystals first, second and third are type 1, other
    // is type 2, and beyond is type 1 but lies past other.
    var first = new Crystal(1, 0, 0, Bonus.None, 1);
    var second = new Crystal(1, 1, 0, Bonus.None, 2) { LeftNeighbour = first };
    var third = new Crystal(1, 1, 1, Bonus.None, 3) { UpNeighbour = second };
    var other = new Crystal(2, 2, 0, Bonus.None, 4) { LeftNeighbour = second };
    var beyond = new Crystal(1, 3, 0, Bonus.None, 5) { LeftNeighbour = other };
    first.RightNeighbour = second;
    second.BottomNeighbour = third;
    second.RightNeighbour = other;
    other.RightNeighbour = beyond;

    // Resolving from first follows type 1 through second and third and stops at other, so beyond
    // is never reached; first itself isn't in the result. A second call from second returns
    // nothing because that chain is already resolved.
    Assert.Equal(new[] { second, third }, first.ResolveNeighbours().OrderBy(c => c.DesignIndex));
    Assert.Empty(second.ResolveNeighbours());
    Assert.False(other.IsResolved || beyond.IsResolved);
  }

  [Fact]
  public void IsolateCutsTheLinksOnBothSides()
  {
    var middle = new Crystal(1, 4, 4, Bonus.None, 1);
    // Each neighbour links back to middle, so Isolate must clear middle's four links and also each
    // neighbour's link that points back to it.
    var up = middle.UpNeighbour = new Crystal(1, 4, 3, Bonus.None, 2) { BottomNeighbour = middle };
    var bottom = middle.BottomNeighbour = new Crystal(1, 4, 5, Bonus.None, 3) { UpNeighbour = middle };
    var left = middle.LeftNeighbour = new Crystal(1, 3, 4, Bonus.None, 4) { RightNeighbour = middle };
    var right = middle.RightNeighbour = new Crystal(1, 5, 4, Bonus.None, 5) { LeftNeighbour = middle };

    middle.Isolate();

    Assert.True(middle.UpNeighbour == null && middle.BottomNeighbour == null && middle.LeftNeighbour == null && middle.RightNeighbour == null);
    Assert.True(up.BottomNeighbour == null && bottom.UpNeighbour == null && left.RightNeighbour == null && right.LeftNeighbour == null);
  }

  [Fact]
  public void ResolveConfigurationCountsEveryWaveAndMultipliesByTheWaves()
  {
    var conf = new ResolveConfiguration();
    conf.ResolvedCrystals.AddRange(Enumerable.Range(0, 4).Select(i => new Crystal(1, i, 0, Bonus.None, 1)));
    // A single wave of 4 crystals gives a multiplier of 1.
    Assert.Equal(1, conf.ComboMultiplier);

    foreach (var count in new[] { 3, 2 })
    {
      var wave = new ResolveConfiguration();
      wave.ResolvedCrystals.AddRange(Enumerable.Range(0, count).Select(i => new Crystal(2, i, 1, Bonus.None, 1)));
      conf.ResolvedByBonus.Add(wave);
    }

    // With bonus waves of 3 and 2 added, the total is 4 + 3 + 2 = 9 and the multiplier is 2.
    Assert.Equal(9, conf.TotalResolved);
    Assert.Equal(2, conf.ComboMultiplier);
  }
}

public class GridRuleTests : GameTest
{
  [Theory]
  [InlineData(4, 3, 60)]
  [InlineData(4, 3, 144)]
  [InlineData(3, 0, 60)]
  public void TheComboGrowsWithCountAndDifficultyOrFallsBack(int difficulty, int joinedCount, int frameRate)
  {
    // With no crystal joined, at most two are resolved, and a truncated factor of 0 makes the
    // combo fall back to count x difficulty.
    var (grid, clicked) = LevelWith((g, c) => c.IsDiscovered && Discovered(g, c.Type).All(d => d.Bonus == Bonus.None) && Discovered(g, c.Type).Count <= 2 + joinedCount);
    var resolved = Discovered(grid, clicked.Type);
    Cut(resolved);

    // Each joined crystal is cut off and then linked above the previous one, starting from the
    // clicked crystal. The move therefore resolves the discovered crystals plus joinedCount more.
    var link = clicked;
    foreach (var joined in grid.Crystals.Where(c => !c.IsDiscovered && c.Type == clicked.Type && c.Bonus == Bonus.None).Take(joinedCount).ToList())
    {
      joined.Isolate();
      link.UpNeighbour = joined;
      link = joined;
      resolved.Add(joined);
    }

    grid.Difficulty = difficulty;
    // The rows at 60 and 144 frames per second expect the same combo, so the result must not
    // depend on the frame rate.
    Engine.FrameRate = frameRate;
    Click(clicked);

    var n = resolved.Count;
    // The formula branches on joinedCount, and each branch's factor matches the difficulty paired
    // with it in the data rows, so a new row needs its own expectation. For n = 5 with three
    // joined, the combo is 5 x 1 x 5 = 25; for n = 2 with none joined, it is 6. The score equals
    // the combo because play starts from zero.
    var combo = joinedCount == 0 ? n * 3 : n * (n / 3) * 5;
    Assert.Equal(combo, grid.LastCombo);
    Assert.Equal(combo.ToString(), Label("Combo").text);
    Assert.Equal(combo.ToString(), Label("Score").text);
  }

  [Theory]
  [InlineData(Bonus.Bomb, "BonusExplosion")]
  [InlineData(Bonus.Horizontal, "LeftLightning RightLightning")]
  [InlineData(Bonus.Vertical, "BottomLightning TopLightning")]
  [InlineData(Bonus.Cross, "BottomLightning LeftLightning RightLightning TopLightning")]
  [InlineData(Bonus.Radar, "RevealLightning")]
  [InlineData(Bonus.ExtraLife, "LifeLightning")]
  public void EachBonusFiresOnItsCellsUpToTheBoardsEdge(Bonus bonus, string effects)
  {
    // The bonus must sit on the board's edge, and other bonus crystals must exist without any of
    // them in its reach. The move then fires this bonus alone, and the edge cuts its reach short.
    var (grid, fired) = LevelWith((g, c) => c.Bonus == bonus && IsEdge(c)
      && Discovered(g, c.Type).All(d => d.Bonus == Bonus.None)
      && g.Crystals.Count(o => o.Bonus != Bonus.None) > 1
      && !g.Crystals.Any(o => o != c && o.Bonus != Bonus.None && IsHit(c, o)));
    var resolved = Discovered(grid, fired.Type).Append(fired).ToList();
    Cut(resolved);
    var before = grid.Crystals.ToList();
    // The board is copied before the click, and the cells the bonus hits are worked out from that
    // copy.
    var hit = before.Where(c => IsHit(fired, c)).ToList();

    Engine.Click(Design(fired));
    Engine.Run(0.6f);
    // By 0.6 s, the effect names, with (Clone) removed, the plain explosion left out and the rest
    // sorted, must match the data row.
    Assert.Equal(effects, string.Join(" ", grid.ExplosionHub.GetComponentsInChildren<ParticleSystem>().Select(p => p.name.Replace("(Clone)", "")).Where(n => n != "Explosion").OrderBy(n => n)));

    Engine.Run(2);
    // The removed crystals must be exactly the resolved ones plus the hit ones. Both sides are
    // sorted by X x 14 + Y, which is unique on a board of 14 rows; cell 2,5 gives 33.
    Assert.Equal(resolved.Union(hit).OrderBy(c => c.X * 14 + c.Y), before.Except(grid.Crystals).OrderBy(c => c.X * 14 + c.Y));
    // An extra life bonus leaves the moves at 8, while every other bonus ends at 7.
    Assert.Equal(bonus == Bonus.ExtraLife ? "8" : "7", Label("MovesLeft").text);
    if (bonus == Bonus.Radar)
      Assert.All(grid.Crystals.Where(c => !c.IsDiscovered), c => Assert.Equal(ShineLevel.Medium, c.ShineLevel));
  }

  /// <summary>
  /// Bomb: 5 x 5 less its corners; Horizontal: its row; Vertical: its column; Cross: both.
  /// </summary>
  private static bool IsHit(Crystal bonus, Crystal crystal)
  {
    var dx = Math.Abs(crystal.X - bonus.X);
    var dy = Math.Abs(crystal.Y - bonus.Y);
    // For a bomb, dx + dy < 4 drops the four corners where dx = dy = 2, so an offset of 2,1 is hit
    // and 2,2 isn't. Radar and extra life fall through to false and hit no cells.
    return bonus.Bonus == Bonus.Bomb ? dx <= 2 && dy <= 2 && dx + dy < 4
      : bonus.Bonus == Bonus.Horizontal ? dy == 0
      : bonus.Bonus == Bonus.Vertical ? dx == 0
      : bonus.Bonus == Bonus.Cross && (dx == 0 || dy == 0);
  }

  [Fact]
  public void SettingsAreOnAndAdRemovalNotBoughtWhenNothingIsSaved()
  {
    // With an empty prefs file, every option reads as on and ad removal as not bought.
    Assert.True(GlobalGameManager.IsMusicOn && GlobalGameManager.IsSfxOn && GlobalGameManager.IsGoogleOn);
    Assert.False(GlobalGameManager.IsNoAdPurchased);
  }
}
