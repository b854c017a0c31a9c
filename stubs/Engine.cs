// Stand-in for the Unity engine, which can't run here. It is not the engine: it holds only the members
// that the game's scripts call, and runs them as the engine does (Awake, Start, Update, OnMouseOver and
// OnDestroy found by name, coroutines, Destroy at the end of the frame, scene loads, PlayerPrefs in a
// file, Resources from the folder beside the program). Nothing is drawn or heard. Class Engine is the
// host's side: it builds no scene itself, but feeds input and runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
  /// <summary>
  /// The host's side of the engine: input, frames and a fresh start.
  /// </summary>
  public static class Engine
  {
    internal static readonly List<GameObject> Roots = new List<GameObject>();
    private static readonly List<GameObject> Doomed = new List<GameObject>();
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
    internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
    internal static bool MouseDown;
    private static GameObject _mouseOver;
    internal static string PendingScene;
    internal static AsyncOperation Loading;

    /// <summary>
    /// The frames run per second of game time.
    /// </summary>
    public static int FrameRate = 60;
    private static double _clock;

    /// <summary>
    /// Clears every object, scene, input and timer, as a new start of the program.
    /// </summary>
    public static void Reset()
    {
      foreach (var gameObject in Roots.SelectMany(r => r.Hierarchy()).ToList())
        gameObject.Destroyed = true;
      Roots.Clear();
      Doomed.Clear();
      Keys.Clear();
      MouseDown = false;
      _mouseOver = null;
      PendingScene = null;
      Loading = null;
      Time.time = 0;
      _clock = 0;
      Time.frameCount = 0;
      FrameRate = 60;
      SceneManager.Reset();
      Application.Reset();
      Social.Active = null;
    }

    /// <summary>
    /// Takes a prefab out of the scene: it is only there to be instantiated.
    /// </summary>
    public static void MakeAsset(GameObject prefab) => Roots.Remove(prefab);

    /// <summary>
    /// The key is down in the next frame only.
    /// </summary>
    public static void PressKey(KeyCode key) => Keys.Add(key);

    /// <summary>
    /// A click with the mouse over the object, in the next frame only.
    /// </summary>
    public static void Click(GameObject target)
    {
      _mouseOver = target;
      MouseDown = true;
    }

    public static void Run(float seconds)
    {
      for (var i = 0; i < Math.Round(seconds / Time.deltaTime); i++)
        Step();
    }

    public static void Step()
    {
      Time.frameCount++;
      // Summed frame by frame, so a change of frame rate keeps the clock running forward.
      Time.time = (float)(_clock += Time.deltaTime);

      var live = Live().ToList();
      foreach (var behaviour in live.OfType<MonoBehaviour>().Where(b => !b.Started))
      {
        behaviour.Started = true;
        Send(behaviour, "Start");
      }

      foreach (var behaviour in live.OfType<MonoBehaviour>())
        Send(behaviour, "Update");

      if (_mouseOver != null)
        foreach (var behaviour in _mouseOver.Components.OfType<MonoBehaviour>().ToList())
          Send(behaviour, "OnMouseOver");

      foreach (var component in live.Where(c => !c.IsDestroyed))
        component.Tick();

      Keys.Clear();
      MouseDown = false;
      _mouseOver = null;

      foreach (var doomed in Doomed.ToList())
        Kill(doomed);
      Doomed.Clear();

      if (Loading != null && (Loading.progress += Time.deltaTime) >= 1)
      {
        Loading.progress = 1;
        Loading.isDone = true;
        PendingScene = Loading.Scene;
        Loading = null;
      }

      if (PendingScene != null)
      {
        var scene = PendingScene;
        PendingScene = null;
        foreach (var root in Roots.Where(r => !r.Kept).ToList())
          Kill(root);
        SceneManager.Loaded(scene);
      }
    }

    internal static IEnumerable<Component> Live() => Roots.ToList().SelectMany(r => r.Hierarchy()).SelectMany(g => g.Components.ToList());

    internal static void Destroy(GameObject gameObject) => Doomed.Add(gameObject);

    internal static void Send(Component component, string message)
    {
      var key = (component.GetType(), message);
      if (!Messages.TryGetValue(key, out var method))
        Messages[key] = method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static void Kill(GameObject gameObject)
    {
      if (gameObject.Destroyed)
        return;

      var all = gameObject.Hierarchy().ToList();
      foreach (var behaviour in all.SelectMany(g => g.Components).OfType<MonoBehaviour>().ToList())
        Send(behaviour, "OnDestroy");

      foreach (var each in all)
        each.Destroyed = true;

      var parent = gameObject.transform.parent;
      if (parent != null)
        parent.Children.Remove(gameObject.transform);
      else
        Roots.Remove(gameObject);
    }
  }

  public class Object
  {
    public virtual string name { get; set; }

    internal virtual bool IsDestroyed => false;

    // As in the engine, a destroyed object equals null.
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();

    private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.IsDestroyed;

    /// <summary>
    /// Clones the original's whole object with its children and their components' values, and
    /// returns the clone's counterpart of the original.
    /// </summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
      var source = original as GameObject ?? ((Component)(Object)original).gameObject;
      var clone = source.Clone(parent);
      clone.name = source.name + "(Clone)";
      clone.transform.position = position;
      clone.transform.rotation = rotation;

      foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>())
        Engine.Send(behaviour, "Awake");

      if (original is GameObject)
        return (T)(Object)clone;
      return (T)(Object)clone.Components[source.Components.IndexOf((Component)(Object)original)];
    }

    /// <summary>
    /// Destroys the object with its children at the end of the frame.
    /// </summary>
    public static void Destroy(Object obj) => Engine.Destroy(obj as GameObject ?? ((Component)obj).gameObject);

    public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).Kept = true;

    public static T FindObjectOfType<T>() where T : Object => Engine.Live().OfType<T>().FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live().OfType<T>().ToArray();
  }

  public class GameObject : Object
  {
    internal readonly List<Component> Components = new List<Component>();
    internal bool Destroyed;
    internal bool Kept;

    public string tag = "Untagged";

    public GameObject(string name)
    {
      this.name = name;
      Components.Add(new Transform { gameObject = this });
      Engine.Roots.Add(this);
    }

    public Transform transform => (Transform)Components[0];

    internal override bool IsDestroyed => Destroyed;

    public T AddComponent<T>() where T : Component, new()
    {
      var component = new T { gameObject = this };
      Components.Add(component);
      Engine.Send(component, "Awake");
      return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// This object's components of that type, then its children's, depth first.
    /// </summary>
    public T[] GetComponentsInChildren<T>() => Hierarchy().SelectMany(g => g.Components.OfType<T>()).ToArray();

    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

    internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(transform.Children.ToList().SelectMany(c => c.gameObject.Hierarchy()));

    internal GameObject Clone(Transform parent)
    {
      var clone = new GameObject(name) { tag = tag };
      clone.transform.SetParent(parent, false);
      clone.transform.localPosition = transform.localPosition;
      clone.transform.localScale = transform.localScale;
      clone.transform.rotation = transform.rotation;

      foreach (var component in Components.Skip(1))
        clone.Components.Add(component.CloneTo(clone));

      foreach (var child in transform.Children)
        child.gameObject.Clone(clone.transform);

      return clone;
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public string tag
    {
      get { return gameObject.tag; }
      set { gameObject.tag = value; }
    }

    public override string name
    {
      get { return gameObject.name; }
      set { gameObject.name = value; }
    }

    internal override bool IsDestroyed => gameObject.Destroyed;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    internal virtual Component CloneTo(GameObject owner)
    {
      var clone = (Component)MemberwiseClone();
      clone.gameObject = owner;
      return clone;
    }

    /// <summary>
    /// The engine's own work for this component each frame.
    /// </summary>
    internal virtual void Tick()
    {
    }
  }

  public class Transform : Component, IEnumerable
  {
    internal readonly List<Transform> Children = new List<Transform>();

    public Transform parent { get; private set; }
    public int childCount => Children.Count;
    public Vector3 localPosition;
    public Vector3 localScale = new Vector3(1, 1, 1);
    public Quaternion rotation = Quaternion.identity;

    public Vector3 position
    {
      get { return parent == null ? localPosition : parent.position + localPosition; }
      set { localPosition = parent == null ? value : value - parent.position; }
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
      var world = position;

      if (parent != null)
        parent.Children.Remove(this);
      else
        Engine.Roots.Remove(gameObject);

      parent = newParent;

      if (parent != null)
        parent.Children.Add(this);
      else
        Engine.Roots.Add(gameObject);

      if (worldPositionStays)
        position = world;
    }

    public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
  }

  public class Behaviour : Component
  {
    public bool enabled = true;
  }

  public class MonoBehaviour : Behaviour
  {
    internal bool Started;
    private List<Coroutine> _coroutines = new List<Coroutine>();

    /// <summary>
    /// Runs the routine to its first yield at once, then on from frame to frame.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
      var coroutine = new Coroutine { Routine = routine };
      _coroutines.Add(coroutine);
      coroutine.Advance();
      return coroutine;
    }

    public void StopCoroutine(IEnumerator routine) => _coroutines.RemoveAll(c => c.Routine == routine);

    internal override Component CloneTo(GameObject owner)
    {
      var clone = (MonoBehaviour)base.CloneTo(owner);
      clone.Started = false;
      clone._coroutines = new List<Coroutine>();
      return clone;
    }

    internal override void Tick()
    {
      foreach (var coroutine in _coroutines.ToList().Where(c => c.IsDue && _coroutines.Contains(c)))
        coroutine.Advance();
      _coroutines.RemoveAll(c => c.IsDone);
    }
  }

  public class YieldInstruction
  {
  }

  public class Coroutine : YieldInstruction
  {
    internal IEnumerator Routine;
    internal bool IsDone;
    private int _frame;
    private float _time;

    internal bool IsDue => !IsDone && Time.frameCount >= _frame && Time.time >= _time - 0.0001f;

    internal void Advance()
    {
      if (!Routine.MoveNext())
      {
        IsDone = true;
        return;
      }

      _frame = Time.frameCount + 1;
      _time = Time.time + ((Routine.Current as WaitForSeconds)?.Seconds ?? 0);
    }
  }

  public class WaitForSeconds : YieldInstruction
  {
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
      Seconds = seconds;
    }
  }

  public class WaitForFixedUpdate : YieldInstruction
  {
  }

  public class AsyncOperation : YieldInstruction
  {
    internal string Scene;

    public float progress { get; internal set; }
    public bool isDone { get; internal set; }
  }

  public static class Time
  {
    public static float deltaTime => 1f / Engine.FrameRate;
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
  }

  public enum KeyCode
  {
    None,
    Escape
  }

  public static class Input
  {
    public static bool GetKeyDown(KeyCode key) => Engine.Keys.Contains(key);

    public static bool GetMouseButtonDown(int button) => button == 0 && Engine.MouseDown;
  }

  public static class Application
  {
    /// <summary>
    /// Raised by Quit: the host ends its loop.
    /// </summary>
    public static event Action quitting;

    public static void Quit() => quitting?.Invoke();

    public static void OpenURL(string url) => Console.WriteLine("[link] opening " + url);

    internal static void Reset() => quitting = null;
  }

  /// <summary>
  /// Integers kept in a file, named by PLAYERPREFS_PATH or else ~/.crystals-playerprefs, one
  /// "key=value" a line.
  /// </summary>
  public static class PlayerPrefs
  {
    private static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".crystals-playerprefs");

    private static Dictionary<string, int> Read() => File.Exists(FilePath) ? File.ReadAllLines(FilePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1])) : new Dictionary<string, int>();

    public static int GetInt(string key) => Read().TryGetValue(key, out var value) ? value : 0;

    public static void SetInt(string key, int value)
    {
      var all = Read();
      all[key] = value;
      File.WriteAllLines(FilePath, all.Select(p => p.Key + "=" + p.Value));
    }
  }

  /// <summary>
  /// Assets of the Resources folder beside the program, by path without extension: a .png as a
  /// Sprite, any other file as an AudioClip.
  /// </summary>
  public static class Resources
  {
    private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

    public static Object Load(string path)
    {
      if (Loaded.TryGetValue(path, out var asset))
        return asset;

      var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
      var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;

      if (file != null)
      {
        asset = file.EndsWith(".png") ? new Sprite() : new AudioClip();
        asset.name = Path.GetFileName(path);
      }

      return Loaded[path] = asset;
    }

    public static T Load<T>(string path) where T : Object => Load(path) as T;
  }

  public class Sprite : Object
  {
  }

  public class AudioClip : Object
  {
  }

  public class SpriteRenderer : Component
  {
    public Sprite sprite;
    public Color color = new Color(1, 1, 1);
  }

  public class AudioSource : Behaviour
  {
    public AudioClip clip;
    public float volume = 1;
    public Audio.AudioMixerGroup outputAudioMixerGroup;

    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = true;

    public void Stop() => isPlaying = false;
  }

  /// <summary>
  /// Plays on awake. A duration above 0 makes a one-shot effect, which stops after it and then
  /// destroys its object where destroyOnStop is set; at 0 it loops.
  /// </summary>
  public class ParticleSystem : Component
  {
    public float duration;
    public bool destroyOnStop;
    private float _elapsed;

    public bool isPlaying { get; private set; } = true;

    public void Play()
    {
      isPlaying = true;
      _elapsed = 0;
    }

    public void Stop() => isPlaying = false;

    internal override void Tick()
    {
      if (!isPlaying || duration <= 0 || (_elapsed += Time.deltaTime) < duration)
        return;

      Stop();
      if (destroyOnStop)
        Destroy(gameObject);
    }
  }

  public struct Color
  {
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }
  }

  public struct Vector3
  {
    public float x, y, z;

    public Vector3(float x, float y, float z = 0f)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
  }

  public struct Quaternion
  {
    public static readonly Quaternion identity = new Quaternion();
  }

  public static class Mathf
  {
    public static float Round(float f) => (float)Math.Round(f);

    public static int Max(int a, int b) => Math.Max(a, b);
  }

  public static class Social
  {
    private static ISocialPlatform _active;

    /// <summary>
    /// The engine's own platform until another is activated.
    /// </summary>
    public static ISocialPlatform Active
    {
      get { return _active ?? (_active = new Local()); }
      set { _active = value; }
    }

    public static ILocalUser localUser => Active.localUser;
  }
}

