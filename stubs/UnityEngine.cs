// Stand-in for the Unity engine (UnityEngine): game objects, components, their life cycle and the frame loop
// that Unity runs on a phone. Engine is the stand-in's own host part: the start (example/) and the tests load
// a scene with it and drive its frames. Only what the game's scripts call is here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static readonly List<GameObject> destroyed = new List<GameObject>();
        internal static bool loading;
        internal static string dataPath, resourcesPath;
        public static readonly List<Exception> errors = new List<Exception>();

        /// <summary>Starts an empty scene on this data folder and Resources folder; objects made until Play get no messages.</summary>
        public static void Load(string dataFolder, string resourcesFolder)
        {
            roots.Clear(); coroutines.Clear(); destroyed.Clear(); errors.Clear();
            DG.Tweening.Tweener.KillAll();
            dataPath = dataFolder; resourcesPath = resourcesFolder;
            PlayerPrefs.Load();
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            loading = true;
        }

        /// <summary>Wakes and enables the loaded scene's active objects, as Unity does when the scene has loaded.</summary>
        public static void Play()
        {
            loading = false;
            foreach (var root in roots.ToList()) Refresh(root.gameObject);
        }

        /// <summary>One frame: Start, Update, coroutines, tweens, then the queued destroys.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            var behaviours = Behaviours().ToList();
            foreach (var b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (var b in behaviours.Where(b => b.gameObject.activeInHierarchy && b.enabled)) b.Send("Update");
            // Each step waits one frame, whatever the coroutine yields, and a coroutine keeps
            // running after its object is switched off or destroyed. Unity honours waits such as
            // WaitForSeconds and stops an object's coroutines when the object is deactivated or
            // destroyed.
            foreach (var e in coroutines.ToList())
            {
                bool more = false;
                Call(() => more = e.MoveNext());
                if (!more) coroutines.Remove(e);
            }
            DG.Tweening.Tweener.Step(Time.deltaTime);
            // A destroyed object gets OnDisable through SetActive but never OnDestroy, and
            // references to it do not compare equal to null. Unity does both.
            foreach (var go in destroyed)
            {
                go.SetActive(false);
                go.destroyed = true;
                go.transform.SetParent(null);
                roots.Remove(go.transform);
            }
            destroyed.Clear();
        }

        public static void Pause(bool pause)
        {
            foreach (var b in Behaviours().ToList()) b.Send("OnApplicationPause", pause);
        }

        public static void Quit()
        {
            foreach (var b in Behaviours().ToList()) b.Send("OnApplicationQuit");
        }

        /// <summary>The enabled behaviours of the objects active in the scene, parents before children.</summary>
        public static IEnumerable<MonoBehaviour> Behaviours() =>
            Objects().SelectMany(go => go.components).OfType<MonoBehaviour>().Where(b => b.enabled);

        internal static IEnumerable<GameObject> Objects() => roots.ToList().SelectMany(r => Tree(r.gameObject)).Where(go => go.activeInHierarchy);

        static IEnumerable<GameObject> Tree(GameObject go) => new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Tree(c.gameObject)));

        /// <summary>Runs a script's code as Unity does: an exception is logged and the game goes on.</summary>
        public static void Call(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                e = (e as TargetInvocationException)?.InnerException ?? e;
                errors.Add(e);
                Console.WriteLine(e);
            }
        }

        internal static void Refresh(GameObject go)
        {
            if (loading) return;
            foreach (var b in Tree(go).ToList().SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
            {
                // Only whether the object is active is checked: a script whose enabled is false
                // still gets OnEnable, and changing enabled sends nothing. Unity sends OnEnable
                // and OnDisable as the script's own flag changes too.
                bool on = b.gameObject.activeInHierarchy;
                if (on == b.isEnabled) continue;
                b.isEnabled = on;
                if (on && !b.awoken)
                {
                    b.awoken = true;
                    b.Send("Awake");
                }
                b.Send(on ? "OnEnable" : "OnDisable");
            }
        }

        internal static void Destroy(GameObject go) => destroyed.Add(go);

        internal static void StartCoroutine(IEnumerator routine) => Call(() =>
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        });
    }

    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            // Here the copy keeps the original's name; Unity adds "(Clone)" to it.
            var copy = original.Clone(parent);
            Engine.Refresh(copy);
            return copy;
        }

        /// <summary>
        /// Passing anything but a GameObject throws here, whereas Unity destroys the component that
        /// is passed.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy((GameObject)obj);

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, new RectTransform()) { }

        GameObject(string name, Transform transform)
        {
            this.name = name;
            transform.gameObject = this;
            components.Add(transform);
            transform.SetParent(null);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Engine.Refresh(this);
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are searched too; by default, Unity's GetComponentInChildren skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Engine.Refresh(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name, (Transform)transform.Clone(null)) { activeSelf = activeSelf };
            foreach (var component in components.Skip(1)) copy.components.Add(component.Clone(copy));
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            copy.transform.SetParent(parent);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual Component Clone(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            (parent?.children ?? Engine.roots).Remove(this);
            parent = newParent;
            (parent?.children ?? Engine.roots).Add(this);
        }

        internal override Component Clone(GameObject owner)
        {
            var copy = (Transform)base.Clone(owner);
            copy.parent = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, isEnabled, started;

        public object StartCoroutine(IEnumerator routine)
        {
            Engine.StartCoroutine(routine);
            return null;
        }

        /// <summary>Calls the message of this name, private or public, if the script has one.</summary>
        internal void Send(string message, params object[] args)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) Engine.Call(() => method.Invoke(this, args));
        }

        internal override Component Clone(GameObject owner)
        {
            var copy = (MonoBehaviour)base.Clone(owner);
            copy.awoken = copy.isEnabled = copy.started = false;
            return copy;
        }
    }

    public static class Time
    {
        /// <summary>
        /// This is always 1/60 and ignores timeScale; in Unity, deltaTime is the last frame's time,
        /// scaled by timeScale.
        /// </summary>
        public static float deltaTime => 1f / 60f;
        public static float timeScale = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        static KeyCode? key;
        static int downFrame;

        /// <summary>The key goes down on the next frame.</summary>
        public static void Press(KeyCode pressed)
        {
            key = pressed;
            downFrame = Time.frameCount + 1;
        }

        public static bool GetKeyDown(KeyCode k) => key == k && Time.frameCount == downFrame;
    }

    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int sleepTimeout = SleepTimeout.SystemSetting;
    }

    public static class Application
    {
        public static string persistentDataPath => Engine.dataPath;

        public static void OpenURL(string url) => Console.WriteLine("Phone: opens " + url);
    }

    /// <summary>Kept in PlayerPrefs.json in the data folder, written on every change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> prefs;
        static string FilePath => Path.Combine(Engine.dataPath, "PlayerPrefs.json");

        internal static void Load() =>
            prefs = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue = 0) => prefs.TryGetValue(key, out var value) ? int.Parse(value) : defaultValue;

        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        public static void SetString(string key, string value)
        {
            // The file is rewritten on every change; Unity writes its prefs to disk on
            // PlayerPrefs.Save or when the app quits.
            prefs[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    public class TextAsset : Object
    {
        public string text;
    }

    /// <summary>Loads Name.json as a TextAsset and Name.png as a Texture2D from the Resources folder; null when missing.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            bool text = systemTypeInstance == typeof(TextAsset);
            string file = Path.Combine(Engine.resourcesPath, path + (text ? ".json" : ".png"));
            if (!File.Exists(file)) return null;
            if (text) return new TextAsset { text = File.ReadAllText(file) };
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(file));
            return texture;
        }

        public static void UnloadUnusedAssets() { }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }
}
