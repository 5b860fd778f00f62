// Stand-in for the Unity engine's object model: Object with Unity's null rules, GameObject,
// Component, Behaviour, MonoBehaviour with its messages and coroutines, Transform, ScriptableObject,
// Resources, Time, and EngineLoop, the frame loop that the example and the tests call. Not Unity:
// just enough of it, written from what the plug-in and the example call, for the plug-in to run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every live object, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> Live = new List<Object>();

        internal bool destroyed;
        internal bool keepOnLoad;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Live.Add(this);
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // A destroyed object still exists as a C# object but compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// With no delay the object is destroyed at once here, while Unity waits until the end of
        /// the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) EngineLoop.DestroyLater(obj, Time.realtimeSinceStartup + t);
            else obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// A child's root is kept here; Unity logs a warning and keeps nothing unless the object is
        /// itself a root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be copied here; Unity's Instantiate also copies
            // other objects, such as ScriptableObjects.
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            Transform from = source.transform;
            GameObject copy = GameObject.Clone(source, parent);
            if (worldPositionStays)
            {
                copy.transform.position = from.position;
                copy.transform.rotation = from.rotation;
            }
            copy.ActivateTree();
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf((Component)(object)original);
            return copy.components[index] as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent, false);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Only components of active objects in the scene, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<Component>().Where(c => c.gameObject.activeInHierarchy)
                .OfType<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable message is sent to the new instance, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = typeof(T).Name;
            return o;
        }
    }

    public static class Resources
    {
        // Everything loaded, inactive objects, prefabs and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool _active = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            EngineLoop.Roots.Add(this);
            foreach (Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
            }
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.WakeUp();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// This stub never sends OnEnable or OnDisable, here or when enabled changes; Unity sends
        /// them when an object or behaviour is switched on or off.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) ActivateTree();
        }

        // Awake runs once an object is active in the scene: on AddComponent, or when it or its
        // parent is switched on.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList()) mb.WakeUp();
            foreach (Transform child in transform.children.ToList()) child.gameObject.ActivateTree();
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            EngineLoop.Roots.Remove(this);
            base.DestroyNow();
        }

        // Copies the object, its components and children. References between parts of the copied
        // tree are pointed at their copies, as Unity does.
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (Object o in map.Values)
            {
                if (!(o is Component c)) continue;
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out Object mapped))
                            f.SetValue(c, mapped);
                    }
                }
            }
            copy.name = source.name + "(Clone)";
            copy.keepOnLoad = false;
            copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            copy.Register();
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (Component c in source.components)
            {
                Component cc = c.CloneFor(copy);
                map[c] = cc;
                if (cc is Transform t) copy.transform = t;
            }
            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void Register()
        {
            destroyed = false;
            Live.Add(this);
            EngineLoop.Roots.Add(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // A component goes by its object's name.
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            Live.Add(c);
            c.gameObject = owner;
            owner.components.Add(c);
            return c;
        }

        internal override void DestroyNow()
        {
            gameObject?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool awoken;
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        // Unity finds its messages by name, private ones too, on the class or its bases.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                // A Start that returns an IEnumerator is invoked and its result dropped; Unity
                // runs it as a coroutine.
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Unity] {type.Name}.{message} threw: {e.InnerException}");
            }
        }

        internal void WakeUp()
        {
            if (awoken) return;
            awoken = true;
            EngineLoop.Behaviours.Add(this);
            Send("Awake");
        }

        internal override Component CloneFor(GameObject owner)
        {
            var c = (MonoBehaviour)base.CloneFor(owner);
            c.awoken = false;
            c.started = false;
            c.coroutines = new List<Coroutine>();
            return c;
        }

        internal override void DestroyNow()
        {
            if (awoken) Send("OnDestroy");
            coroutines.Clear();
            EngineLoop.Behaviours.Remove(this);
            base.DestroyNow();
        }

        // Runs to the first yield at once, as Unity does, then once a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object; Unity refuses to start a coroutine
            // there.
            var c = new Coroutine { routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Unity] coroutine of {GetType().Name} threw: {e}");
                more = false;
            }
            if (!more)
            {
                coroutines.Remove(c);
                return;
            }
            // Any yielded value but WaitForSeconds resumes next frame; Unity waits for a yielded
            // coroutine or enumerator to finish first.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.realtimeSinceStartup + w.seconds : 0f;
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (!isActiveAndEnabled) return;
                if (coroutines.Contains(c) && Time.realtimeSinceStartup >= c.resumeAt) Step(c);
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            if (gameObject != null)
            {
                if (newParent == null) EngineLoop.Roots.Add(gameObject);
                else EngineLoop.Roots.Remove(gameObject);
            }
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        internal override Component CloneFor(GameObject owner)
        {
            var t = (Transform)base.CloneFor(owner);
            // Children are copied and attached by the caller, the parent is set afterwards.
            t.children = new List<Transform>();
            t._parent = null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector3 anchoredPosition3D { get; set; }
    }

    public static class Time
    {
        /// <summary>
        /// Both values change only in EngineLoop.RunFrame, so realtimeSinceStartup is the sum of
        /// frame deltas, not clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop, which Unity runs by itself: one call is one frame. The example
    /// calls it in real time, the tests as fast as they like.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<GameObject> Roots = new HashSet<GameObject>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();

        /// <summary>Runs at the start of every frame, before any Update (network messages).</summary>
        public static event Action FrameStarting;

        internal static void DestroyLater(Object obj, float at) => Doomed.Add((obj, at));

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            FrameStarting?.Invoke();

            foreach (var d in Doomed.Where(d => d.at <= Time.realtimeSinceStartup).ToList())
            {
                Doomed.Remove(d);
                Object.Destroy(d.obj);
            }

            List<MonoBehaviour> live = Behaviours.ToList();
            foreach (MonoBehaviour mb in live.Where(b => b.isActiveAndEnabled && !b.started))
            {
                mb.started = true;
                mb.Send("Start");
            }
            foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled) mb.Send("Update");
            foreach (MonoBehaviour mb in live) mb.StepCoroutines();
            foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled) mb.Send("LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI runs once a frame here; Unity calls it once for each GUI event, layout and
            // repaint among them.
            foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled) mb.Send("OnGUI");
        }

        /// <summary>Unloads the scene: destroys every root object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Roots.Where(g => !g.keepOnLoad).ToList()) Object.Destroy(go);
        }
    }
}
