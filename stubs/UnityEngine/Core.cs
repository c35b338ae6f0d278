// Stand-in for the Unity engine (UnityEngine): plain scene, frame loop and host side, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed one compares equal to null.</summary>
    public class Object
    {
        static int nextId;
        readonly int id = Interlocked.Increment(ref nextId);
        string objName = "";
        internal bool destroyed;

        public virtual string name
        {
            get => objName;
            set => objName = value;
        }

        public int GetInstanceID() => id;

        /// <summary>Marks the object destroyed at once.</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>Live components of the type on objects active in hierarchy, in creation order.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (Component c in EngineHost.components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy) found.Add(c);
            }
            return found.ToArray();
        }

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => id;
    }

    /// <summary>A named scene object holding components, Transform first.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            EngineHost.objects.Add(this);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.active) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // UI 图形与画布需要 RectTransform / graphics and canvases need a RectTransform
            if (type == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type))
            {
                RectTransform rt = EnsureRect();
                if (type == typeof(RectTransform)) return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour) EngineHost.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in comps)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in comps)
            {
                if (!c.destroyed && c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        void Attach(Component c)
        {
            c.go = this;
            comps.Add(c);
            EngineHost.components.Add(c);
        }

        /// <summary>Swaps the plain Transform for a RectTransform in place.</summary>
        RectTransform EnsureRect()
        {
            Transform old = transform;
            if (old is RectTransform have) return have;
            var rt = new RectTransform { go = this, position = old.position, localEulerAngles = old.localEulerAngles };
            rt.parentT = old.parentT;
            if (rt.parentT != null) rt.parentT.children[rt.parentT.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (Transform child in rt.children) child.parentT = rt;
            old.children.Clear();
            old.parentT = null;
            old.destroyed = true;
            comps[0] = rt;
            EngineHost.components[EngineHost.components.IndexOf(old)] = rt;
            return rt;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) Destroy(child.gameObject);
            t.parentT?.children.Remove(t);
            foreach (Component c in comps)
            {
                c.destroyed = true;
                EngineHost.components.Remove(c);
            }
            EngineHost.objects.Remove(this);
        }
    }

    /// <summary>Part attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            go.comps.Remove(this);
            EngineHost.components.Remove(this);
        }
    }

    /// <summary>Position, rotation and the parent/child tree; position is a plain stored world position.</summary>
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Transform parent => parentT;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }
    }

    /// <summary>Component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Scripted behaviour: Awake on add, Update/LateUpdate each frame, coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the first step now, the rest one step per frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (EngineHost.Advance(routine)) EngineHost.routines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
        }
    }

    /// <summary>Body falling under gravity onto the ground plane y = 0.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    /// <summary>Solid part of an object, a point at its position; the ground plane's one has no object.</summary>
    public class Collider : Component
    {
        /// <summary>The Rigidbody on this object or its nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = go?.transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// The host's side of the stand-in engine: the start program and tests reset the world,
    /// step frames and feed input through here.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>A fresh world with default time, screen, input, clipboard and cursor.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects)
            {
                go.destroyed = true;
                foreach (Component c in go.comps) c.destroyed = true;
            }
            objects.Clear();
            components.Clear();
            routines.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.timeScale = 1f;
            SetScreen(1920, 1080);
            Input.keys.Clear();
            Input.click = false;
            Input.mousePosition = Vector3.zero;
            GUIUtility.systemCopyBuffer = "";
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>One frame: time, physics, Update, coroutines, LateUpdate, then one-frame input is cleared.</summary>
        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;

            float d = Time.deltaTime;
            foreach (Component c in components.ToArray())
            {
                if (!(c is Rigidbody rb) || rb.destroyed || !rb.gameObject.activeInHierarchy) continue;
                Vector3 v = rb.velocity;
                v.y -= 9.81f * d;
                Vector3 p = rb.transform.position + v * d;
                // 落到地面 y = 0 / landed on the ground plane y = 0
                if (p.y <= 0f && v.y < 0f)
                {
                    p.y = 0f;
                    v = Vector3.zero;
                }
                rb.velocity = v;
                rb.transform.position = p;
            }

            Broadcast("Update");
            foreach (var r in routines.ToArray())
            {
                if (r.Key.destroyed || !Advance(r.Value)) routines.Remove(r);
            }
            Broadcast("LateUpdate");

            Input.keys.Clear();
            Input.click = false;
        }

        /// <summary>Input.GetKeyDown(k) is true during the next Step only.</summary>
        public static void PressKey(KeyCode k) => Input.keys.Add(k);

        /// <summary>Moves the mouse there; Input.GetMouseButtonDown(0) is true during the next Step only.</summary>
        public static void Click(Vector2 screenPoint)
        {
            Input.mousePosition = new Vector3(screenPoint.x, screenPoint.y, 0f);
            Input.click = true;
        }

        public static void SetScreen(int w, int h)
        {
            Screen.width = w;
            Screen.height = h;
        }

        /// <summary>Live root GameObjects (no parent), in creation order.</summary>
        public static IReadOnlyList<GameObject> Roots => objects.FindAll(go => go.transform.parent == null);

        static void Broadcast(string message)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, message);
            }
        }

        /// <summary>Calls a parameterless method by name (any visibility, base types too); logs what it throws.</summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        /// <summary>One coroutine step; false once it ends or throws.</summary>
        internal static bool Advance(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return false;
            }
        }
    }
}
