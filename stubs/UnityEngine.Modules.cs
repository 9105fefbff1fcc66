// Stand-in for Unity's audio mixer, scene manager and Input System (UnityEngine.Audio, UnityEngine.SceneManagement, UnityEngine.InputSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { internal string path; }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        private readonly AudioMixerGroup[] groups;

        public AudioMixer(params string[] groupPaths)
        {
            groups = groupPaths.Select(p => new AudioMixerGroup { path = p, name = p.Split('/').Last() }).ToArray();
        }

        public bool SetFloat(string name, float value)
        {
            // Stores any name and returns true, unlike Unity, which returns false when the mixer
            // exposes no parameter of that name.
            parameters[name] = value;
            return true;
        }
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.path.StartsWith(subPath)).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public GameObject[] GetRootGameObjects() => Engine.roots.ToArray();
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static string pending;
        private static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void LoadPending()
        {
            active = new Scene { name = pending };
            pending = null;
            Engine.LoadScene(active.name);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        /// <summary>
        /// Never null in this stub, unlike Unity, where current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey => Key("escape");
        public KeyControl enterKey => Key("enter");

        // Outside world: the user presses or releases a key (its control path name, such as "v" or "escape").
        public void Press(string key)
        {
            Key(key).isPressed = Key(key).wasPressedThisFrame = true;
            InputAction.Raise(key, true);
        }

        public void Release(string key)
        {
            Key(key).isPressed = false;
            InputAction.Raise(key, false);
        }

        internal void EndFrame() { foreach (var key in keys.Values) key.wasPressedThisFrame = false; }

        private KeyControl Key(string name)
        {
            if (!keys.TryGetValue(name, out var key)) keys[name] = key = new KeyControl();
            return key;
        }
    }

    public class InputAction
    {
        private static readonly List<InputAction> enabledActions = new List<InputAction>();
        private readonly string binding;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, string binding = null) { this.binding = binding; }

        public void Enable() { if (!enabledActions.Contains(this)) enabledActions.Add(this); }
        public void Disable() => enabledActions.Remove(this);

        internal static void Raise(string key, bool down)
        {
            foreach (var action in enabledActions.ToList())
                if (action.binding == "<Keyboard>/" + key) (down ? action.performed : action.canceled)?.Invoke(new CallbackContext());
        }

        /// <summary>
        /// Carries no data here, unlike Unity, whose context gives the action, the control and a
        /// way to read its value.
        /// </summary>
        public struct CallbackContext { }
    }
}
