// Stand-in for the Unity engine (UnityEngine) as the mod calls it: objects, components and a scene
// of live GameObjects, a clock that moves only when a frame is stepped, input state that the host or
// a test sets, and an IMGUI that records what it draws. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _ids;
        private readonly int _id = ++_ids;
        private string _name = "";
        internal bool Dead;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
            => (a is null || a.Dead) ? (b is null || b.Dead) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destroy takes effect at once here, the same as DestroyImmediate. Unity waits until the
        /// end of the current frame, so in this stub a destroyed object already compares equal to
        /// null on the very next line.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform)) { c.Dead = true; c.gameObject.Components.Remove(c); }
            else if (o != null) o.Dead = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => GameObject.Scene.ToList().Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; }

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject gets a RectTransform here. In Unity, an object outside a UI
            // hierarchy gets a plain Transform.
            transform = new RectTransform();
            Attach(transform);
            Scene.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => _active = on;

        private void Attach(Component c) { c.gameObject = this; Components.Add(c); }
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return transform as T;
            var c = new T();
            Attach(c);
            return c;
        }
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(Components.OfType<T>());
            foreach (var child in transform.Children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        /// <summary>
        /// Unity's primitive also gets a MeshFilter with the cube mesh, a BoxCollider and a default
        /// material. This stub adds only a MeshRenderer whose sharedMaterial stays null and a plain
        /// Collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        internal void Kill()
        {
            if (Dead) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.Kill();
            transform.SetParent(null, false);
            foreach (var c in Components) c.Dead = true;
            Dead = true;
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { }
    public class Renderer : Component { public bool enabled { get; set; } = true; }
    public class MeshRenderer : Renderer { public Material sharedMaterial { get; set; } }
    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera. This stub has no tags, so it
        /// returns the first enabled camera on any active object, or null if there is none.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        // Rotation and scale are not rebuilt: a position is its parent's plus its own.
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var at = position;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = at;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Shader : Object
    {
        // The game renders with URP, so its two lit shaders are there.
        public static Shader Find(string name)
            => name.StartsWith("Universal Render Pipeline/") ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader s) { shader = s; }
        public Shader shader { get; }
        public Color color { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        // URP Lit's properties; the Standard shader's names are not on it.
        public bool HasProperty(string n) => n is "_BaseColor" or "_Metallic" or "_Smoothness" or "_EmissionColor";
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetFloat(string n, float f) => _props[n] = f;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public static class Resources
    {
        /// <summary>
        /// Unity's FindObjectsOfTypeAll also returns assets, hidden objects and objects that are
        /// not components. Here it finds only components on the scene's GameObjects, inactive ones
        /// included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public class Texture : Object { public int width { get; protected set; } }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Unity's whiteTexture is opaque white. This one's pixels are all default Color32 values,
        /// so every channel, alpha included, is 0.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        private Color32[] _pixels;
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { width = w; _pixels = new Color32[w * h]; }
        public void SetPixels32(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> px) => _pixels = px.ToArray();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored and the sprite keeps only its texture. Unity's sprite is
        /// cut to the rect and pivots at the given point.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect r, Vector2 pivot) => new Sprite { texture = tex };
    }

    public class AudioClip : Object { }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>Steps one frame of dt seconds; only the host or a test does this.</summary>
        public static void Step(float dt) { frameCount++; unscaledTime += dt; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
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
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        // Kept as the Euler angles it was made from; nothing here rotates.
        public Vector3 eulerAngles;
        public static Quaternion Euler(Vector3 e) => new Quaternion { eulerAngles = e };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Unity rounds each clamped channel times 255, but this stub truncates. For example, 0.5
        /// gives 127 here against 128 in Unity.
        /// </summary>
        public static implicit operator Color32(Color c)
            => new Color32((byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f), (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(Mathf.Clamp01(c.a) * 255f));
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public enum KeyCode
    {
        Backspace = 8, Return = 13, Space = 32, Quote = 39, Minus = 45, Period = 46,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap }
    public enum TextureFormat { RGBA32 = 4 }
    public enum PrimitiveType { Cube }
    public enum CursorLockMode { None, Locked }
    [Flags] public enum HideFlags { DontUnloadUnusedAsset = 32 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

    /// <summary>Legacy input: reads the state that the host or a test sets, and throws once Throws is set.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly Dictionary<int, int> Clicks = new Dictionary<int, int>();
        private static Vector3 _mouse;
        private static (string Text, int Frame) _typed;
        /// <summary>Under IL2CPP with only the new Input System, every legacy read throws.</summary>
        public static bool Throws;

        private static T Read<T>(T v) => Throws ? throw new InvalidOperationException("Input System package only") : v;
        public static bool GetKeyDown(KeyCode k) => Read(Down.TryGetValue(k, out var f) && f == Time.frameCount);
        public static bool GetKey(KeyCode k) => Read(Held.Contains(k));
        public static bool GetMouseButtonDown(int b) => Read(Clicks.TryGetValue(b, out var f) && f == Time.frameCount);
        public static string inputString => Read(_typed.Frame == Time.frameCount ? _typed.Text : "");
        public static Vector3 mousePosition { get => Read(_mouse); set => _mouse = value; }

        /// <summary>Presses k this frame; it stays held until Release.</summary>
        public static void Press(KeyCode k) { Down[k] = Time.frameCount; Held.Add(k); }
        public static void Release(KeyCode k) => Held.Remove(k);
        public static void Click(int button) => Clicks[button] = Time.frameCount;
        public static void Type(string text) => _typed = (text, Time.frameCount);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            alignment = other.alignment; richText = other.richText; normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        /// <summary>A line is fontSize * 1.2 high and holds width / (fontSize / 2) characters.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = wordWrap ? Math.Max(1, (content.text.Length + perLine - 1) / perLine) : 1;
            return lines * fontSize * 1.2f;
        }
    }

    public class GUISkin { public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } }; }

    /// <summary>Records each draw (where, in which colour, what text) in Drawn, so it can be read back.</summary>
    public static class GUI
    {
        public static readonly List<(Rect Rect, Color Color, string Text)> Drawn = new List<(Rect, Color, string)>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void DrawTexture(Rect r, Texture t) => Drawn.Add((r, color, null));
        /// <summary>
        /// Unity tints a label by GUI.color as well. This stub records only the style's text
        /// colour, and DrawTexture records GUI.color untouched.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Drawn.Add((r, style.normal.textColor, text));
    }

    public class TerrainData : Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<TreeInstance> treeInstances { get; set; } = new TreeInstance[0];
        public Vector3 size { get; set; }
    }

    public struct TreeInstance
    {
        /// <summary>0..1 across the terrain's size.</summary>
        public Vector3 position;
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Vector3 GetPosition() => transform.position;
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Terrain> activeTerrains
            => FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray();
    }
}
