// Stand-in for the Unity engine (UnityEngine.dll), which cannot be had here: objects, the scene
// hierarchy, behaviours and a frame loop the host runs, and box raycasts. Only the members that
// the plug-in and the stand-in game call, each doing its plain work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        private string _name = "";
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        // As in the engine, a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = !ReferenceEquals(a, null) && !a.m_destroyed;
            bool bLive = !ReferenceEquals(b, null) && !b.m_destroyed;
            return aLive ? bLive && ReferenceEquals(a, b) : !bLive;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Instantiate(original);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        // Copies the whole hierarchy with its components; references inside it point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(original, map);
            foreach (Object copy in map.Values)
                for (Type t = copy.GetType(); t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(copy);
                        // Only Object fields and lists of Transform or Component are pointed at
                        // the copies here, and a list entry outside the copied tree throws
                        // KeyNotFoundException, unlike Unity, which keeps references to objects
                        // outside the clone as they are.
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(copy, mapped);
                        else if (v is List<Transform> ts) f.SetValue(copy, ts.ConvertAll(x => (Transform)map[x]));
                        else if (v is List<Component> cs) f.SetValue(copy, cs.ConvertAll(x => (Component)map[x]));
                    }
            clone.transform.m_parent = null;
            clone.transform.SetParent(parent, false);
            clone.name = original.name + "(Clone)";
            // Awake runs for every copied behaviour here, even on an inactive object, unlike
            // Unity, which delays Awake until the object is active.
            foreach (Object copy in map.Values)
                if (copy is MonoBehaviour behaviour) behaviour.Awaken();
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.Copy(map);
            GameObject.s_all.Add(go);
            foreach (Component c in source.m_components) c.Copy(map);
            foreach (Transform child in source.transform) CopyTree(child.gameObject, map);
            return go;
        }

        private Object Copy(Dictionary<Object, Object> map)
        {
            // This shallow copy carries over every field, private and non-serialized ones too,
            // unlike Unity, which copies only serialized fields into a clone.
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            map[this] = copy;
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once in this stub, so the object equals null on the next
        /// line, unlike Unity, where Destroy removes the object only at the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c)
            {
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
                return;
            }
            var go = (GameObject)obj;
            go.transform.SetParent(null, false);
            go.MarkDestroyed();
        }

        // The live components of a type on active objects, in the order they were made.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all)
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        private bool _active = true;
        public int layer;
        /// <summary>
        /// Any text is accepted as a tag in this stub, unlike Unity, which throws when an undefined
        /// tag is assigned.
        /// </summary>
        public string tag = "Untagged";

        // A UI object is made with typeof(RectTransform), which then stands in for its Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour behaviour) behaviour.Awaken();
            return c;
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_all.Remove(this);
            foreach (Component c in m_components) c.m_destroyed = true;
            foreach (Transform child in transform) child.gameObject.MarkDestroyed();
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() where T : Component => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public bool CompareTag(string tag) => m_gameObject.tag == tag;
    }

    public class MonoBehaviour : Component
    {
        private bool _started;

        internal void Awaken()
        {
            _started = false;
            Call("Awake");
        }

        private void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + GetType().Name + "." + method + ": " + e.InnerException); }
        }

        // The host's game loop: one call is one frame. Start runs before a behaviour's first Update.
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
            {
                if (b.m_destroyed || !b.gameObject.activeInHierarchy) continue;
                if (!b._started)
                {
                    b._started = true;
                    b.Call("Start");
                }
                b.Call("Update");
            }
        }
    }

    public static class Time
    {
        private static double s_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            s_time += dt;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only a direct child's name is matched in this stub, unlike Unity, where the argument may
        /// be a path such as a/b.
        /// </summary>
        public Transform Find(string childName) => m_children.Find(c => c.name == childName);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            // Only position and rotation are kept in this stub; local scale is left as it was,
            // unlike Unity, which also adjusts it to keep the world scale.
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 s = localScale;
            Vector3 q = localPosition + localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            return m_parent == null ? q : m_parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            Vector3 s = localScale;
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
    }

    // A UI transform: its rect and local position follow from the parent's rect and the anchors.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        /// <summary>
        /// z is always 0 and a set z is dropped in this stub, unlike Unity, where a RectTransform
        /// keeps its z.
        /// </summary>
        public override Vector3 localPosition
        {
            get
            {
                Rect pr = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector3(pr.x + pr.width * ax + anchoredPosition.x, pr.y + pr.height * ay + anchoredPosition.y, 0f);
            }
            set
            {
                Vector3 now = localPosition;
                anchoredPosition = new Vector2(anchoredPosition.x + value.x - now.x, anchoredPosition.y + value.y - now.y);
            }
        }
    }

    /// <summary>
    /// This stub's Collider is a box with center and size, members Unity has on BoxCollider, not on
    /// Collider.
    /// </summary>
    public class Collider : Component
    {
        // A box in the object's own space.
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshRenderer : Component
    {
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        // The nearest enabled collider box on a layer of the mask that the ray meets within range.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = -1)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // In the box's own space the ray keeps its parameter, so t stays a world distance.
                Vector3 o = c.transform.InverseTransformPoint(origin);
                Vector3 d = c.transform.InverseTransformPoint(origin + dir) - o;
                Vector3 lo = c.center - c.size * 0.5f, hi = c.center + c.size * 0.5f;
                // A ray starting inside a box hits it at distance 0 in this stub, unlike Unity,
                // whose raycasts do not detect a collider that contains the origin.
                float near = 0f, far = best;
                if (!Slab(o.x, d.x, lo.x, hi.x, ref near, ref far) || !Slab(o.y, d.y, lo.y, hi.y, ref near, ref far) ||
                    !Slab(o.z, d.z, lo.z, hi.z, ref near, ref far)) continue;
                best = near;
                hitInfo = new RaycastHit { collider = c, point = origin + dir * near };
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-8f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            near = Math.Max(near, Math.Min(a, b));
            far = Math.Min(far, Math.Max(a, b));
            return near <= far;
        }
    }

    public enum KeyCode
    {
        Backspace, Tab, Delete, Insert, Home, End, PageUp, PageDown, UpArrow, DownArrow, RightArrow, LeftArrow,
        RightShift, LeftShift, RightControl, LeftControl, LeftAlt, Mouse0, Mouse2
    }
}
