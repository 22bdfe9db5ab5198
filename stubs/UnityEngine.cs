// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, .Rendering, .Events).
// Not the engine and not a renderer: a plain working model of what the plugins and the host's part
// call - the object tree and its transforms, components found up and down the tree, active state,
// Destroy, scenes, collider bounds and overlap queries, materials as property bags, coroutines and
// time. Unity messages (Awake, Update, LateUpdate, OnDestroy) are called by name, as Unity does.
// EngineLoop is the stand-in's own entry point for the host's part: it ticks frames and resets the
// world; a level is loaded through SteamVR_LoadLevel.Begin (FistVR.cs), as the game does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string _name = "";

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// Removes the object immediately, unlike Unity, which destroys it at the end of the
        /// current frame. Code after a Destroy call here already sees the object as null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component c)
            {
                if (c is Transform) return; // Unity refuses to destroy a Transform on its own
                c.gameObject.components.Remove(c);
                c.Kill();
            }
            else
            {
                obj.destroyed = true;
                Live.Remove(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Any object marks the root of its whole tree as kept, unlike Unity, which keeps only
            // root objects or components on them and only warns for a child.
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live)
            {
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid())) return t;
            }
            return null;
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left }
    public enum TextureFormat { ARGB32 = 5 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            transform = new Transform();
            transform.Attach(this);
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(transform.root.gameObject.sceneHandle); } }

        public void SetActive(bool value)
        {
            _active = value;
            if (value) transform.WakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        /// <summary>
        /// Inactive objects are searched too, unlike Unity's GetComponentInParent, which skips them
        /// by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in transform.Tree())
            {
                if (includeInactive || go.activeInHierarchy) list.AddRange(go.components.OfType<T>());
            }
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 half = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f)
                : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f)
                : new Vector3(0.5f, 0.5f, 0.5f);
            // The mesh holds only two opposite corners, enough for its bounds, while Unity's
            // primitives carry full vertex and triangle lists.
            var mesh = new Mesh { name = type.ToString(), vertices = new[] { -half, half } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) c.Kill();
            components.Clear();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; private set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            owner.components.Add(this);
        }

        /// <summary>
        /// Awake is the only start-up message sent. OnEnable and Start, which Unity also calls,
        /// never run here.
        /// </summary>
        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            EngineLoop.Send(this, "Awake");
        }

        internal void Kill()
        {
            if (destroyed) return;
            if (awoken) EngineLoop.Send(this, "OnDestroy");
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// There is no check that the object is active, unlike Unity, which refuses to start a
        /// coroutine on an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.Step(co);
            if (!co.done) EngineLoop.coroutines.Add(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.coroutines) if (co.owner == this) co.done = true;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return _parent; } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(v.x, localScale.x), Divide(v.y, localScale.y), Divide(v.z, localScale.z));
        }

        private static float Divide(float a, float b) { return b == 0f ? 0f : a / b; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (_parent != null) _parent.children.Remove(this);
            _parent = parent;
            if (parent != null)
            {
                parent.children.Add(this);
                gameObject.sceneHandle = parent.gameObject.scene.handle;
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            if (gameObject.activeInHierarchy) WakeTree();
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return gameObject;
            foreach (Transform child in children.ToArray())
                foreach (GameObject go in child.Tree()) yield return go;
        }

        internal void WakeTree()
        {
            foreach (GameObject go in Tree())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray()) if (!c.destroyed) c.Wake();
            }
        }

        // The world-space box around a box given in this transform's local space.
        internal Bounds WorldBounds(Vector3 center, Vector3 extents)
        {
            var b = new Bounds(TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z);
                b.Encapsulate(TransformPoint(center + corner));
            }
            return b;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return transform.WorldBounds(center, size * 0.5f); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = Math.Abs(radius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                float r = Math.Abs(radius);
                Vector3 extents = new Vector3(r, r, r);
                // Each axis of this box is scaled separately, whereas Unity scales a capsule's
                // radius by the larger of the two cross-axis scales. With scale (1, 1, 2), radius
                // 0.5 and direction 1, the world x extent is 0.5 here but 1 in Unity.
                extents[direction] = Mathf.Max(Math.Abs(height) * 0.5f, r);
                return transform.WorldBounds(center, extents);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds { get { return sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : transform.WorldBounds(sharedMesh.bounds.center, sharedMesh.bounds.extents); } }
    }

    public static class Physics
    {
        internal static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // The pair stays ignored across deactivation, unlike Unity, which drops the ignore
            // state when a collider is deactivated.
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return ignored.Contains((collider1, collider2));
        }

        // Every enabled collider on an active object whose bounds reach into the sphere.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Object.Live.OfType<Collider>().ToArray())
            {
                if (count >= results.Length) break;
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                Vector3 nearest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((nearest - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }

        // The engine's built-in font; no other built-in resource is used.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || path != "Arial.ttf") return null;
            if (!Builtin.TryGetValue(path, out Object found)) Builtin[path] = found = new Font("Arial");
            return (T)found;
        }
    }

    public sealed class Shader : Object
    {
        // The engine's built-in shaders: name, render queue, the properties they have.
        private static readonly Dictionary<string, (int, string[])> BuiltinShaders = new Dictionary<string, (int, string[])>
        {
            { "Standard", (2000, new[] { "_Color", "_MainTex" }) },
            { "Unlit/Transparent", (3000, new[] { "_MainTex" }) },
            { "Legacy Shaders/Transparent/Diffuse", (3000, new[] { "_Color", "_MainTex" }) },
            { "Sprites/Default", (3000, new[] { "_Color", "_MainTex" }) },
            { "UI/Default", (3000, new[] { "_Color", "_MainTex" }) },
            { "GUI/Text Shader", (3000, new[] { "_Color", "_MainTex" }) },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal string[] properties;
        public int renderQueue { get; private set; }

        public static Shader Find(string name)
        {
            if (Loaded.TryGetValue(name, out Shader shader)) return shader;
            if (!BuiltinShaders.TryGetValue(name, out var info)) return null;
            return Loaded[name] = new Shader { name = name, renderQueue = info.Item1, properties = info.Item2 };
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { _pixels[y * _width + x] = color; }
        public Color GetPixel(int x, int y) { return _pixels[y * _width + x]; }
        public void Apply() { }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get { return _renderQueue >= 0 || shader == null ? _renderQueue : shader.renderQueue; } set { _renderQueue = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return shader != null && Array.IndexOf(shader.properties, name) >= 0; }
        public void SetColor(string name, Color value) { _values[name] = value; }
        public Color GetColor(string name) { return _values.TryGetValue(name, out object v) && v is Color c ? c : Color.white; }
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public Texture GetTexture(string name) { return _values.TryGetValue(name, out object v) ? v as Texture : null; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }

        // Normals are not modelled: nothing in the stand-in draws.
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // World bounds of what the object shows: its text, else its mesh.
        public Bounds bounds
        {
            get
            {
                TextMesh text = GetComponent<TextMesh>();
                if (text != null) return text.WorldBounds();
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return transform.WorldBounds(filter.sharedMesh.bounds.center, filter.sharedMesh.bounds.extents);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Font : Object
    {
        private Material _material;

        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material
        {
            get { return _material ?? (_material = new Material(Shader.Find("GUI/Text Shader")) { name = name + " Material" }); }
            set { _material = value; }
        }

        // Unity takes the first of the names that the system has; this machine is taken to have them all.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return fontnames == null || fontnames.Length == 0 ? null : new Font(fontnames[0]);
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;

        // A line is a tenth of the font size times characterSize high, a glyph half as wide.
        internal Bounds WorldBounds()
        {
            if (string.IsNullOrEmpty(text)) return new Bounds(transform.position, Vector3.zero);
            string[] lines = text.Split('\n');
            float lineHeight = characterSize * (fontSize > 0 ? fontSize : 16) * 0.1f;
            float width = lines.Max(l => l.Length) * lineHeight * 0.5f;
            float height = lines.Length * lineHeight;
            int column = (int)anchor % 3, row = (int)anchor / 3;
            var center = new Vector3(width * (0.5f - column * 0.5f), height * (row * 0.5f - 0.5f), 0f);
            return transform.WorldBounds(center, new Vector3(width * 0.5f, height * 0.5f, 0f));
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get { return Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera"); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Unity] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Unity error] " + message); }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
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

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public float this[int index]
        {
            get { return index == 0 ? x : index == 1 ? y : z; }
            set { if (index == 0) x = value; else if (index == 1) y = value; else z = value; }
        }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }

        public override string ToString()
        {
            // Three decimals, unlike Unity's default Vector3.ToString, which prints fewer.
            return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        // Unity turns about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f == Vector3.zero) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r == Vector3.zero) r = Vector3.Cross(Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size { get { return extents * 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    // The host's part of the engine: ticks frames (Update, coroutines, LateUpdate) and resets the world.
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// FixedUpdate is never sent and no physics is stepped here, unlike Unity's frame.
        /// </summary>
        public static void Tick(float deltaTime = 1f / 60f)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Behaviour[] live = Object.Live.OfType<Behaviour>().ToArray();
            foreach (Behaviour b in live) if (Runs(b)) Send(b, "Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                // A destroyed owner ends the coroutine, but an inactive one only pauses it until
                // reactivated, unlike Unity, which stops coroutines when the object is
                // deactivated.
                if (co.done || co.owner == null) co.done = true;
                else if (co.owner.gameObject.activeInHierarchy && Time.time >= co.resumeAt) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (Behaviour b in live) if (Runs(b)) Send(b, "LateUpdate");
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Tick(deltaTime);
        }

        // A new world, as if the game had just started: every object gone, one empty active scene.
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            coroutines.Clear();
            Physics.ignored.Clear();
            SceneManager.Reset();
        }

        private static bool Runs(Behaviour b) { return b != null && b.enabled && b.awoken && b.gameObject.activeInHierarchy; }

        internal static void Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) { co.done = true; return; }
                // Any other yielded value resumes next tick, including a nested IEnumerator or
                // Coroutine, unlike Unity, which waits for a nested coroutine to finish.
                co.resumeAt = co.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            }
            catch (Exception e)
            {
                co.done = true;
                Debug.LogError(e);
            }
        }

        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle) { this.handle = handle; }

        public string name { get { return SceneManager.Names.TryGetValue(handle, out string n) ? n : null; } }
        public bool IsValid() { return SceneManager.Names.ContainsKey(handle); }
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static int _active;
        private static int _lastHandle;

        static SceneManager() { Reset(); }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return new Scene(_active); }

        // A single-mode load: the old scene's objects go, except those kept by DontDestroyOnLoad.
        internal static void LoadScene(string sceneName)
        {
            int old = _active;
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == old).ToArray())
                Object.Destroy(go);
            Names.Remove(old);
            _active = ++_lastHandle;
            Names[_active] = sceneName;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            Names.Clear();
            Names[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            _active = ++_lastHandle;
            Names[_active] = "Boot";
        }
    }
}
