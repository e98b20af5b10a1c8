// Stand-in for the Unity engine (UnityEngine.dll): the objects, components, maths, time, input and
// image types that the mod calls, plus a stand-in-only fixed-step loop (Time.Step).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity also makes a destroyed object test false. In this stub only a null reference does,
    /// since nothing else is checked.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        // As in Unity, a missing object tests false.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs Awake, then OnEnable, as Unity does for an active object.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            component.Invoke("Awake");
            if (component is Behaviour behaviour)
            {
                Behaviour.all.Add(behaviour);
                behaviour.enabled = true;
            }
            return component;
        }

        public T GetComponent<T>() where T : class =>
            components.Find(component => component is T) as T;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        // Calls a message method (public or private) by name, as Unity does.
        internal void Invoke(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> all = new List<Behaviour>();
        private bool isEnabled;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) { return; }
                isEnabled = value;
                Invoke(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float fixedTime { get; private set; }
        /// <summary>
        /// This stub fixes the step at 1/60 s and makes it read-only. Unity's fixedDeltaTime can be
        /// set and starts at 0.02 s.
        /// </summary>
        public static float fixedDeltaTime => 1f / 60f;
        private static int steps;

        // Stand-in only: runs fixed steps at 60 Hz; every second one is also a 30 fps render frame
        // (Update).
        public static void Step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                fixedTime += fixedDeltaTime;
                steps++;
                foreach (var behaviour in Behaviour.all.ToArray())
                {
                    if (behaviour.enabled) { behaviour.Invoke("FixedUpdate"); }
                }
                if (steps % 2 != 0) { continue; }
                foreach (var behaviour in Behaviour.all.ToArray())
                {
                    if (behaviour.enabled) { behaviour.Invoke("Update"); }
                }
            }
        }

        // Stand-in only: steps for the given number of seconds.
        public static void Run(float seconds) => Step(Mathf.RoundToInt(seconds / fixedDeltaTime));
    }

    public enum KeyCode { None = 0, Space = 32, E = 101, F = 102, G = 103 }

    public static class Input
    {
        // Stand-in only: the keys the host holds down.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity uses them to build the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped in this stub, while a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Only PNG is read: the size comes from the IHDR chunk that follows the signature.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            // No pixels are decoded here: only width and height are taken from the header. Unity
            // decodes the image data and also accepts JPG.
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
}
