// A plain stand-in for the Unity engine, which is not rebuilt here: only the members that
// src/Plugin.cs calls and that the example needs to set up a world. Nothing is rendered: GUI
// records each draw as one line of text in GUI.Drawn, which the example prints and tests read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
                foreach (Component c in go.components) c.destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        public static T FindObjectOfType<T>() where T : Component =>
            GameObject.Live.SelectMany(g => g.live).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal static IEnumerable<GameObject> Live => all.Where(g => !g.destroyed);
        internal IEnumerable<Component> live => components.Where(c => !c.destroyed);
        public string name;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            c.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>() => live.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named method, public or not, on every component that has one.</summary>
        public void SendMessage(string method)
        {
            foreach (Component c in components.ToArray())
                c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public void SendMessage(string method) => gameObject.SendMessage(method);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() =>
            GameObject.Live.Where(g => g.transform.IsChildOf(transform)).SelectMany(g => g.live).OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        private Vector3 _forward = new Vector3(0f, 0f, 1f);
        /// <summary>World position; a child does not move with its parent.</summary>
        public Vector3 position;
        public Transform parent;
        public Vector3 forward { get => _forward; set => _forward = value.normalized; }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>A box at its transform's position, moved by center and as large as size.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class AudioSource : Behaviour
    {
        public float maxDistance = 500f;
    }

    public class Camera : Behaviour
    {
        private const float VerticalFieldOfView = 60f;

        public static Camera main => FindObjectOfType<Camera>();

        /// <summary>
        /// Perspective projection onto Screen.width x Screen.height: x to the right and y up from
        /// the bottom left corner in pixels, z the depth in front of the camera in metres.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            Vector3 fwd = transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 up = Vector3.Cross(fwd, right);
            Vector3 d = point - transform.position;
            float z = Vector3.Dot(d, fwd);
            float scale = Screen.height / 2f / MathF.Tan(VerticalFieldOfView / 2f * MathF.PI / 180f) / z;
            return new Vector3(Screen.width / 2f + Vector3.Dot(d, right) * scale,
                               Screen.height / 2f + Vector3.Dot(d, up) * scale, z);
        }
    }

    public static class Physics
    {
        /// <summary>Every enabled collider, not destroyed, whose bounds touch the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            GameObject.Live.SelectMany(g => g.live).OfType<Collider>()
                .Where(c => c.enabled && c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : this;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>
        /// Degrees from one vector to the other, positive when the turn around axis is clockwise
        /// seen from the axis' tip: with axis up, when to lies right of from.
        /// </summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float cos = Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f);
            float angle = MathF.Acos(cos) * 180f / MathF.PI;
            return Dot(axis, Cross(from, to)) < 0f ? -angle : angle;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        /// <summary>Squared distance from the point to the nearest point of the box.</summary>
        public float SqrDistance(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            var near = new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
            return (p - near).sqrMagnitude;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    /// <summary>The host moves time on; the engine would advance it every frame.</summary>
    public static class Time
    {
        public static float time;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => "rgba(" + F(r) + ", " + F(g) + ", " + F(b) + ", " + F(a) + ")";
        internal static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() =>
            "(" + Color.F(x) + ", " + Color.F(y) + ", " + Color.F(width) + " x " + Color.F(height) + ")";
    }

    /// <summary>Holds only the rotation in degrees that GUIUtility.RotateAroundPivot adds.</summary>
    public struct Matrix4x4
    {
        internal float rotation;
    }

    public enum TextAnchor { MiddleLeft, MiddleRight, LowerCenter }
    public enum TextClipping { Overflow }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum EventType { Repaint }

    /// <summary>The host sets current to the event being handled.</summary>
    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    /// <summary>Nothing is rendered, so its pixels are not kept.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class GUI
    {
        /// <summary>One line for each draw since the host last cleared it.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static Color color = Color.white;
        public static Matrix4x4 matrix;
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Drawn.Add("Label \"" + text.Replace("\n", "\\n") + "\" " + position + " " + color +
                      " size " + style.fontSize + " " + style.alignment);

        public static void DrawTexture(Rect position, Texture image) =>
            Drawn.Add("DrawTexture " + image.GetInstanceID() + " " + position + " " + color +
                      " rotated " + Color.F(matrix.rotation));
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) => GUI.matrix.rotation += angle;
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextClipping clipping;
        public bool wordWrap;
        public int fontSize;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            alignment = other.alignment;
        }
    }
}
