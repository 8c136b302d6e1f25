// Stand-in for the Unity engine (UnityEngine core, physics, meshes, scenes, JsonUtility): a plain
// object hierarchy with a frame loop, enough for the mod to run outside the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject g) g.transform.root.gameObject.keep = true; }
        /// <summary>
        /// Destruction happens at once: the object compares equal to null and OnDestroy runs before
        /// Destroy returns, where Unity defers both to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); (c as MonoBehaviour)?.Send("OnDestroy"); return; }
            var go = (GameObject)target;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            go.transform.SetParent(null, false); GameObject.all.Remove(go); go.destroyed = true;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) mb.Send("OnDestroy");
            foreach (var comp in go.components) comp.destroyed = true;
        }
        /// <summary>
        /// Components are copied by MemberwiseClone, so their fields are shallow copies. References
        /// into the original hierarchy keep pointing at the original, where Unity redirects them to
        /// the copy. Each clone gets Awake as it is attached, before its child objects exist and
        /// even when the copy is inactive.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            copy.transform.SetParent(parent, false);
            Transform from = original.transform, to = copy.transform;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (var comp in original.components.Where(x => !(x is Transform))) copy.Attach(comp.Clone());
            foreach (var child in from.children) Instantiate(child.gameObject, to);
            return copy;
        }
        public static T FindAnyObjectByType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name, params Type[] components)
        {
            this.name = name; transform = new RectTransform(); Attach(transform); all.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        public void SetActive(bool value) => activeSelf = value;
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component Attach(Component component)
        {
            component.gameObject = this; components.Add(component); (component as MonoBehaviour)?.Send("Awake"); return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            GetComponents<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeSelf).SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponent<T>() is T found && found != null ? found : transform.parent == null ? default : transform.parent.gameObject.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>
        /// Only Awake, Update, LateUpdate and OnDestroy are ever sent, so Start, OnEnable and
        /// OnDisable never run. Awake is sent on attach even for an inactive object, where Unity
        /// waits until the object is activated.
        /// </summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            method?.Invoke(this, null);
        }
        /// <summary>
        /// The routine runs to its end at once and what it yields is ignored, so waits take no time
        /// and a yielded inner routine is not run. Unity resumes the routine over later frames.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { while (routine.MoveNext()) { } }
    }

    /// <summary>The frame loop: each frame advances time, then runs Update and LateUpdate.</summary>
    public static class PlayerLoop
    {
        public static void Frame(float seconds = .1f)
        {
            Time.frameCount++; Time.clock += seconds;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var mb in GameObject.all.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()))
                    if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) mb.Send(message);
        }
        public static void Run(float seconds) { for (float t = 0; t < seconds - .001f; t += .1f) Frame(); }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; }
        /// <summary>
        /// Destroys every root object, kept ones included, and leaves the process running, unlike
        /// Unity, which ends the player.
        /// </summary>
        public static void Quit() { foreach (var g in GameObject.all.Where(g => g.transform.parent == null).ToList()) Object.Destroy(g); }
    }
    public static class Time { internal static double clock; public static float unscaledTime => (float)clock; public static double unscaledTimeAsDouble => clock; public static int frameCount { get; internal set; } }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Game] " + message);
        public static void LogError(object message) => Console.WriteLine("[Game error] " + message);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition; public Quaternion localRotation = Quaternion.identity; public Vector3 localScale = Vector3.one;
        public Transform root => parent == null ? this : parent.root;
        public Vector3 position { get => parent == null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => parent == null ? localRotation : parent.rotation * localRotation; set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion worldRotation = rotation;
            parent?.children.Remove(this); parent = newParent; newParent?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }
        public Vector3 TransformPoint(Vector3 point) { Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point); return parent == null ? p : parent.TransformPoint(p); }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parent != null) point = parent.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        public bool IsChildOf(Transform other) => this == other || (parent != null && parent.IsChildOf(other));
    }

    public class RectTransform : Transform { public Vector2 sizeDelta; }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        /// <summary>Rotates about Z, then X, then Y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        static Quaternion Axis(float ax, float ay, float az, float degrees) { float h = degrees * MathF.PI / 360f, s = MathF.Sin(h); return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h)); }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q); return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        void SetMinMax(Vector3 low, Vector3 high) { extents = (high - low) * .5f; center = low + extents; }
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        /// <summary>The axis-aligned bounds of this box's corners carried through a transform.</summary>
        internal Bounds Through(Transform transform)
        {
            var result = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                result.Encapsulate(transform.TransformPoint(center + Vector3.Scale(extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            return result;
        }
    }

    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; } }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// Collider types other than BoxCollider report empty bounds here, where Unity gives their
    /// world-space bounds.
    /// </summary>
    public class Collider : Component { public bool enabled = true, isTrigger; public virtual Bounds bounds => default; }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(center, size).Through(transform);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }

    public static class Physics
    {
        public const int AllLayers = -1;
        /// <summary>Casts against every active box collider, in each box's own space.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int count = 0;
            foreach (var box in GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<BoxCollider>()))
            {
                if (!box.enabled || (box.isTrigger && query == QueryTriggerInteraction.Ignore) || count == results.Length) continue;
                Vector3 o = box.transform.InverseTransformPoint(origin), d = box.transform.InverseTransformPoint(origin + direction) - o;
                Vector3 low = box.center - box.size * .5f, high = box.center + box.size * .5f;
                float near = 0f, far = float.MaxValue; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, lo = i == 0 ? low.x : i == 1 ? low.y : low.z, hi = i == 0 ? high.x : i == 1 ? high.y : high.z;
                    if (MathF.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) far = -1; continue; }
                    float t1 = (lo - oi) / di, t2 = (hi - oi) / di, enter = MathF.Min(t1, t2);
                    if (enter > near) { near = enter; axis = i; }
                    far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (near > far || axis < 0) continue;
                Vector3 point = box.transform.TransformPoint(o + d * near);
                float distance = Vector3.Distance(origin, point);
                if (distance > maxDistance) continue;
                float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1 : 1;
                Vector3 normal = box.transform.TransformDirection(new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0));
                results[count++] = new RaycastHit { point = point, normal = normal, distance = distance, collider = box };
            }
            return count;
        }
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]>();
        public Vector3[] vertices, normals; public Vector2[] uv; public Bounds bounds;
        /// <summary>
        /// Lowering the count keeps the existing submeshes, unlike Unity, which drops those past
        /// the new count.
        /// </summary>
        public int subMeshCount { get => submeshes.Count; set { while (submeshes.Count < value) submeshes.Add(new int[0]); } }
        /// <summary>
        /// Bounds are not updated here, while Unity's SetTriangles recalculates them by default, so
        /// RecalculateBounds has to be called.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => submeshes[submesh] = triangles;
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public Material[] sharedMaterials; public virtual Bounds bounds => default; }
    public sealed class MeshRenderer : Renderer { public override Bounds bounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds.Through(transform) ?? default; }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal string[] properties;
        /// <summary>Registers a shader as loaded by the game, with the properties it declares.</summary>
        public static void Load(string name, params string[] properties) => loaded[name] = new Shader { name = name, properties = properties };
        public static Shader Find(string name) => name != null && loaded.TryGetValue(name, out var shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        public readonly Shader shader; readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetTexture(string property, Texture2D texture) => values[property] = texture;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public sealed class Texture2D : Object
    {
        public int width, height; public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]; texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]; return true;
        }
    }

    /// <summary>
    /// Any camera on an active object is returned, with no check of its tag or enabled state. Unity
    /// returns the first enabled camera tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour { public static Camera main => Object.FindAnyObjectByType<Camera>(); }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState; public static bool visible = true; }

    /// <summary>Unity's JsonUtility, handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft.Json also writes public properties and dictionaries and skips private fields
        /// marked SerializeField, so the JSON can differ from Unity's, which uses serializable
        /// fields only.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToJson(object obj, bool prettyPrint) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent { event UnityAction listeners; public void AddListener(UnityAction call) => listeners += call; public void Invoke() => listeners?.Invoke(); }
    public class UnityEvent<T0> { event UnityAction<T0> listeners; public void AddListener(UnityAction<T0> call) => listeners += call; public void Invoke(T0 arg) => listeners?.Invoke(arg); }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Fills a newly loaded scene with its objects; the game sets it.</summary>
        public static Action<string> SceneContent;
        static Scene active;
        public static Scene GetActiveScene() => active;
        /// <summary>Destroys every root object not kept across scenes, builds the new scene, then tells listeners.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var g in GameObject.all.Where(g => g.transform.parent == null && !g.keep).ToList()) Object.Destroy(g);
            active = new Scene { name = sceneName }; SceneContent?.Invoke(sceneName); sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
