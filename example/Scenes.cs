/*
 * Builds each scene's objects when the engine reports that scene loaded, filling the fields the
 * game's scripts read. Start resets the engine, subscribes Build to scene loads and runs one frame
 * so the first scene gets built; later scene changes reach Build the same way. AddComponent runs
 * Awake at once and fields are assigned right after, so those values are there from Start on but
 * not during Awake. Objects made by Asset are taken out of the scene, so they are neither found
 * nor updated, unlike their instantiated copies.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Plays the part of the scene files: builds each scene's objects, with the values that the
/// inspector gives them, when the engine has loaded that scene.
/// </summary>
public static class Scenes
{
  /// <summary>
  /// Starts the program afresh on the engine, with the first scene loaded.
  /// </summary>
  public static void Start(string firstScene = "MenuScene")
  {
    Engine.Reset();
    // Must come after Engine.Reset, which clears sceneLoaded handlers.
    SceneManager.sceneLoaded += (scene, mode) => Build(scene.name);
    SceneManager.LoadScene(firstScene);
    // LoadScene only marks the scene pending; the end of this frame loads it and raises
    // sceneLoaded, so the objects exist on return and their Start runs next frame.
    Engine.Step();
  }

  private static void Build(string sceneName)
  {
    // Any other scene name builds nothing.
    if (sceneName == "MenuScene")
      BuildMenu();
    else if (sceneName == "OptionsScene")
      BuildOptions();
    else if (sceneName == "LoadingScene")
      BuildLoading();
    else if (sceneName == "GameScene")
      BuildGame();
    else if (sceneName == "GameOverScene")
    {
      Label("GameOver", "Game over");
      AddBack(new GameObject("Back"), "MenuScene");
    }
  }

  private static void BuildMenu()
  {
    var music = new GameObject("Music");
    // Added before PersistantObject, since AddComponent runs Awake immediately and a source is
    // found during that Awake only if already added.
    music.AddComponent<AudioSource>();
    music.AddComponent<PersistantObject>();

    var menu = new GameObject("Menu");
    menu.AddComponent<MusicInitializer>();
    menu.AddComponent<AdHandler>();
    menu.AddComponent<LinkHandler>();
    menu.AddComponent<BloomFlickering>().PostProcessStack = new PostProcessingProfile();
    AddBack(menu, "");

    var leaderboard = menu.AddComponent<LeaderboardHandler>();
    // Program reads this button's interactable state to report the leaderboard as enabled or
    // greyed out.
    leaderboard.LeaderboardButton = Add<Button>("LeaderboardButton");
    leaderboard.LeaderboardText = Label("LeaderboardText", "Leaderboard", leaderboard.LeaderboardButton.transform);
  }

  private static void BuildOptions()
  {
    var options = new GameObject("Options");
    var handler = options.AddComponent<OptionsHandler>();
    // Music, SoundEffects and OnlineSignIn are the names Print shows beside each toggle's on or
    // off state.
    handler.MusicToggle = Add<Toggle>("Music", options.transform);
    handler.SfxToggle = Add<Toggle>("SoundEffects", options.transform);
    handler.GoogleToggle = Add<Toggle>("OnlineSignIn", options.transform);
    options.AddComponent<MusicInitializer>();
    AddBack(options, "MenuScene");
  }

  private static void BuildLoading()
  {
    var loader = Add<AsyncLoader>("Loader");
    loader.SceneName = "GameScene";
    // Starts empty, so Print skips it until the loader writes progress, which Settle reports as it
    // changes.
    loader.UiProgress = Label("Progress", "");
  }

  private static void BuildGame()
  {
    var grid = Add<GridManager>("Grid");

    // Being out of the scene, the design itself is never found by FindObjectsOfType in Program;
    // only its copies are.
    grid.CrystalDesign = Asset("Crystal");
    grid.CrystalDesign.AddComponent<SpriteRenderer>();
    grid.CrystalDesign.AddComponent<CrystalBehaviour>();
    // Sparkles keeps duration 0 and loops; Instantiate clones children, so each copy of the design
    // gets its own.
    Add<ParticleSystem>("Sparkles", grid.CrystalDesign.transform);

    grid.ExtraLifeTag = Tag("ExtraLifeTag");
    grid.BombTag = Tag("BombTag");
    grid.CrossLightningTag = Tag("CrossLightningTag");
    grid.HLightningTag = Tag("HLightningTag");
    grid.VLightningTag = Tag("VLightningTag");
    grid.ReavealAllTag = Tag("RevealAllTag");

    // Held as its ParticleSystem; Instantiate on it returns the copy's own ParticleSystem.
    grid.Explosion = Effect("Explosion").GetComponent<ParticleSystem>();
    grid.BonusExplosion = Effect("BonusExplosion");
    grid.TopLightning = Effect("TopLightning");
    grid.BottomLightning = Effect("BottomLightning");
    grid.RightLightning = Effect("RightLightning");
    grid.LeftLightning = Effect("LeftLightning");
    grid.RevealLightning = Effect("RevealLightning");
    grid.LifeLighting = Effect("LifeLightning");
    grid.ExplosionHub = new GameObject("ExplosionHub");

    // Score starts at 0 and is printed at once; the other labels stay out of Print until they get
    // text.
    grid.ScoreComponent = Label("Score", "0");
    grid.ComboComponent = Label("Combo", "");
    grid.LevelComponent = Label("Level", "");
    grid.CrystalLeftComponent = Label("CrystalsLeft", "");
    grid.LifeLeftComponent = Label("MovesLeft", "");

    var hidden = new Color(1, 1, 1, 0);
    // Starts disabled, and Settle reports a failed level only once it is enabled.
    grid.FailedFader = Add<RawImage>("FailedFader");
    grid.FailedFader.enabled = false;
    grid.FailedFader.color = new Color(0, 0, 0, 0);
    Label("Failed", "Level failed", grid.FailedFader.transform).color = hidden;
    // All three hearts start transparent, so Settle counts 0 until their alpha reaches 1.
    for (var i = 1; i <= 3; i++)
      Add<Image>("Hearth_" + i, grid.FailedFader.transform).color = hidden;

    grid.PostProcessStack = new PostProcessingProfile();
    grid.MixerGroup = new AudioMixerGroup();
  }

  private static T Add<T>(string name, Transform parent = null) where T : Component, new()
  {
    var gameObject = new GameObject(name);
    // With a null parent the object ends up back among the roots; with one it becomes a child and
    // leaves them, its local position staying zero.
    gameObject.transform.SetParent(parent, false);
    // Added after parenting, so the component's Awake already sees its parent.
    return gameObject.AddComponent<T>();
  }

  private static Text Label(string name, string text, Transform parent = null)
  {
    var label = Add<Text>(name, parent);
    label.text = text;
    return label;
  }

  private static void AddBack(GameObject gameObject, string previousScene)
  {
    // ButtonHandler's Awake runs before the SceneLoader exists; the link between them is set after
    // both are added.
    var back = gameObject.AddComponent<ButtonHandler>();
    back.SceneLoader = gameObject.AddComponent<SceneLoader>();
    back.PreviousScene = previousScene;
  }

  private static GameObject Asset(string name)
  {
    var prefab = new GameObject(name);
    // Only the root is removed; children parented under it, such as Sparkles, already left the
    // roots when parented.
    Engine.MakeAsset(prefab);
    return prefab;
  }

  private static GameObject Tag(string name)
  {
    var tag = Asset(name);
    // Every bonus tag carries the tag Bonus and is drawn at three quarters of full size.
    tag.tag = "Bonus";
    tag.transform.localScale = new Vector3(0.75f, 0.75f, 1);
    tag.AddComponent<Animate>();
    return tag;
  }

  /// <summary>
  /// A one-shot effect of one second that destroys its object.
  /// </summary>
  private static GameObject Effect(string name)
  {
    // The prefab never ticks; a copy adds 1/60 s each frame, so after about 60 frames it stops and
    // is destroyed at that frame's end.
    var effect = Asset(name).AddComponent<ParticleSystem>();
    effect.duration = 1;
    effect.destroyOnStop = true;
    return effect.gameObject;
  }
}
