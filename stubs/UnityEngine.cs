// Stand-in for the Unity engine (UnityEngine): the objects, components, maths, time, input,
// physics and IMGUI members that the plug-in calls, in plain form. Engine, at the end, is the
// stand-in's own player loop, which the example and the tests drive frame by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public Object() { Engine.Live.Add(this); }

        public string name { get; set; } = string.Empty;

        // Destroy acts at once; a destroyed object compares equal to null, as in Unity.
        public static void Destroy(Object obj) { if (!(obj is null) && !obj.destroyed) obj.OnDestroyed(); }

        /// <summary>
        /// Unity delays the actual destruction until after the current Update loop; this stub marks
        /// the object destroyed on the spot.
        /// </summary>
        internal virtual void OnDestroyed() { destroyed = true; }

        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Unity's Equals treats a destroyed object as equal to null, as == does; this stub
        /// compares references only, so destroyed.Equals(null) is false here.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnDisable or OnEnable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            // Unity also calls OnEnable right after Awake for a component added to an active
            // object; this stub calls Awake alone.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        /// <summary>
        /// Includes components on inactive children, whereas Unity's parameterless
        /// GetComponentsInChildren skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            _components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInParent<T>() where T : class =>
            GetComponent<T>() ?? (transform.parent == null ? null : transform.parent.gameObject.GetComponentInParent<T>());

        internal void Remove(Component component) { _components.Remove(component); }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (var component in _components.ToArray()) Destroy(component);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Vector3 _forward = Vector3.forward;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        // Rotation and scale are left out: a child sits at its parent's position plus its own.
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 forward { get => _forward; set => _forward = value.normalized; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any live camera, even a disabled one; Unity's Camera.main is the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault();
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public class CanvasRenderer : Component { }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        public Material material { get; } = new Material();
    }

    public class Collider : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().Where(obj => !obj.destroyed).ToArray();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) { Resize(width, height); }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color[newWidth * newHeight];
        }

        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }
        /// <summary>
        /// Empty here; Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Only the size is read: from the IHDR chunk that follows the PNG signature.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Data that is not PNG fails here, while Unity's LoadImage also accepts JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Resize(Read(16), Read(20));
            return true;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        // The only collider is the ground: the plane y = 0, facing up.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored here, whereas Unity skips
            // colliders outside the mask.
            hitInfo = default;
            direction = direction.normalized;
            if (origin.y < 0f || direction.y >= 0f) return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + direction * distance, normal = Vector3.up, distance = distance };
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sin(float value) => (float)Math.Sin(value);
        public static float Cos(float value) => (float)Math.Cos(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return Lerp(from, to, t * t * (3f - 2f * t));
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // The maximum is excluded, as Unity's integer Range does.
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1f, 0f, 0f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here; Unity reports the current window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode { None = 0, Escape = 27, F = 102, G = 103 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Keys.Contains(key);
        public static bool GetMouseButtonDown(int button) => Engine.ClickButton == button;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }

        public static GUIStyle none { get; } = new GUIStyle();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public class Event
    {
        /// <summary>
        /// Always present in this stub, while in Unity Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get; } = new Event();
        public Vector2 mousePosition { get; internal set; }
    }

    // Nothing is rendered: a label is recorded in Engine.Labels and a button answers the click
    // that Engine.Click queued for this frame.
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text) { Engine.Labels.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Engine.Labels.Add(text); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) { }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Engine.ClickButton == 0 && position.Contains(Event.current.mousePosition);
    }

    /// <summary>
    /// The stand-in's player loop. Step advances the clocks, then calls Update and then OnGUI on
    /// every enabled MonoBehaviour of an active GameObject. Keys and clicks queued before a Step
    /// act during that Step only.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> QueuedKeys = new HashSet<KeyCode>();
        private static Vector2? _queuedClick;
        private static int _queuedButton = -1;
        internal static int ClickButton = -1;

        /// <summary>The strings that GUI.Label drew during the last Step.</summary>
        public static List<string> Labels { get; } = new List<string>();

        public static void Reset()
        {
            foreach (var obj in Live.ToArray()) Object.Destroy(obj);
            Live.Clear();
            QueuedKeys.Clear();
            _queuedClick = null;
            Labels.Clear();
            // Time never runs back; the real-time clock moves past any cache timed on it.
            Time.realtimeSinceStartup += 10f;
        }

        public static void PressKey(KeyCode key) { QueuedKeys.Add(key); }

        public static void Click(Vector2 screenPoint, int button = 0)
        {
            _queuedClick = screenPoint;
            _queuedButton = button;
        }

        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Keys.UnionWith(QueuedKeys);
            QueuedKeys.Clear();
            if (_queuedClick.HasValue) { Event.current.mousePosition = _queuedClick.Value; ClickButton = _queuedButton; }
            _queuedClick = null;
            Live.RemoveAll(obj => obj.destroyed);
            CallAll("Update");
            Labels.Clear();
            // OnGUI runs once per Step here; Unity calls it once per GUI event, often several
            // times a frame.
            CallAll("OnGUI");
            Keys.Clear();
            ClickButton = -1;
        }

        private static void CallAll(string method)
        {
            foreach (var behaviour in Live.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, method);
        }

        internal static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
