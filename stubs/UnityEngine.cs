/*
 * Stand-in for the Unity engine's core module, which can't be had here: only the members the
 * plug-in and the game's stand-in call. It renders nothing. Objects live in one list; a
 * GameObject holds its components; AddComponent runs Awake, Engine.RunFrame runs Update on every
 * live MonoBehaviour, and Destroy runs OnDestroy. A destroyed object compares equal to null, as in
 * Unity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// Unity defers the destruction until after the current frame's update loop, whereas this
        /// stub destroys at once, so OnDestroy runs and the object compares equal to null before
        /// Destroy returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;

            obj.destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        public static Object[] FindObjectsOfType(Type type) => Live.Where(type.IsInstanceOfType).ToArray();

        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null)
                return (a is null || a.destroyed) && (b is null || b.destroyed);

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => instanceId;
    }

    /// <summary>
    /// The stand-in's own entry point for what the engine's player loop does once a frame.
    /// </summary>
    public static class Engine
    {
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour != null && behaviour.enabled)
                    behaviour.SendEngineMessage("Update");
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Unity also returns inactive objects and loaded assets such as textures and materials;
        /// this stub returns only what FindObjectsOfType returns, the live list.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public Scene scene { get; }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T));
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.SendEngineMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// includeInactive is ignored, unlike Unity, where false skips components on inactive
        /// objects; this stub has no inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            IEnumerable<T> own = components.OfType<T>();
            return own.Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
                Destroy(child.gameObject);

            foreach (Component component in components.ToArray())
                Destroy(component);

            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed() => gameObject.RemoveComponent(this);
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        internal IEnumerable<Transform> Children => children;

        /// <summary>
        /// worldPositionStays is ignored and local position, rotation and scale are left as they
        /// are, unlike Unity, which changes them to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Calls an engine message such as Awake or Update, as the engine does: found by name on
        /// the component's class, whatever its access. An exception is logged and the frame goes on.
        /// </summary>
        internal void SendEngineMessage(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;

                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }

                return;
            }
        }

        internal override void OnDestroyed()
        {
            SendEngineMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = (Material[])value.Clone();
        }

        /// <summary>
        /// The first read clones the shared materials into this renderer's own instances, named
        /// "X (Instance)", and makes them its materials.
        /// </summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }

                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;

        /// <summary>
        /// Stand-in for a material loaded with the game's assets; its shader has a main texture and
        /// a colour.
        /// </summary>
        public Material(string name, Texture mainTexture)
        {
            this.name = name;
            properties = new Dictionary<string, object> { ["_MainTex"] = mainTexture, ["_Color"] = Color.white };
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Texture mainTexture
        {
            get => properties["_MainTex"] as Texture;
            set => properties["_MainTex"] = value;
        }

        public bool HasProperty(string name) => properties.ContainsKey(name);

        public void SetTexture(string name, Texture value) => properties[name] = value;

        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }

        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Allocates nothing and always reports success, and Release frees nothing, since nothing
        /// is drawn.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Accepts a PNG only: it checks the signature and takes the size from the IHDR chunk that
        /// must follow it. No pixels are decoded, since nothing is drawn.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;

            tex.width = ReadBigEndian(data, 16);
            tex.height = ReadBigEndian(data, 20);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        /// <summary>
        /// Stand-in only: how many one-shot sounds this source has played, since nothing is heard.
        /// </summary>
        public int playedOneShots { get; private set; }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null)
                playedOneShots++;
        }

        public void Stop()
        {
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}
