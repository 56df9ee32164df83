/*
 * Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): only the types and members the
 * plugin, its capture patches and the example use. Objects have identity, names and instance ids,
 * and compare equal to null once destroyed; GameObjects hold components in a transform tree;
 * Destroy takes effect at the end of the frame; Frame.Step advances Time and runs Update and
 * LateUpdate of active behaviours. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity objects, components, UI and timing that the plugin relies on. Objects are
    /// kept in a live list, and a destroyed one compares equal to null. Destroy queues an object
    /// until Frame.Step ends the frame. Frame.Step has no counterpart in Unity: it advances Time
    /// and sends Update and LateUpdate by reflection.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        protected Object() { Live.Add(this); }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object o)
        {
            if (!IsNull(o) && !DestroyQueue.Contains(o)) DestroyQueue.Add(o);
        }

        /// <summary>
        /// Does nothing here, since there are no scene loads. In Unity it keeps the object's root
        /// GameObject alive across a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                var o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A canvas or a UI graphic needs a RectTransform, as in Unity.
            bool rect = components.Any(t => t == typeof(RectTransform) || t == typeof(Canvas) || typeof(UI.Graphic).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, so no OnEnable or OnDisable is sent. A behaviour added while the
        /// object was inactive never gets Awake, whereas Unity calls Awake on its first activation.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only Awake is sent. Unity also calls OnEnable right after Awake and Start before the
            // behaviour's first Update, but neither of these ever runs in this stub.
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Call("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal void Remove(Component component) { _components.Remove(component); }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var component in _components.ToList()) component.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // Only OnDestroy is sent here, while Unity sends OnDisable to an enabled behaviour
            // before OnDestroy.
            if (this is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
            gameObject.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored, since no position is stored. When it is true, Unity
        /// adjusts the local position, rotation and scale to keep the world pose.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (parent != null) parent.Children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(0, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>A canvas spans the screen scaled by its CanvasScaler; any other rect follows its anchors.</summary>
        public Rect rect
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                if (canvas != null)
                {
                    var scaler = gameObject.GetComponent<UI.CanvasScaler>();
                    float factor = scaler != null ? scaler.ScaleFactor() : 1f;
                    return new Rect(0f, 0f, Screen.width / factor, Screen.height / factor);
                }
                var size = sizeDelta;
                if (parent is RectTransform p)
                {
                    var parentSize = p.rect;
                    size += new Vector2(parentSize.width * (anchorMax.x - anchorMin.x), parentSize.height * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Both sizes are settable here, so a resolution can be chosen. In Unity they are read-only
        /// and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledTime += seconds;
        }
    }

    /// <summary>The host's frame loop, which the engine would drive.</summary>
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Run("Update");
            Run("LateUpdate");
            Object.FlushDestroyed();
        }

        private static void Run(string message)
        {
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.Destroyed || !behaviour.isActiveAndEnabled) continue;
                // Unity logs what a behaviour throws and goes on with the next one.
                try { behaviour.Call(message); }
                catch (TargetInvocationException e) { Console.Out.WriteLine("[Error:Unity Log] " + e.InnerException); }
            }
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1754944E-38f * 8f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        private bool _readable = true;

        /// <summary>
        /// Width, height, format and mip chain are ignored, and this texture keeps no pixels,
        /// unlike Unity's.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// Stores no pixels. The only check kept is that a texture made unreadable by Apply throws.
        /// </summary>
        public void SetPixels32(Color32[] pixels)
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and the sprite is blank. Unity builds the sprite from the
        /// given region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal readonly HashSet<int> Properties;

        /// <summary>A shader is known by its name and the properties it declares.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
        }

        public static int PropertyToID(string property)
        {
            if (!Ids.TryGetValue(property, out var id)) Ids[property] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _keywords.UnionWith(source._keywords);
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public bool HasProperty(int id) => shader != null && shader.Properties.Contains(id);
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void SetColor(int id, Color value) { _values[id] = value; }
        public void SetFloat(int id, float value) { _values[id] = value; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Screen pixels per canvas unit: the width and height ratios blended in log space.</summary>
        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            double logWidth = Math.Log(Screen.width / referenceResolution.x, 2);
            double logHeight = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
        }
    }
}
