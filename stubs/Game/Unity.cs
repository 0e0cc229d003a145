// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events): plain objects and components,
// a clock and a camera that the host sets, and a renderer that only records what one Repaint draws.
// Only the members the plug-in calls, plus the few setters the host's part needs.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }

        // A component goes with its GameObject, as in Unity.
        private bool Alive => this is Component c ? !c.gameObject.destroyed : !destroyed;
        public static void Destroy(Object obj) { obj.destroyed = true; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = !(a is null) && a.Alive, aliveB = !(b is null) && b.Alive;
            return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        // The upper bound is excluded, as in Unity's integer Range.
        public static int Range(int min, int max) { lock (rng) return rng.Next(min, max); }
    }

    // The host advances the clock each frame.
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = ".";
        // No browser here: the address is printed.
        public static void OpenURL(string url) => System.Console.WriteLine("[browser] " + url);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    // A plain projection: the camera looks along +z from its position; z of the result is the depth.
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 d = world - transform.position;
            if (d.z <= 0f) return new Vector3(0f, 0f, d.z);
            float focal = Screen.height;
            return new Vector3(Screen.width / 2f + d.x * focal / d.z, Screen.height / 2f + d.y * focal / d.z, d.z);
        }
    }

    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize = 12;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        // Estimated from the font size: a character is about half a size wide, a line 1.25 sizes high.
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.5f, fontSize * 1.25f);

        public float CalcHeight(GUIContent content, float width)
        {
            int lines = wordWrap && width > 0f ? (int)System.Math.Ceiling(CalcSize(content).x / width) : 1;
            return System.Math.Max(1, lines) * fontSize * 1.25f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class Texture { }

    public class Texture2D : Texture
    {
        // No renderer reads the pixels, so none are kept.
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    // What one Repaint drew: a label's text, or null for a texture, with its place and alpha.
    public class Drawn
    {
        public string text;
        public Rect rect;
        public float alpha;
    }

    // No renderer: what is drawn is recorded so the host can print the screen as text.
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static readonly List<Drawn> drawn = new List<Drawn>();

        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(new Drawn { text = text, rect = position, alpha = color.a });
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content.text, style);
        public static void DrawTexture(Rect position, Texture image) => drawn.Add(new Drawn { rect = position, alpha = color.a });
    }
}
