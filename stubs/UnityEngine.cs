// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.SceneManagement): game
// objects and components with Unity's messages (Awake, OnEnable, OnDisable, Start, Update, OnDestroy,
// OnApplicationQuit, called by name), frames of 1/60 s, prefabs copied by Instantiate, scene loads, the
// log, quitting and a speaker that keeps what it plays. No rendering, physics or assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        // The engine's clock, in seconds, and what Destroy(obj, t) will take when it reaches their time.
        internal static float Clock;
        internal static readonly Dictionary<Object, float> Doomed = new Dictionary<Object, float>();

        /// <summary>Host's side: whether Destroy has taken it.</summary>
        public bool IsDestroyed => destroyed;

        /// <summary>Copies the object's hierarchy: fields copied, references inside it pointed at the copies; the copy wakes.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var copies = new Dictionary<object, object>();
            GameObject copy = Clone(original, copies);
            copy.name += "(Clone)";
            foreach (var pair in copies)
                if (pair.Key is Component from && from is not Transform) CopyFields(from, pair.Value, copies);
            copy.transform.SetParent(parent);
            return copy;
        }

        private static GameObject Clone(GameObject original, Dictionary<object, object> copies)
        {
            var copy = new GameObject(original.name);
            copy.SetActiveQuietly(original.activeSelf);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (Component c in original.Components.Skip(1))
                copies[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in original.transform)
                Clone(child.gameObject, copies).transform.Adopt(copy.transform);
            return copy;
        }

        // Like Unity's serializer: references to objects and plain values are copied, [Serializable]
        // classes are cloned, and any other object keeps what the copy's constructor made.
        private static void CopyFields(object from, object to, Dictionary<object, object> copies)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    if (value is Object o) f.SetValue(to, copies.GetValueOrDefault(o, o));
                    else if (value is string || f.FieldType.IsValueType) f.SetValue(to, value);
                    else if (value != null && f.FieldType.IsDefined(typeof(SerializableAttribute)))
                        f.SetValue(to, typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null));
                }
        }

        /// <summary>Takes the object and its children out of the scene and out of its parent.</summary>
        public static void Destroy(Object obj)
        {
            // Takes effect at once here: OnDestroy runs and the object leaves its parent right
            // away, while Unity delays destruction to the end of the current frame's update. A
            // component passed in is only marked and stays on its object, while Unity removes it.
            obj.destroyed = true;
            if (obj is not GameObject go) return;
            foreach (Component c in go.GetComponentsInChildren<Component>().Where(c => c.awake)) c.Send("OnDestroy");
            go.Sync();
            go.transform.Adopt(null);
        }

        public static void Destroy(Object obj, float t) => Doomed[obj] = Clock + t;

        /// <summary>
        /// Does nothing here. In Unity it keeps the root object through a later scene load, and
        /// this stub's LoadScene unloads nothing anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object => Live<T>().FirstOrDefault();

        internal static IEnumerable<T> Live<T>() =>
            GameObject.All.Where(g => g.live && g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToList();
    }

    public class Component : Object
    {
        internal bool awake, on, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Calls the message method of that name, private ones too, as Unity does.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null)
                {
                    m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool prefab;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool live => !destroyed && (transform.parent == null ? !prefab : transform.parent.gameObject.live);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        /// <summary>Host's side: a prefab, outside the scene and its frames until Instantiate copies it.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { prefab = true };

        public T AddComponent<T>() where T : Component, new()
        {
            T c = Attach(new T());
            Sync();
            return c;
        }

        internal T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() =>
            GetComponent<T>() ?? transform.Cast<Transform>().Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        internal IEnumerable<T> GetComponentsInChildren<T>() =>
            Components.OfType<T>().Concat(transform.Cast<Transform>().SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToList();

        public void SetActive(bool value)
        {
            activeSelf = value;
            Sync();
        }

        internal void SetActiveQuietly(bool value) => activeSelf = value;

        // Awake and OnEnable the first time a component is live and active, OnEnable again each
        // time it comes back, OnDisable when it goes: for this object and its children.
        internal void Sync()
        {
            bool active = live && activeInHierarchy;
            foreach (Component c in Components.ToList())
            {
                if (active && !c.on)
                {
                    c.on = true;
                    if (!c.awake)
                    {
                        c.awake = true;
                        c.Send("Awake");
                    }
                    c.Send("OnEnable");
                }
                else if (!active && c.on)
                {
                    c.on = false;
                    c.Send("OnDisable");
                }
            }
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.Sync();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            Adopt(newParent);
            gameObject.Sync();
        }

        internal void Adopt(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public static class Application
    {
        /// <summary>Host's side: true once Quit has run.</summary>
        public static bool HasQuit { get; private set; }

        public static void Quit()
        {
            foreach (Component c in Object.Live<Component>()) c.Send("OnApplicationQuit");
            HasQuit = true;
        }

        /// <summary>Host's side: one frame. Start once before a component's first Update, then Update; then what is due to be destroyed.</summary>
        public static void RunFrame()
        {
            IEnumerable<Component> live = Object.Live<Component>();
            foreach (Component c in live.Where(c => !c.started))
            {
                c.started = true;
                c.Send("Start");
            }
            foreach (Component c in live) c.Send("Update");
            Object.Clock += 1 / 60f;
            foreach (var due in Object.Doomed.Where(d => d.Value <= Object.Clock).ToList())
            {
                Object.Doomed.Remove(due.Key);
                Object.Destroy(due.Key);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors print like any other log line, with no level marked, unlike Unity's
        /// console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is ignored: AddComponent adds nothing more here, while Unity also adds the
        /// required component.
        /// </summary>
        public RequireComponent(Type type) { }
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color cyan => new Color(0, 1, 1, 1);
    }

    public record struct Rect(float x, float y, float width, float height);

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public byte[] rawData;

        /// <summary>
        /// The format and mip chain are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void LoadRawTextureData(byte[] data) => rawData = data;
        /// <summary>
        /// Empty here; in Unity, Apply uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class AudioClip : Object
    {
        public int channels, frequency;
        public float[] data;
        public int samples => data.Length;
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples] };

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples, samples.Length);
            return true;
        }
    }

    public class AudioSource : MonoBehaviour
    {
        /// <summary>Host's side: every clip played, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip)
        {
            played.Add(clip);
            Console.WriteLine($"[Speaker] {clip.name}: {clip.samples} samples, {clip.channels} channel(s), {clip.frequency} Hz");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Only raises sceneLoaded, at once: no scene's objects are unloaded or created, while
        /// Unity loads the scene in the next frame and, in Single mode, replaces the current one.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
