// Stand-in for the Unity engine's object model and player loop, which can't be had here: Object, GameObject,
// Component, Transform, Behaviour, MonoBehaviour, Instantiate and Destroy, the Find functions, coroutines, Time
// and Input. Engine.RunFrame plays one frame: physics, Start and Update in [DefaultExecutionOrder] order,
// coroutines, animation events, LateUpdate, then pending Destroys. Only what src/ and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static int nextId;
        private readonly int id = ++nextId;
        private bool destroyed;
        private string objectName = "";

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        internal static IEnumerable<Object> Live => live.ToList();

        internal void MarkDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyHierarchy(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform)) CopySerializedFields(c, (Component)pair.Value, map);
            }
            if (copy.activeInHierarchy) Engine.AwakeAll(copy);
            return (T)map[original];
        }

        // As in Unity, only public fields are copied; a copy's private state starts fresh. References into the
        // copied hierarchy are pointed at the copies.
        private static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Private fields marked [SerializeField] are not copied here, though Unity copies
            // them.
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
            {
                Array copyArr = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copyArr.SetValue(Remap(arr.GetValue(i), map), i);
                return copyArr;
            }
            // Lists and other non-Object values are shared, not copied: a clone's List field is
            // the prefab's own list, whereas Unity gives the clone its own copy.
            return value;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.DestroyAtEndOfFrame(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Live.OfType<T>().Where(o => findObjectsInactive == FindObjectsInactive.Include || IsActive(o)).ToArray();
        }

        public static Object FindAnyObjectByType(Type type)
        {
            return Live.FirstOrDefault(o => type.IsInstanceOfType(o) && IsActive(o));
        }

        private static bool IsActive(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return go == null || go.activeInHierarchy;
        }
    }

    public static class Resources
    {
        // Every live object, inactive ones too, in an array of the asked type.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = Object.Live.Where(type.IsInstanceOfType).ToList();
            Array arr = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) arr.SetValue(found[i], i);
            return (Object[])arr;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) Engine.AwakeAll(this);
        }

        private void Attach(Component c)
        {
            c.Owner = this;
            components.Add(c);
        }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType);
            Attach(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component[] found = GetComponentsInChildren(type, includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        // Depth first, each object's components in order, in an array of the asked type.
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(type, includeInactive, found);
            Array arr = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) arr.SetValue(found[i], i);
            return (Component[])arr;
        }

        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.Where(c => c != null && type.IsInstanceOfType(c)));
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(type, includeInactive, found);
        }

        internal IEnumerable<Component> Components => components.ToList();

        internal static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name);
            go.active = source.active;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            for (int i = 0; i < source.transform.childCount; i++) CopyHierarchy(source.transform.GetChild(i).gameObject, go.transform, map);
            return go;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + name + "'");
            components.Remove(c);
            Engine.Destroyed(c);
        }

        internal void DestroyHierarchy()
        {
            while (transform.childCount > 0) transform.GetChild(transform.childCount - 1).gameObject.DestroyHierarchy();
            foreach (Component c in components.ToList()) Engine.Destroyed(c);
            components.Clear();
            transform.SetParent(null, false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner { get; set; }

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }

        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();
        public Component GetComponentInChildren(Type type, bool includeInactive) => Owner.GetComponentInChildren(type, includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Owner.GetComponentsInChildren(type, includeInactive);

        /// <summary>
        /// Inactive parents are searched too; Unity's one-argument form looks only at active
        /// objects.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Only a direct child's exact name matches; a path such as "Model/Text", which Unity
        /// follows, finds nothing here.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these keys exist, and their numeric values are not Unity's.
        /// </summary>
        None, Space, A, D, G, H, J, K, N, R, S, T, W, F1, F2, F3, F4, F5, F6, F7, F8
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> heldLastFrame = new HashSet<KeyCode>();

        internal static void Hold(IEnumerable<KeyCode> keys)
        {
            heldLastFrame = held;
            held = new HashSet<KeyCode>(keys);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldLastFrame.Contains(key);
    }

    // The stand-in's own frame driver: the host program calls RunFrame once per frame.
    public static class Engine
    {
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        public static void RunFrame(float deltaTime, params KeyCode[] keysHeld)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.Hold(keysHeld);
            Physics.Step(deltaTime);

            List<MonoBehaviour> behaviours = Object.Live.OfType<MonoBehaviour>()
                .OrderBy(b => ExecutionOrder(b.GetType()))
                .ThenBy(b => b.GetInstanceID()).ToList();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!Runs(b)) continue;
                Awake(b);
                if (!b.started) { b.started = true; SendMessage(b, "Start"); }
                if (Runs(b)) SendMessage(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToList())
            {
                // A coroutine on an inactive object waits here and resumes once the object is
                // active again; Unity stops coroutines when their object is deactivated.
                if (c.owner != null && c.owner.gameObject.activeInHierarchy && Time.time >= c.resumeAt) Step(c);
            }
            Animator.FireAnimationEvents();
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b) && b.started) SendMessage(b, "LateUpdate");
            }
            foreach (Object o in pendingDestroy.ToList()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
        }

        // Destroys every object: a new scene for the next run.
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null)) Object.DestroyImmediate(go);
            foreach (Object o in Object.Live) o.MarkDestroyed();
            pendingDestroy.Clear();
            coroutines.Clear();
            Time.time = 0f;
        }

        private static int ExecutionOrder(Type type)
        {
            if (!executionOrder.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                executionOrder[type] = order;
            }
            return order;
        }

        private static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void DestroyAtEndOfFrame(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        /// <summary>
        /// Only Awake is sent here; no script ever gets OnEnable or OnDisable, which Unity sends on
        /// activation, enabling and disabling.
        /// </summary>
        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.awoken)
            {
                b.awoken = true;
                SendMessage(b, "Awake");
            }
        }

        internal static void AwakeAll(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren(typeof(MonoBehaviour), false)) Awake(c);
        }

        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour b && b.awoken) SendMessage(b, "OnDestroy");
            coroutines.RemoveAll(co => co.owner == (Object)c);
            c.MarkDestroyed();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) { coroutines.Remove(c); return; }
            // Any yield other than WaitForSeconds resumes on the next frame, so yielding a nested
            // Coroutine does not wait for it to finish as Unity does.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        // Calls the named method of a script, as Unity calls Awake, Update or an animation event.
        internal static void SendMessage(Component target, string methodName, params object[] args)
        {
            Type type = target.GetType();
            if (!messageCache.TryGetValue((type, methodName), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
                }
                messageCache[(type, methodName)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? null : args.Take(1).ToArray());
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error] " + type.Name + "." + methodName + ": " + e.InnerException);
            }
        }
    }
}
