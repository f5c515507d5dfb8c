// Stand-in for the Unity engine: plain objects, components and an axis-aligned physics query, no rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Space, Return, Escape, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    internal struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min is greater than max, unlike Unity's Mathf.Clamp, which does
        /// not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Input
    {
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        // The host says which keys went down in the frame it is about to run.
        public static void SetKeysDown(params KeyCode[] keys) { down = new HashSet<KeyCode>(keys); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["PhysGrabObject"] = 16
        };
        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        public string name;
        public HideFlags hideFlags;
        public int GetInstanceID() => id;
        /// <summary>
        /// Only a null reference gives false here; in Unity a destroyed object also gives false.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Calls the named method on every component of this object, as the engine does for Start and Update.
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray()) Send(c, methodName);
        }

        private static void Send(Component c, string methodName)
        {
            c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T c = GetComponent<T>();
            for (int i = 0; c == null && i < transform.children.Count; i++) c = transform.children[i].GetComponentInChildren<T>();
            return c;
        }
    }

    // Rotation is not modelled: every transform is axis-aligned.
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation => Quaternion.identity;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position => parent == null ? localPosition : parent.TransformPoint(localPosition);
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        /// <summary>
        /// Setting parent keeps localPosition and so moves the object in the world, unlike Unity,
        /// where assigning parent keeps the world position.
        /// </summary>
        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity, angularVelocity;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool isTrigger;
        // The world box that physics sees, as of the last Physics.SyncTransforms.
        internal Bounds bounds;
        protected Collider() { all.Add(this); }
        internal abstract Bounds WorldBounds();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public static class Physics
    {
        public static void SyncTransforms()
        {
            foreach (Collider c in Collider.all) c.bounds = c.WorldBounds();
        }

        /// <summary>
        /// The orientation is ignored, unlike Unity, which rotates the box by it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            return Collider.all.Where(c => (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                && c.bounds.Intersects(box)).ToArray();
        }
    }
}