namespace UnityEngine.SocialPlatforms
{
  public interface ILocalUser
  {
    bool authenticated { get; }

    void Authenticate(Action<bool, string> callback);
  }

  public interface ISocialPlatform
  {
    ILocalUser localUser { get; }
  }

  /// <summary>
  /// The engine's default platform: no online service, so signing in fails.
  /// </summary>
  public class Local : ISocialPlatform, ILocalUser
  {
    public ILocalUser localUser => this;
    public bool authenticated => false;

    public void Authenticate(Action<bool, string> callback) => callback(false, "no online service");
  }
}

namespace UnityEngine.SceneManagement
{
  public struct Scene
  {
    public string name { get; internal set; }
  }

  public enum LoadSceneMode
  {
    Single
  }

  /// <summary>
  /// A scene loads at the end of the frame: every object not kept by DontDestroyOnLoad is
  /// destroyed, and sceneLoaded is raised for the host to build the scene's objects.
  /// </summary>
  public static class SceneManager
  {
    private static string _active;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    public static Scene GetActiveScene() => new Scene { name = _active };

    public static void LoadScene(string sceneName) => Engine.PendingScene = sceneName;

    /// <summary>
    /// The progress rises over one second of frames, then the scene loads.
    /// </summary>
    public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.Loading = new AsyncOperation { Scene = sceneName };

    internal static void Loaded(string sceneName)
    {
      _active = sceneName;
      sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
    }

    internal static void Reset()
    {
      _active = null;
      sceneLoaded = null;
    }
  }
}

namespace UnityEngine.Audio
{
  public class AudioMixerGroup : Object
  {
  }
}
