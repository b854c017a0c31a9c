/*
 * Runs the game from a terminal: Main starts the scenes, then reads one command a line, and
 * Command turns each into a button press, key press, click or option change on the active scene,
 * refusing any that scene lacks. After each accepted command Settle runs frames so the game can
 * react, prints status changes as they happen, and ends with Print, which lists texts, music,
 * leaderboard button, toggles and, in the game scene, the crystal grid. _quit, set by the quit
 * command or the application's quitting event, and _status, the last printed status, are shared by
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The start: plays the engine's part in a terminal. Each line typed stands for a button or key of
/// the screen shown; the frames then run until the screen settles, and the screen is printed.
/// </summary>
public static class Program
{
  private const string Help = "play | options | leaderboard | link URL | music on|off | sfx on|off | google on|off | click X Y | back | wait SECONDS | quit";

  /// <summary>
  /// Command checks a word against every list to tell an unknown command from one the active scene
  /// lacks; LoadingScene's empty list makes every button command there answer that the scene has no
  /// such button.
  /// </summary>
  private static readonly Dictionary<string, string[]> Buttons = new Dictionary<string, string[]>
  {
    ["MenuScene"] = new[] { "play", "options", "leaderboard", "link", "back" },
    ["OptionsScene"] = new[] { "music", "sfx", "google", "back" },
    ["LoadingScene"] = new string[0],
    ["GameScene"] = new[] { "click", "back" },
    ["GameOverScene"] = new[] { "back" }
  };

  private static bool _quit;
  private static string _status = "";

  public static void Main()
  {
    Console.WriteLine("Commands: " + Help);
    Scenes.Start();
    // Subscribed after Scenes.Start because its engine reset clears the quitting handlers;
    // subscribed earlier, a quit raised by the game would not end the loop.
    Application.quitting += () => _quit = true;
    // Runs 180 frames, three seconds, and prints the menu before the first command is read.
    Settle(0);

    string line;
    while (!_quit && (line = Console.ReadLine()) != null)
    {
      // Repeated spaces yield no empty words, so "click  3 4" still has three words, and a blank
      // line is skipped.
      var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0)
        continue;

      // An error runs no frames; otherwise frames run unless the command was quit, and wait adds
      // its seconds to Settle's three, parsed safely because Command already checked them.
      var error = Command(words);
      if (error != null)
        Console.WriteLine(error);
      else if (!_quit)
        Settle(words[0] == "wait" ? float.Parse(words[1], CultureInfo.InvariantCulture) : 0);
    }
  }

  /// <summary>
  /// Presses the button or key that the command stands for, or returns why it can't.
  /// </summary>
  private static string Command(string[] words)
  {
    var scene = SceneManager.GetActiveScene().name;
    var arguments = words.Length - 1;

    // "quit now" is in no Buttons list, so it gets the unknown-command answer.
    if (words[0] == "quit" && arguments == 0)
    {
      _quit = true;
      return null;
    }

    // Accepts one non-negative number with a dot as separator, such as 1.5, whatever the machine's
    // culture.
    if (words[0] == "wait")
      return arguments == 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0 ? null : "Usage: wait SECONDS";

    if (!Buttons.Values.Any(b => b.Contains(words[0])))
      return "Unknown command. Commands: " + Help;

    // For example, play on OptionsScene answers "There is no play on OptionsScene."
    if (!Buttons[scene].Contains(words[0]))
      return "There is no " + words[0] + " on " + scene + ".";

    // Each case is guarded by its argument count, so a known button with wrong arguments, such as
    // music with no value, falls to default and prints the usage.
    switch (words[0])
    {
      case "play" when arguments == 0:
        // Uses the first live SceneLoader; on the menu it is the one that AddBack put on the Menu
        // object.
        Object.FindObjectOfType<SceneLoader>().LoadScene("LoadingScene");
        return null;
      case "options" when arguments == 0:
        Object.FindObjectOfType<SceneLoader>().LoadScene("OptionsScene");
        return null;
      case "leaderboard" when arguments == 0:
        if (PersistantObject.Instance != null)
      Console.WriteLine("Music playing: " + (PersistantObject.Instance.GetComponent<AudioSource>().isPlaying ? "yes" : "no"));

    var leaderboard = Object.FindObjectOfType<LeaderboardHandler>();
        // A greyed-out button can't be pressed, so ShowLeaderBoard is only called when it is
        // interactable.
        if (!leaderboard.LeaderboardButton.interactable)
          return "The leaderboard button is greyed out: online sign-in is off.";
        leaderboard.ShowLeaderBoard();
        return null;
      case "link" when arguments == 1:
        Object.FindObjectOfType<LinkHandler>().GoToUrl(words[1]);
        return null;
      case "music" when arguments == 1 && (words[1] == "on" || words[1] == "off"):
      case "sfx" when arguments == 1 && (words[1] == "on" || words[1] == "off"):
      case "google" when arguments == 1 && (words[1] == "on" || words[1] == "off"):
        var options = Object.FindObjectOfType<OptionsHandler>();
        // The toggle's state is set first and the matching OptionsHandler method is called after,
        // so that method runs with the toggle already showing the chosen value.
        var toggle = words[0] == "music" ? options.MusicToggle : words[0] == "sfx" ? options.SfxToggle : options.GoogleToggle;
        toggle.isOn = words[1] == "on";
        if (words[0] == "music")
          options.ToggleMusic();
        else if (words[0] == "sfx")
          options.ToggleSfx();
        else
          options.ToggleGoogle();
        return null;
      case "click" when arguments == 2:
        // Coordinates are compared as text, so 03 does not match 3; the ranges in the error match
        // the nine columns and fourteen rows Print draws.
        var crystal = Object.FindObjectsOfType<CrystalBehaviour>().FirstOrDefault(c => words[1] == c.Model.X.ToString() && words[2] == c.Model.Y.ToString());
        if (crystal == null)
          return "No crystal at " + words[1] + " " + words[2] + ": X is 0..8, Y is 0..13.";
        // The click lands in the next frame, the first one Settle runs.
        Engine.Click(crystal.gameObject);
        return null;
      case "back" when arguments == 0:
        // Escape is down for the next frame only.
        Engine.PressKey(KeyCode.Escape);
        return null;
      default:
        return "Usage: " + Help;
    }
  }

  /// <summary>
  /// Runs the frames of the given time and then three seconds more, printing the loading progress
  /// and the failed screen as they change, then prints the screen.
  /// </summary>
  private static void Settle(float seconds)
  {
    // At 60 frames a second, wait 2 runs Math.Round(5 * 60) = 300 frames; a quit raised in a frame
    // ends the loop early and skips the print.
    for (var frame = 0; frame < Math.Round((seconds + 3) * 60) && !_quit; frame++)
    {
      Engine.Step();

      var fader = Object.FindObjectOfType<GridManager>()?.FailedFader;
      // Without an AsyncLoader the progress text is null, leaving the scene name and a space,
      // which Trim drops when printed.
      var status = SceneManager.GetActiveScene().name + " " + Object.FindObjectOfType<AsyncLoader>()?.UiProgress.text;
      if (fader != null && fader.enabled)
        status += "level failed, hearts: " + fader.GetComponentsInChildren<Image>().Count(h => h.color.a >= 1);

      // _status lasts between calls, so a status already printed after an earlier command is not
      // repeated.
      if (status != _status)
        Console.WriteLine("-- " + (_status = status).Trim());
    }

    if (!_quit)
      Print();
  }

  private static void Print()
  {
    var scene = SceneManager.GetActiveScene().name;
    Console.WriteLine("== " + scene);

    // Empty texts are skipped, so a label appears only once the game writes to it; a fully
    // transparent one is marked hidden.
    foreach (var text in Object.FindObjectsOfType<Text>().Where(t => t.text != ""))
      Console.WriteLine(text.name + ": " + text.text + (text.color.a > 0 ? "" : " (hidden)"));

    if (PersistantObject.Instance != null)
      Console.WriteLine("Music playing: " + (PersistantObject.Instance.GetComponent<AudioSource>().isPlaying ? "yes" : "no"));

    var leaderboard = Object.FindObjectOfType<LeaderboardHandler>();
    if (leaderboard != null)
      Console.WriteLine("Leaderboard button: " + (leaderboard.LeaderboardButton.interactable ? "enabled" : "greyed out"));

    foreach (var toggle in Object.FindObjectsOfType<Toggle>())
      Console.WriteLine(toggle.name + ": " + (toggle.isOn ? "on" : "off"));

    if (scene != "GameScene")
      return;

    var crystals = Object.FindObjectsOfType<CrystalBehaviour>().Select(c => c.Model).ToList();

    // Row 13 on top: the type of a discovered crystal, ? for a hidden one, . for an empty cell, then
    // the letter of its bonus tag.
    Console.WriteLine("    " + string.Join(" ", Enumerable.Range(0, 9).Select(x => x + " ")));
    for (var y = 13; y >= 0; y--)
    {
      // Each cell is two characters, such as 3B for a discovered type-3 crystal with Bonus.Bomb,
      // or "? " for a hidden one with Bonus.None, which indexes the leading space; joined by
      // spaces, cells line up under the three-character headings.
      var cells = Enumerable.Range(0, 9).Select(x => crystals.FirstOrDefault(c => c.X == x && c.Y == y)).Select(c => c == null ? ". " : (c.IsDiscovered ? c.Type.ToString() : "?") + " LBCHVR"[(int)c.Bonus]);
      // The row number padded to two places plus two spaces fills the four spaces before the
      // headings.
      Console.WriteLine(y.ToString().PadLeft(2) + "  " + string.Join(" ", cells));
    }
  }
}
