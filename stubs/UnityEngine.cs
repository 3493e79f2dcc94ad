// Stand-in for the Unity engine (UnityEngine): objects and their null/destroyed semantics,
// components on game objects, a transform hierarchy, box colliders that rays hit, time, key
// presses and the application. Only the members the plugin and the example host call.
// Host is not Unity's: it is the host-side driver that plays the engine's part (frames, keys).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    /// <summary>
    /// Only None and F1 to F12 exist here, so parsing any other key name fails, while Unity's
    /// KeyCode names every key.
    /// </summary>
    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool destroyed;
        string _name;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => _id;

        public static void DontDestroyOnLoad(Object o) => Root(o).dontDestroy = true;
        static GameObject Root(Object o) => (o as GameObject ?? ((Component)o).gameObject).transform.root.gameObject;

        // Immediate, unlike Unity's end-of-frame destroy: OnDestroy runs, then the object is gone.
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is Component c) { c.gameObject.components.Remove(c); Host.Call(c, "OnDestroy"); c.destroyed = true; return; }
            var go = (GameObject)o;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            // OnDestroy runs on every behaviour with no OnDisable before it; Unity calls OnDisable
            // first on enabled ones and skips OnDestroy on objects that were never active.
            foreach (var b in go.components.OfType<MonoBehaviour>().ToList()) Host.Call(b, "OnDestroy");
            foreach (var k in go.components) k.destroyed = true;
            go.destroyed = true;
            go.transform.SetParent(null);
            GameObject.All.Remove(go);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy;
        bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag: no OnEnable, OnDisable or deferred Awake runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        // Like Unity, Awake runs at once when the object is active.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs here; Unity also calls OnEnable right after it and Start before the
            // object's first Update.
            if (c is MonoBehaviour && activeInHierarchy) Host.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Inactive objects are searched too, unlike Unity's GetComponentInParent, which by default
        /// returns components on active objects only.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { }

    public class Collider : Component { public bool enabled { get; set; } = true; }

    // An axis-aligned box: the object's rotation is not applied to it.
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
    }

    public class CharacterController : Collider
    {
        public float height = 2f;
        public Vector3 velocity { get; private set; }

        // Moves the object by motion and sets the velocity that this frame's motion gives.
        public void Move(Vector3 motion)
        {
            // Nothing stops the body here; Unity's Move halts at colliders, updates isGrounded and
            // returns CollisionFlags.
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform root => parent == null ? this : parent.root;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                var p = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                var s = parent.lossyScale;
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public bool IsChildOf(Transform other) => this == other || parent != null && parent.IsChildOf(other);

        // Keeps the world position and rotation, as Unity does by default.
        public void SetParent(Transform p)
        {
            var pos = position; var rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // World scale is not kept: localScale stays as it was, where Unity adjusts it so the
            // lossy scale holds.
            position = pos; rotation = rot;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 normal;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Hits on the enabled box colliders of active objects whose layer is in the mask. A ray
        // that starts inside a box does not hit it. Results are not sorted.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // Character controllers, which Unity's raycasts hit, are skipped, and query is
            // ignored, although Unity honours it for triggers.
            var d = direction.normalized;
            int n = 0;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (n == results.Length) break;
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var s = box.transform.lossyScale;
                var c = box.transform.position + Vector3.Scale(box.center, s);
                var h = Vector3.Scale(box.size, s) * 0.5f;
                float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z }, dir = { d.x, d.y, d.z }, half = { Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z) };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(dir[i]) < 1e-8f) { miss = Math.Abs(o[i]) > half[i]; continue; }
                    float t1 = (-half[i] - o[i]) / dir[i], t2 = (half[i] - o[i]) / dir[i];
                    if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                    if (t1 > enter) { enter = t1; axis = i; }
                    exit = Math.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || axis < 0 || enter < 0f || enter > maxDistance) continue;
                var normal = Vector3.zero;
                if (axis == 0) normal.x = -Math.Sign(dir[0]); else if (axis == 1) normal.y = -Math.Sign(dir[1]); else normal.z = -Math.Sign(dir[2]);
                results[n++] = new RaycastHit { collider = box, distance = enter, normal = normal };
            }
            return n;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed width here; Unity gives the current screen or window width in pixels.
        /// </summary>
        public static int width => 1920;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.Down.Contains(key);
    }

    public static class Application
    {
        public static string version => "1.0-stand-in";
        // The last URL asked for; nothing is opened.
        public static string OpenedUrl { get; private set; }
        public static void OpenURL(string url) => OpenedUrl = url;

        // OnApplicationQuit on every behaviour, then every object is destroyed.
        public static void Quit()
        {
            foreach (var b in Host.Behaviours()) Host.Call(b, "OnApplicationQuit");
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
        }
    }

    // Host side of the stand-in, not Unity's API: plays frames and presses keys.
    public static class Host
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        // The key counts as pressed down during the next frame.
        public static void Press(KeyCode key) => Pressed.Add(key);

        // One frame: time moves, then Update and OnGUI run on every active, enabled behaviour.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Down.Clear(); Down.UnionWith(Pressed); Pressed.Clear();
            // Only Update and OnGUI run here; Unity also calls FixedUpdate on its fixed timestep
            // and LateUpdate after Update, and OnGUI at least twice per frame, once per GUI event.
            foreach (var b in Behaviours()) Call(b, "Update");
            GUI.Drawn.Clear();
            foreach (var b in Behaviours()) Call(b, "OnGUI");
            Down.Clear();
        }

        internal static List<MonoBehaviour> Behaviours() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(method + ": " + e.InnerException); }
                return;
            }
        }
    }
}
