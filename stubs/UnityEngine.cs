// Stand-in for the Unity engine (UnityEngine): objects, components, messages, coroutines, frames and scenes in one process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = a is null || a.destroyed, bIsNull = b is null || b.destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent = null) => Engine.Instantiate(original, parent);
        /// <summary>
        /// This stub destroys only GameObjects and does so at once; a component argument throws an
        /// InvalidCastException. Unity also destroys single components, and it destroys either kind
        /// at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy((GameObject)obj);
        /// <summary>
        /// A component argument throws here, where Unity keeps that component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
        public static T FindFirstObjectByType<T>() where T : Object =>
            Engine.Active().SelectMany(go => go.components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Func<GameObject> prefab;
        internal bool kept;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.roots.Add(this);
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            Engine.Refresh(this);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Refresh(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            if (parent is null) Engine.roots.Remove(gameObject); else parent.children.Remove(this);
            parent = newParent;
            if (parent is null) Engine.roots.Add(gameObject); else parent.children.Add(this);
            Engine.Refresh(gameObject);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, enabledSent, started;

        public void StartCoroutine(IEnumerator routine) => Engine.Step(this, routine);
        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
    }

    public class ScriptableObject : Object { }

    public class WaitForEndOfFrame { }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Mathf
    {
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private byte[] data;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public void LoadRawTextureData(byte[] data) => this.data = data;
        public void Apply() { }
    }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal PCMReaderCallback reader;
        public int frequency { get; private set; }

        // Only streaming clips are made here: their samples come from the reader as they play.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            new AudioClip { name = name, frequency = frequency, reader = pcmreadercallback };
    }

    public class AudioSource : Component
    {
        // Outside world: the sound played, 20 ms a frame, for the example to show (there is no sound device).
        public static readonly List<(AudioClip clip, AudioMixerGroup group, int samples)> played = new List<(AudioClip, AudioMixerGroup, int)>();
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool loop;
        private bool playing;

        /// <summary>
        /// The clip's length and loop are ignored in this stub, so a playing source reads every
        /// frame until it is gone; in Unity, a source that does not loop stops at the end of its
        /// clip.
        /// </summary>
        public void Play() => playing = true;

        // Stand-in only: the sound device plays the next 20 ms; silence is not kept.
        internal void PlayFrame()
        {
            if (!playing || clip is null) return;
            var buffer = new float[clip.frequency / 50];
            clip.reader(buffer);
            if (buffer.Any(sample => sample != 0)) played.Add((clip, outputAudioMixerGroup, buffer.Length));
        }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;

        public static void Quit()
        {
            foreach (var behaviour in Engine.Behaviours()) Engine.Send(behaviour, "OnApplicationQuit");
            isPlaying = false;
        }
    }

    public static class PlayerPrefs
    {
        // Stand-in setting: the file that keeps the values between runs.
        public static string path = "PlayerPrefs.txt";
        private static string loadedPath;
        private static Dictionary<string, float> values;

        private static Dictionary<string, float> Values()
        {
            if (loadedPath != path)
            {
                loadedPath = path;
                values = File.Exists(path)
                    ? File.ReadAllLines(path).Select(l => l.Split('=')).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture))
                    : new Dictionary<string, float>();
            }
            return values;
        }

        public static float GetFloat(string key, float defaultValue) => Values().TryGetValue(key, out var value) ? value : defaultValue;

        /// <summary>
        /// Each set writes the whole file at once in this stub, where Unity keeps values in memory
        /// until PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetFloat(string key, float value)
        {
            Values()[key] = value;
            File.WriteAllLines(path, values.Select(p => p.Key + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture)));
        }
    }

    // Stand-in only: the player loop that Unity itself runs, driven by the example.
    public static class Engine
    {
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        private static int building;

        // A fresh game: every object goes, then the scene loads.
        public static void Start(string scene)
        {
            foreach (var go in roots.ToList()) Destroy(go);
            coroutines.Clear();
            AudioSource.played.Clear();
            Application.isPlaying = true;
            SceneManager.LoadScene(scene);
            Frame();
        }

        public static void Frame()
        {
            StartDue();
            foreach (var behaviour in Behaviours()) if (behaviour.started && Alive(behaviour)) Send(behaviour, "Update");
            foreach (var source in Active().SelectMany(go => go.components).OfType<AudioSource>().ToList()) source.PlayFrame();
            // Every coroutine resumes once in the next frame, whatever it yielded; Unity resumes
            // after WaitForEndOfFrame late in the same frame, and after WaitForSeconds only once
            // that time has passed.
            var due = coroutines.ToList();
            coroutines.Clear();
            foreach (var (owner, routine) in due) if (!owner.destroyed) Step(owner, routine);
            if (SceneManager.pending != null)
            {
                SceneManager.LoadPending();
                StartDue();
            }
            Keyboard.current.EndFrame();
        }

        // A prefab: made once by its builder, kept out of the scene; each Instantiate runs the builder again.
        public static GameObject Prefab(Func<GameObject> build)
        {
            var prefab = Build(build);
            roots.Remove(prefab);
            prefab.prefab = build;
            return prefab;
        }

        internal static T Build<T>(Func<T> build)
        {
            building++;
            try { return build(); }
            finally { building--; }
        }

        internal static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = Build(original.prefab);
            copy.transform.SetParent(parent);
            return copy;
        }

        internal static void Destroy(GameObject go)
        {
            if (go.destroyed) return;
            var all = Tree(go).ToList();
            // Only OnDisable is sent in this stub; Unity also sends OnDestroy.
            foreach (var behaviour in all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList()) Disable(behaviour);
            foreach (var component in all.SelectMany(g => g.components)) component.destroyed = true;
            foreach (var g in all) g.destroyed = true;
            if (go.transform.parent is null) roots.Remove(go); else go.transform.parent.children.Remove(go.transform);
        }

        // Awake and OnEnable where an object became active, OnDisable where it stopped being.
        internal static void Refresh(GameObject go)
        {
            if (building > 0) return;
            foreach (var g in Tree(go).ToList())
                foreach (var behaviour in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (g.destroyed) break;
                    if (!g.activeInHierarchy) Disable(behaviour);
                    else
                    {
                        if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
                        if (!behaviour.enabledSent && !g.destroyed) { behaviour.enabledSent = true; Send(behaviour, "OnEnable"); }
                    }
                }
        }

        private static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.enabledSent) return;
            behaviour.enabledSent = false;
            Send(behaviour, "OnDisable");
        }

        internal static void LoadScene(string scene)
        {
            foreach (var go in roots.ToList()) if (!go.kept) Destroy(go);
            Build(() => { scenes[scene](); return 0; });
            foreach (var go in roots.ToList()) Refresh(go);
        }

        internal static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add((owner, routine));
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{behaviour.GetType().Name}.{message}: {e.InnerException}"); }
        }

        private static void StartDue()
        {
            foreach (var behaviour in Behaviours())
                if (!behaviour.started && Alive(behaviour)) { behaviour.started = true; Send(behaviour, "Start"); }
        }

        private static bool Alive(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.gameObject.activeInHierarchy;
        internal static IEnumerable<GameObject> Tree(GameObject go) => new[] { go }.Concat(go.transform.children.SelectMany(c => Tree(c.gameObject)));
        internal static List<GameObject> Active() => roots.ToList().SelectMany(Tree).Where(g => g.activeInHierarchy).ToList();
        internal static List<MonoBehaviour> Behaviours() => Active().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
    }
}
