// Stand-in for the UnityEngine members TelleTo calls: a plain object/component model, colours,
// textures as pixel arrays, and coroutines stepped by the host's frame loop. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        public Object() { lock (All) All.Add(this); }
        public virtual string name { get; set; }
        /// <summary>
        /// Only drops the object from the list Resources searches; Unity destroys it at the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object o) { lock (All) All.Remove(o); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        /// <summary>
        /// Searches only this object's own components and ignores includeInactive; Unity also
        /// searches the children.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>
        /// Nothing runs until the next StepCoroutines, and whatever is yielded is ignored, so a
        /// nested routine or wait lasts one step. Unity runs to the first yield at once and honours
        /// what is yielded.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Routine = routine };
            Running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine c) => Running.Remove(c);

        /// <summary>One frame of every running coroutine: each runs to its next yield.</summary>
        public static void StepCoroutines()
        {
            foreach (var c in Running.ToList())
                if (Running.Contains(c) && !c.Routine.MoveNext()) Running.Remove(c);
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// Always itself; Unity walks up to the topmost parent.
        /// </summary>
        public Transform root => this;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => _components.OfType<T>().ToArray();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Debug { }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    /// <summary>Pixels row 0 = bottom, as in the engine.</summary>
    public class Texture : Object
    {
        public int width, height;
        internal Color32[] Pixels;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; Pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] pixels) => Pixels = (Color32[])pixels.Clone();
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies a rectangle of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < src.width && sy < src.height && destX + x < width && destY + y < height)
                        Pixels[(destY + y) * width + destX + x] = src.Pixels[sy * src.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>
        /// Ignores depth, format and readWrite and always allocates a new texture; Unity reuses a
        /// pooled one when it can.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height, Pixels = new Color32[width * height] };
        public static void ReleaseTemporary(RenderTexture t) => Destroy(t);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies raw pixels without scaling, up to the smaller array; Unity scales the source to
        /// fill the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.Pixels, dest.Pixels, Math.Min(source.Pixels.Length, dest.Pixels.Length));
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.All) return Object.All.OfType<T>().ToArray();
        }
    }
}
