using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the program afresh with a PlayerPrefs file of its own and the console captured.
/// </summary>
public abstract class GameTest : IDisposable
{
  protected readonly StringWriter Output = new StringWriter();
  private readonly TextWriter _console = Console.Out;
  private readonly string _prefs = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".prefs");

  protected GameTest()
  {
    Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", _prefs);
    Console.SetOut(Output);
  }

  public void Dispose()
  {
    Console.SetOut(_console);
    File.Delete(_prefs);
  }

  protected static string Scene => SceneManager.GetActiveScene().name;

  protected static T Find<T>() where T : Object => Object.FindObjectOfType<T>();

  protected static Text Label(string name) => Object.FindObjectsOfType<Text>().Single(t => t.name == name);

  protected static GameObject Design(Crystal crystal) => Object.FindObjectsOfType<CrystalBehaviour>().Single(c => c.Model == crystal).gameObject;

  /// <summary>
  /// A click on the crystal, then the frames of the given time.
  /// </summary>
  protected static void Click(Crystal crystal, float seconds = 3)
  {
    Engine.Click(Design(crystal));
    Engine.Run(seconds);
  }

  /// <summary>
  /// The first of a bounded run of new boards on which the case is found: the placement of bonuses
  /// is the one thing of a board that can't be set up through its links.
  /// </summary>
  protected static (GridManager, Crystal) LevelWith(Func<GridManager, Crystal, bool> wanted)
  {
    for (var i = 0; i < 2000; i++)
    {
      Scenes.Start("GameScene");
      Engine.Step();
      var grid = Find<GridManager>();
      var found = grid.Crystals.FirstOrDefault(c => wanted(grid, c));
      if (found != null)
        return (grid, found);
    }

    throw new InvalidOperationException("No board held the case.");
  }

  /// <summary>
  /// The discovered crystals that a move on this type resolves, besides those joined to them.
  /// </summary>
  protected static List<Crystal> Discovered(GridManager grid, int type) => grid.Crystals.Where(c => c.IsDiscovered && c.Type == type).ToList();

  /// <summary>
  /// Cuts the crystals off from their neighbours, so that a move resolves each alone, and discovers
  /// them.
  /// </summary>
  protected static void Cut(IEnumerable<Crystal> crystals)
  {
    foreach (var crystal in crystals.ToList())
    {
      crystal.Isolate();
      crystal.UpdateDiscovery();
    }
  }

  protected static bool IsEdge(Crystal crystal) => crystal.X == 0 || crystal.X == 8 || crystal.Y == 0 || crystal.Y == 13;

  /// <summary>
  /// Plays moves until the level ends, the level's count of resolved crystals set before each move.
  /// Each move resolves the discovered crystals of the type that has the fewest of them, cut off
  /// from the rest, so that the board lasts.
  /// </summary>
  protected static void PlayOut(GridManager grid, int resolvedCrystals)
  {
    while (!grid.IsGameOver)
    {
      var fewest = grid.Crystals.Where(c => c.IsDiscovered).GroupBy(c => c.Type).OrderBy(t => t.Any(c => c.Bonus != Bonus.None)).ThenBy(t => t.Count()).First();
      Cut(fewest);
      grid.ResolvedCrystals = resolvedCrystals;
      Click(fewest.First(), 1);
    }
  }
}
