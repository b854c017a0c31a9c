/*
 * Drives the whole game through the engine's frame loop. Each test starts scenes, clicks crystal
 * designs or presses keys, runs frames for a set time, and then checks scenes, labels, components
 * and the console output that GameTest captures. Boards are random, so tests that play a level
 * draw boards with LevelWith until one holds the needed case. They then relink crystals with Cut
 * and Isolate so that a move resolves a known set. Static state such as lives, score and saved
 * options carries across scenes within a test, so the steps in a test must keep their order.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// One test a feature of the game, played through the scenes that the example builds.
/// </summary>
public class FeatureTests : GameTest
{
  [Fact]
  public void PlayShowsTheLoadingScreenThenANewBoard()
  {
    Scenes.Start();
    Find<SceneLoader>().LoadScene("LoadingScene");
    // Two frames at sixty per second are enough to make the loading scene active while its label
    // still shows the text it has before any progress.
    Engine.Run(2 / 60f);
    Assert.Equal("LoadingScene", Scene);
    Assert.Equal("Loading...", Label("Progress").text);

    Engine.Run(0.5f);
    // Half a second in, the label holds a percentage from 1% to 99%: the pattern rules out 0%,
    // 100% and a leading zero.
    Assert.Matches("^[1-9][0-9]%$", Label("Progress").text);

    Engine.Run(1);
    var grid = Find<GridManager>();
    Assert.Equal("GameScene", Scene);
    Assert.True(grid.PostProcessStack.colorGrading.enabled);
    // The four discovered cells are the up, down, left and right neighbours of cell 4,7. The pairs
    // are sorted as strings, so the check doesn't depend on the order of the board's list.
    Assert.Equal(125, grid.Crystals.Count);
    Assert.Equal(new[] { "3,7", "4,6", "4,8", "5,7" }, grid.Crystals.Where(c => c.IsDiscovered).Select(c => c.X + "," + c.Y).OrderBy(c => c));
    Assert.Equal("Level 1", Label("Level").text);
    Assert.Equal("8", Label("MovesLeft").text);

    Engine.Run(1);
    // One second later, the colour grading that was on when the board appeared is off again.
    Assert.False(grid.PostProcessStack.colorGrading.enabled);
  }

  [Fact]
  public void AMoveResolvesTheDiscoveredCrystalsOfItsTypeAndThoseJoinedToThem()
  {
    // The clicked crystal must be discovered, and every discovered crystal of its type must be
    // plain, so that no bonus fires during this move.
    var (grid, clicked) = LevelWith((g, c) => c.IsDiscovered && Discovered(g, c.Type).All(d => d.Bonus == Bonus.None));
    var resolved = Discovered(grid, clicked.Type);
    // The discovered crystals of the type are cut off, and one undiscovered crystal of that type
    // is linked above the clicked one. The move must then resolve exactly these n crystals. The
    // joined crystal's former neighbours are kept so the test can check that its removal discovers
    // them.
    Cut(resolved);
    var joined = grid.Crystals.First(c => !c.IsDiscovered && c.Type == clicked.Type && c.Bonus == Bonus.None);
    var besideJoined = new[] { joined.UpNeighbour, joined.BottomNeighbour, joined.LeftNeighbour, joined.RightNeighbour }.Where(c => c != null).ToList();
    joined.Isolate();
    clicked.UpNeighbour = joined;
    resolved.Add(joined);

    // A click on an undiscovered crystal is not a move: the board keeps all 125 crystals.
    Click(grid.Crystals.First(c => !c.IsDiscovered));
    Assert.Equal(125, grid.Crystals.Count);

    // After only 0.1 s, the resolved crystals shine brightly and every other design is dimmed
    // below full alpha.
    Click(clicked, 0.1f);
    Assert.All(resolved, c => Assert.Equal(ShineLevel.Bright, c.ShineLevel));
    Assert.All(grid.Crystals.Except(resolved), c => Assert.True(Design(c).GetComponent<SpriteRenderer>().color.a < 1));
    Engine.Run(0.5f);
    // By 0.6 s, the explosion hub holds one explosion for each resolved crystal.
    Assert.Equal(resolved.Count, grid.ExplosionHub.transform.childCount);

    Engine.Run(2);
    var n = resolved.Count;
    Assert.Equal(125 - n, grid.Crystals.Count);
    Assert.Equal(125 - n, Object.FindObjectsOfType<CrystalBehaviour>().Length);
    Assert.Empty(grid.Crystals.Intersect(resolved));
    Assert.All(besideJoined.Except(resolved), c => Assert.True(c.IsDiscovered));
    Assert.All(grid.Crystals, c => Assert.Equal(1, Design(c).GetComponent<SpriteRenderer>().color.a));
    // With integer division, the expected score is n x 3 for fewer than three crystals, and
    // otherwise n x (n / 3) x 3. For n = 5 that gives 5 x 1 x 3 = 15; for n = 7 it gives 7 x 2 x 3
    // = 42.
    Assert.Equal((n < 3 ? n * 3 : n * (n / 3) * 3).ToString(), Label("Score").text);
    Assert.Equal("7", Label("MovesLeft").text);
    // Crystals left counts down from 80 by n, and moves left goes from 8 to 7.
    Assert.Equal((80 - n).ToString(), Label("CrystalsLeft").text);
  }

  [Fact]
  public void BonusesChainInWavesHalfASecondApart()
  {
    // A second bonus crystal in the horizontal's row makes the firing set off a second wave. The
    // plain discovered crystals of its type ensure that only the horizontal fires first.
    var (grid, horizontal) = LevelWith((g, c) => c.Bonus == Bonus.Horizontal
      && g.Crystals.Any(o => o.Y == c.Y && o != c && o.Bonus != Bonus.None)
      && Discovered(g, c.Type).All(d => d.Bonus == Bonus.None));
    var second = grid.Crystals.First(c => c.Y == horizontal.Y && c != horizontal && c.Bonus != Bonus.None);
    Cut(Discovered(grid, horizontal.Type).Append(horizontal));

    // Engine.Click is used rather than Click, so that the frames below can be stepped one at a
    // time.
    Engine.Click(Design(horizontal));
    var waves = new System.Collections.Generic.List<(int Frame, string[] Effects)>();
    var seen = 0;
    // Over 120 frames, each frame lists the effect names other than the plain explosion. Whenever
    // the count rises above the previous frame's count, the new names are recorded as a wave
    // stamped with that frame.
    for (var frame = 0; frame < 120; frame++)
    {
      Engine.Step();
      var effects = grid.ExplosionHub.GetComponentsInChildren<ParticleSystem>().Select(p => p.name).Where(n => n != "Explosion(Clone)").ToArray();
      if (effects.Length > seen)
        waves.Add((frame, effects.Skip(seen).OrderBy(n => n).ToArray()));
      seen = effects.Length;
    }

    Assert.True(waves.Count >= 2);
    Assert.Equal(new[] { "LeftLightning(Clone)", "RightLightning(Clone)" }, waves[0].Effects);
    // The second wave must start 30 to 36 frames after the first, which is 0.5 to 0.6 s at sixty
    // frames per second.
    Assert.InRange((waves[1].Frame - waves[0].Frame) / 60f, 0.5f, 0.6f);
    Assert.True(grid.GetComponentsInChildren<AudioSource>().Single(s => s.clip.name == "bombEplosion").isPlaying);
    // Neither a crystal in the horizontal's row nor the second bonus crystal is left on the board.
    Assert.DoesNotContain(grid.Crystals, c => c.Y == horizontal.Y || c == second);
  }

  [Fact]
  public void EightyResolvedMovesOnToTheNextLevel()
  {
    var (grid, _) = LevelWith((g, c) => true);
    // Setting the level's resolved count to 80 before each move is enough for the level to count
    // as cleared.
    PlayOut(grid, 80);
    var score = grid.Score;

    Engine.Run(4);
    Assert.Equal("Level 2", Label("Level").text);
    Assert.Equal(4, grid.Difficulty);
    Assert.Equal(score, GlobalGameManager.GlobalScore);
    // The level's score carries into the global score and is shown with thousands separators
    // through the N0 format, while lives stay at 3.
    Assert.Equal(score.ToString("N0"), Label("Score").text);
    Assert.Equal(3, GlobalGameManager.GlobalLife);
  }

  [Fact]
  public void RunningOutOfMovesCostsALifeAndTheThirdFailureEndsTheGame()
  {
    var (grid, _) = LevelWith((g, c) => true);
    // Lives go from 3 to 2 over the passes. Each pass plays with zero resolved crystals until the
    // moves run out, then waits for the failure fader to appear.
    for (var lives = 3; lives > 1; lives--)
    {
      PlayOut(grid, 0);
      while (!grid.FailedFader.enabled)
        Engine.Step();

      var hearts = 0;
      while (grid.FailedFader.enabled)
      {
        Engine.Step();
        // This keeps the largest number of hearts drawn at full alpha in any frame of the fade,
        // which must equal the lives held before the loss.
        hearts = System.Math.Max(hearts, grid.FailedFader.GetComponentsInChildren<Image>().Count(h => h.color.a == 1));
      }

      Assert.Equal(lives, hearts);
      Assert.Equal(lives - 1, GlobalGameManager.GlobalLife);
      // Once the fader is gone, level 1 restarts with a full board and 8 moves.
      Assert.Equal(125, grid.Crystals.Count);
      Assert.Equal("Level 1", Label("Level").text);
      Assert.Equal("8", Label("MovesLeft").text);
    }

    // The third failure, with one life left, leads to the game over scene.
    PlayOut(grid, 0);
    Engine.Run(3);
    Assert.Equal("GameOverScene", Scene);
  }

  [Fact]
  public void BackLeavesTheLevelForTheMenu()
  {
    var (grid, _) = LevelWith((g, c) => true);
    Engine.Run(2);
    Engine.PressKey(KeyCode.Escape);
    Engine.Step();
    // On the first frame after Escape, the game scene is still active with colour grading on; two
    // seconds later, the menu is active.
    Assert.True(grid.PostProcessStack.colorGrading.enabled);
    Assert.Equal("GameScene", Scene);

    Engine.Run(2);
    Assert.Equal("MenuScene", Scene);
  }

  [Fact]
  public void BackLoadsThePreviousSceneOrQuits()
  {
    var quit = false;
    Scenes.Start("GameOverScene");
    Application.quitting += () => quit = true;

    // From the game over scene, Escape goes back to the menu; from the menu, it quits, which the
    // quitting handler records.
    Engine.PressKey(KeyCode.Escape);
    Engine.Run(0.1f);
    Assert.Equal("MenuScene", Scene);

    Engine.PressKey(KeyCode.Escape);
    Engine.Run(0.1f);
    Assert.True(quit);
  }

  [Fact]
  public void OptionsAreSavedShownAgainAndRuleMusicAndSound()
  {
    Scenes.Start();
    Engine.Step();
    var music = PersistantObject.Instance.GetComponent<AudioSource>();
    Assert.True(music.isPlaying);

    Find<SceneLoader>().LoadScene("OptionsScene");
    Engine.Run(0.1f);
    var options = Find<OptionsHandler>();
    Assert.True(options.MusicToggle.isOn && options.SfxToggle.isOn && options.GoogleToggle.isOn);
    // The toggles are switched off and each handler is called, as a change in the UI would do.
    options.MusicToggle.isOn = options.SfxToggle.isOn = options.GoogleToggle.isOn = false;
    options.ToggleMusic();
    options.ToggleSfx();
    options.ToggleGoogle();
    Assert.False(music.isPlaying);

    Engine.PressKey(KeyCode.Escape);
    Engine.Run(0.1f);
    Assert.Equal("MenuScene", Scene);
    // Back in the menu there is still a single persistent object, the same one as before, and its
    // music stays off.
    Assert.Same(music.gameObject, Object.FindObjectsOfType<PersistantObject>().Single().gameObject);
    Assert.False(music.isPlaying);

    // A fresh options scene shows all three toggles off, which proves the choices were saved. A
    // fresh start keeps the music off.
    Scenes.Start("OptionsScene");
    Engine.Step();
    options = Find<OptionsHandler>();
    Assert.False(options.MusicToggle.isOn || options.SfxToggle.isOn || options.GoogleToggle.isOn);
    Scenes.Start();
    Engine.Step();
    Assert.False(PersistantObject.Instance.GetComponent<AudioSource>().isPlaying);

    var (grid, _) = LevelWith((g, c) => true);
    // With sound effects off, the grid has no audio sources, yet a move still resolves crystals.
    Assert.Empty(grid.GetComponentsInChildren<AudioSource>());
    Click(grid.Crystals.First(c => c.IsDiscovered));
    Assert.True(grid.Crystals.Count < 125);

    Scenes.Start("OptionsScene");
    Engine.Step();
    options = Find<OptionsHandler>();
    options.MusicToggle.isOn = true;
    options.ToggleMusic();
    Assert.True(GlobalGameManager.IsMusicOn);
  }

  [Fact]
  public void TheLeaderboardSignsInAndShowsOrIsGreyedOut()
  {
    Scenes.Start();
    Engine.Step();
    var handler = Find<LeaderboardHandler>();
    // The start of the game signs in, and showing the leaderboard writes its id to the captured
    // console.
    Assert.True(Social.localUser.authenticated);
    handler.ShowLeaderBoard();
    Assert.Contains("[leaderboard] showing YOUR_LEADERBOARD_ID", Output.ToString());

    // When the Google option is off before a start, the leaderboard button is disabled, its text
    // is drawn at quarter alpha, and the local user isn't authenticated.
    GlobalGameManager.IsGoogleOn = false;
    Scenes.Start();
    Engine.Step();
    handler = Find<LeaderboardHandler>();
    Assert.False(handler.LeaderboardButton.interactable);
    Assert.Equal(0.25f, handler.LeaderboardText.color.a);
    Assert.False(Social.localUser.authenticated);
  }

  [Fact]
  public void AdsAreRequestedUnlessRemovedAndTheInterstitialShowsOnLeaving()
  {
    Scenes.Start();
    Engine.Step();
    // With no saved ad removal, the start loads a banner and an interstitial but doesn't show the
    // interstitial; loading another scene shows it.
    Assert.Contains("[ads] banner loaded", Output.ToString());
    Assert.Contains("[ads] interstitial loaded", Output.ToString());
    Assert.DoesNotContain("[ads] interstitial shown", Output.ToString());

    Find<SceneLoader>().LoadScene("OptionsScene");
    Engine.Step();
    Assert.Contains("[ads] interstitial shown", Output.ToString());

    // The output is cleared so that the last check sees only the restart after the IsNoAdPurchased
    // flag is saved, which stops every ad message.
    Output.GetStringBuilder().Clear();
    PlayerPrefs.SetInt("IsNoAdPurchased", 1);
    Scenes.Start();
    Engine.Step();
    Assert.DoesNotContain("[ads]", Output.ToString());
  }

  [Fact]
  public void ALinkOpensItsAddress()
  {
    Scenes.Start();
    Find<LinkHandler>().GoToUrl("https://example.org/help");
    // Opening a link writes its address to the captured console.
    Assert.Contains("[link] opening https://example.org/help", Output.ToString());
  }

  [Fact]
  public void TheBloomFlickersTagsBlinkAndDiscoveredCrystalsSparkle()
  {
    Scenes.Start();
    var profile = Find<BloomFlickering>().PostProcessStack;
    // After ten seconds of running, the sixty sampled bloom intensities stay within 14.9 to 45 and
    // take more than thirty distinct values.
    Engine.Run(10);
    var intensities = Enumerable.Range(0, 60).Select(i =>
    {
      Engine.Step();
      return profile.bloom.settings.bloom.intensity;
    }).ToList();
    Assert.All(intensities, i => Assert.InRange(i, 14.9f, 45f));
    Assert.True(intensities.Distinct().Count() > 30);

    var (grid, tagged) = LevelWith((g, c) => c.Bonus != Bonus.None);
    // The single Animate child of a bonus crystal's design is its tag. After the board's first
    // frame, its scale is 0.75 at 2.9 s, 0 at 3.3 s and 0.75 again at 4.3 s.
    var tag = Design(tagged).GetComponentsInChildren<Animate>().Single().transform;
    Engine.Run(2.9f);
    Assert.Equal(0.75f, tag.localScale.x);
    Engine.Run(0.4f);
    Assert.Equal(0f, tag.localScale.x);
    Engine.Run(1);
    Assert.Equal(0.75f, tag.localScale.x);

    // Each design has one particle system, which plays for discovered crystals and is stopped for
    // the rest.
    var sparkles = grid.Crystals.ToLookup(c => c.IsDiscovered, c => Design(c).GetComponentsInChildren<ParticleSystem>().Single().isPlaying);
    Assert.All(sparkles[true], Assert.True);
    Assert.All(sparkles[false], Assert.False);
  }
}
