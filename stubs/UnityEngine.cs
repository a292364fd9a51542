// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, .SceneManagement, .Audio, .Rendering).
// Objects with Unity's fake null, game objects and components, Instantiate's copy of serialized
// fields, the life cycle (Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDisable/OnDestroy),
// coroutines and Invoke, time, transforms, resources and scenes; the math and value types, and
// Random with InitState. Rendering, audio, particles and UI hold their state only (materials their
// properties by shader, textures their size read from the PNG header, meshes their bounds, clips
// their length): nothing is drawn or heard. Physics gives plain answers against the enabled box
// colliders (Raycast, RaycastAll, OverlapSphere) and a fixed step that moves non-kinematic
// rigidbodies by their forces, velocity and gravity; bodies don't collide with each other, and a
// falling body comes to rest on the first static collider below it, or back on top of one it has
// sunk a little into. The host advances it a frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string objectName;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => $"{name} ({GetType().Name})";

        // Unity's fake null: a destroyed object is false and equal to null.
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool noA = !a, noB = !b;
            return noA || noB ? noA && noB : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals is plain reference equality here, so a destroyed object doesn't Equals null;
        /// Unity's Equals uses the same fake-null comparison as ==, where it does.
        /// </summary>
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, (position, rotation));

        public static void Destroy(Object obj, float t = 0f) { if (obj) EngineLoop.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineLoop.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The whole root of any object is kept here; Unity applies DontDestroyOnLoad only to a
            // root object or a component on one, and for anything deeper logs a warning and leaves
            // it in its scene.
            if (go) go.transform.root.gameObject.scene = SceneManager.Kept;
        }

        /// <summary>
        /// sortMode is ignored, and only components are returned, so asking for GameObject gives an
        /// empty array, where Unity's FindObjectsByType returns game objects as well.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().Where(o => o && o is Component c && c.gameObject.InScene
                && (findObjectsInactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool self = true, live;
        internal int scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform)) { EngineLoop.Refresh(this); }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            scene = SceneManager.ActiveHandle;
            tr = (Transform)Activator.CreateInstance(transformType, true);
            Attach(tr);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws for a tag that isn't defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => self;
        // Assets (the game's prefabs) belong to no scene and are never active.
        public bool activeInHierarchy => self && (tr.parent ? tr.parent.gameObject.activeInHierarchy : scene != SceneManager.Assets);
        internal bool InScene => !destroyed && tr.root.gameObject.scene != SceneManager.Assets;

        public void SetActive(bool value)
        {
            if (self == value) return;
            self = value;
            EngineLoop.Refresh(this);
        }

        internal void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent aren't honoured here: required components
        /// aren't added first and a disallowed duplicate is added anyway, where Unity adds the
        /// former and refuses the latter with an error.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type.IsSubclassOf(typeof(Transform))) return tr;
            var c = (Component)Activator.CreateInstance(type, true);
            if (c.WantsRectTransform && !(tr is RectTransform)) UseRectTransform();
            Attach(c);
            c.Added();
            if (c is MonoBehaviour mb && live) EngineLoop.Wake(mb);
            return c;
        }

        // UI components live on a RectTransform, as in Unity; the plain one is swapped for it.
        internal void UseRectTransform()
        {
            var rect = new RectTransform { go = this };
            rect.CopyPose(tr);
            foreach (Transform kid in tr.kids.ToArray()) kid.par = rect;
            rect.kids.AddRange(tr.kids);
            if (tr.par) tr.par.kids[tr.par.kids.IndexOf(tr)] = rect;
            rect.par = tr.par;
            components[components.IndexOf(tr)] = rect;
            tr.destroyed = true;
            tr = rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && c) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            foreach (Transform kid in go.tr.kids.ToArray()) Collect(kid.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Inactive objects on the way up are searched too; Unity's GetComponentInParent without
        /// includeInactive skips components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = tr; t; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go ? go.tr : null;
        public override string name { get => go ? go.name : base.name; set { if (go) go.name = value; } }

        internal virtual bool WantsRectTransform => false;
        internal virtual void Added() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => on && go && go.live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled;

        /// <summary>
        /// On an inactive object the coroutine still runs up to its first yield and is dropped at
        /// the next resume; Unity refuses to start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal float resumeAt;
        internal int yieldedFrame;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// realtimeSinceStartup grows by the same fixed frame length every Step instead of
        /// following the wall clock, and deltaTime is always that length times timeScale, so no
        /// frame runs long or short.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying => !EngineLoop.QuitRequested;
        /// <summary>
        /// Quit only sets the flag that isPlaying reads; the process goes on running, where Unity's
        /// player would close.
        /// </summary>
        public static void Quit() => EngineLoop.QuitRequested = true;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The game registers its assets by path; they stay out of every scene.
        internal static void Add(string path, Object asset)
        {
            if (asset is GameObject go) go.scene = SceneManager.Assets;
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) && o is T t && o ? t : null;

        public static T[] LoadAll<T>(string path) where T : Object
            => assets.Where(a => a.Key == path || a.Key.StartsWith(path + "/")).Select(a => a.Value).OfType<T>().Where(o => o).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object.Live.RemoveAll(o => o.destroyed);
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform par;
        internal readonly List<Transform> kids = new List<Transform>();

        internal void CopyPose(Transform from) { lp = from.lp; lr = from.lr; ls = from.ls; }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => par ? par.TransformPoint(lp) : lp; set => lp = par ? par.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => par ? par.rotation * lr : lr; set => lr = par ? Quaternion.Inverse(par.rotation) * value : value; }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => par ? Vector3.Scale(par.lossyScale, ls) : ls;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Transform parent => par;
        public Transform root => par ? par.root : this;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = lp + lr * Vector3.Scale(ls, p);
            return par ? par.TransformPoint(q) : q;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(lr) * ((par ? par.InverseTransformPoint(p) : p) - lp);
            return new Vector3(Div(q.x, ls.x), Div(q.y, ls.y), Div(q.z, ls.z));
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 q = lr * Vector3.Scale(ls, v);
            return par ? par.TransformVector(q) : q;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 q = Quaternion.Inverse(lr) * (par ? par.InverseTransformVector(v) : v);
            return new Vector3(Div(q.x, ls.x), Div(q.y, ls.y), Div(q.z, ls.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == par) return;
            Vector3 wp = position, scale = lossyScale;
            Quaternion wr = rotation;
            if (par) par.kids.Remove(this);
            par = p;
            // Taking the parent away puts the object in the active scene here; in Unity an
            // unparented object stays in the scene its old root was in.
            if (p) p.kids.Add(this);
            else go.scene = SceneManager.ActiveHandle;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 under = p ? p.lossyScale : Vector3.one;
                ls = new Vector3(Div(scale.x, under.x), Div(scale.y, under.y), Div(scale.z, under.z));
            }
            EngineLoop.Refresh(go);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetAsLastSibling()
        {
            if (!par) return;
            par.kids.Remove(this);
            par.kids.Add(this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.kids.FirstOrDefault(k => k && k.name == part);
                if (!at) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t; t = t.par) if (t == parent) return true;
            return false;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) lr = lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Quaternion e = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) lr = lr * e;
            else rotation = e * rotation;
        }
    }

    /// <summary>
    /// Anchors, offsets and anchoredPosition are only stored: none changes another or the
    /// transform's position, nothing is laid out, and a new one spans anchors (0,0) to (1,1), where
    /// Unity's starts with both anchors at (0.5,0.5).
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; } = Vector2.one;
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    // Runs the engine: the host calls Step once a frame.
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedBank;

        public static bool QuitRequested { get; internal set; }
        public static int Errors { get; private set; }
        public static event Action<Exception> ErrorLogged;

        public static void Step()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Running()) if (!b.started && Runs(b)) { b.started = true; Send(b, "Start"); }

            fixedBank += Time.deltaTime;
            while (fixedBank >= Time.fixedDeltaTime - 1e-5f)
            {
                fixedBank -= Time.fixedDeltaTime;
                float frame = Time.deltaTime;
                // Only deltaTime takes the fixed step during FixedUpdate here; Time.time keeps the
                // frame's value, whereas in Unity it returns the fixed time there.
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Running()) if (b.started && Runs(b)) Send(b, "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Resume(c => c.waitFor is WaitForFixedUpdate);
                Time.deltaTime = frame;
            }

            foreach (MonoBehaviour b in Running()) if (b.started && Runs(b)) Send(b, "Update");
            Resume(c => c.waitFor == null && c.yieldedFrame < Time.frameCount
                || c.waitFor is WaitForSeconds && Time.time >= c.resumeAt
                || c.waitFor is WaitForSecondsRealtime && Time.realtimeSinceStartup >= c.resumeAt);
            foreach (var call in invokes.Where(i => Time.time >= i.at).ToList())
            {
                invokes.Remove(call);
                if (call.owner) Send(call.owner, call.method);
            }
            foreach (MonoBehaviour b in Running()) if (b.started && Runs(b)) Send(b, "LateUpdate");
            Resume(c => c.waitFor is WaitForEndOfFrame);

            foreach (var d in doomed.Where(d => Time.time >= d.at).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.obj);
            }
            SceneManager.LoadPending();
        }

        static MonoBehaviour[] Running()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return Behaviours.ToArray();
        }

        static bool Runs(MonoBehaviour b) => b && b.awoken && b.on && b.go.live;

        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                object result = m.Invoke(b, null);
                if (result is IEnumerator routine) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e) { LogError(e.InnerException); }
        }

        public static void LogError(Exception e)
        {
            Errors++;
            Console.WriteLine($"[Error  : Unity Log] {e}");
            ErrorLogged?.Invoke(e);
        }

        // Re-derives which objects are active in the hierarchy after a change, waking or putting
        // to sleep the behaviours whose state changed.
        internal static void Refresh(GameObject go)
        {
            if (!go || go.destroyed) return;
            bool now = go.activeInHierarchy;
            if (now != go.live)
            {
                go.live = now;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && c) { if (now) Wake(mb); else Sleep(mb); }
            }
            foreach (Transform kid in go.tr.kids.ToArray()) Refresh(kid.gameObject);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Behaviours.Add(b);
                Send(b, "Awake");
            }
            if (b && b.on && b.go.live && !b.enabledCalled) { b.enabledCalled = true; Send(b, "OnEnable"); }
        }

        static void Sleep(MonoBehaviour b)
        {
            StopCoroutines(b);
            if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.go || !b.go.live) return;
            if (b.on) Wake(b);
            else if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines) if (c.owner == (object)owner) c.done = true;
            coroutines.RemoveAll(c => c.done);
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.go.live) { c.done = true; continue; }
                if (c.waitFor is Coroutine inner ? inner.done : ready(c)) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { LogError(ex); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitFor = y;
                c.yieldedFrame = Time.frameCount;
                if (y is WaitForSeconds s) c.resumeAt = Time.time + s.seconds;
                if (y is WaitForSecondsRealtime r) c.resumeAt = Time.realtimeSinceStartup + r.seconds;
                return;
            }
            c.done = true;
        }

        /// <summary>
        /// A name with no parameterless method on the behaviour is skipped silently when the call
        /// comes due; Unity logs that the method couldn't be called.
        /// </summary>
        internal static void Invoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));

        internal static void DestroyLater(Object obj, float delay)
        {
            if (!doomed.Any(d => ReferenceEquals(d.obj, obj) && d.at <= Time.time + delay)) doomed.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform kid in go.tr.kids.ToArray()) DestroyNow(kid.gameObject);
                    foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                    if (go.tr.par) go.tr.par.kids.Remove(go.tr);
                    go.tr.destroyed = true;
                    go.destroyed = true;
                    break;
                // Destroying a Transform by itself does nothing and reports nothing here; Unity
                // refuses it with an error.
                case Transform _:
                    return;
                case Component c:
                    if (c is MonoBehaviour mb && mb.awoken)
                    {
                        Sleep(mb);
                        Send(mb, "OnDestroy");
                    }
                    c.go.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }
    }

    // Instantiate: the hierarchy is cloned, every component made anew and its fields copied as
    // Unity's serializer would, references into the cloned hierarchy pointing at the clones.
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at)
        {
            if (original is Component comp)
                return Clone(comp.gameObject, parent, worldStays, at) is GameObject g ? g.components[comp.gameObject.components.IndexOf(comp)] : null;
            if (!(original is GameObject src))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), false);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Tree(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map, !(from is MonoBehaviour));
            clone.name = src.name + "(Clone)";
            Transform t = clone.tr;
            if (parent)
            {
                if (worldStays) { Vector3 p = t.lp; Quaternion r = t.lr; t.par = parent; t.position = p; t.rotation = r; }
                else t.par = parent;
                parent.kids.Add(t);
            }
            if (at.HasValue) { t.position = at.Value.pos; t.rotation = at.Value.rot; }
            EngineLoop.Refresh(clone);
            return clone;
        }

        static GameObject Tree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.tr.GetType()) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.self = src.self;
            go.tr.CopyPose(src.tr);
            map[src] = go;
            map[src.tr] = go.tr;
            foreach (Component c in src.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform kid in src.tr.kids)
            {
                GameObject k = Tree(kid.gameObject, map);
                k.tr.par = go.tr;
                go.tr.kids.Add(k.tr);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool engine)
        {
            Type stop = engine ? typeof(Component) : from is MonoBehaviour ? typeof(MonoBehaviour) : typeof(ScriptableObject);
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engine ? !f.IsInitOnly : Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), map, engine));
            if (from is Behaviour b) ((Behaviour)to).on = b.on;
            if (from is Transform ft) ((Transform)to).CopyPose(ft);
        }

        static bool Serialized(FieldInfo f)
            => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && Serializable(f.FieldType);

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Element(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Element(t.GetGenericArguments()[0]);
            return Element(t);
        }

        static bool Element(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || !t.IsGenericType && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);

        static object Copy(object v, Dictionary<Object, Object> map, bool engine)
        {
            switch (v)
            {
                // A null field stays null in the clone; Unity's serializer gives a MonoBehaviour's
                // null field of a custom Serializable class a new default instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map, engine), i);
                    return arr;
                case IDictionary d:
                    var dict = (IDictionary)Activator.CreateInstance(d.GetType());
                    foreach (DictionaryEntry e in d) dict[e.Key] = Copy(e.Value, map, engine);
                    return dict;
                case IList l:
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (object e in l) list.Add(Copy(e, map, engine));
                    return list;
            }
            Type t = v.GetType();
            if (t.IsValueType || !t.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(t)) return v;
            object copy = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (engine || Serialized(f)) f.SetValue(copy, Copy(f.GetValue(v), map, engine));
            return copy;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal const int Kept = -1, Assets = -2;
        static Scene active = new Scene { handle = 1, name = "Boot" };
        static string pending;

        internal static int ActiveHandle => active.handle;
        public static Scene GetActiveScene() => active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // As in Unity, the load happens at the end of the frame: everything not kept is destroyed.
        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void LoadPending()
        {
            if (pending == null) return;
            string sceneName = pending;
            pending = null;
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g && !g.tr.par).ToList())
                if (root.scene != Kept && root.scene != Assets) EngineLoop.DestroyNow(root);
            active = new Scene { handle = active.handle + 1, name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } }
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m < 1e-5f ? zero : this / m; } }
        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sqr = Dot(onNormal, onNormal);
            return sqr < 1e-15f ? zero : onNormal * (Dot(vector, onNormal) / sqr);
        }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - Project(vector, planeNormal);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object obj) => obj is Vector3 o && Equals(o);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity order: Z first, then X, then Y (angles in degrees).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = normalized;
                double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
                // Rotation-matrix elements of R = Ry * Rx * Rz.
                double m12 = 2 * (qy * qz - qw * qx);
                double sx = Math.Max(-1.0, Math.Min(1.0, -m12));
                double ax, ay, az;
                if (Math.Abs(sx) < 0.9999995)
                {
                    ax = Math.Asin(sx);
                    ay = Math.Atan2(2 * (qx * qz + qw * qy), 1 - 2 * (qx * qx + qy * qy)); // m02, m22
                    az = Math.Atan2(2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz)); // m10, m11
                }
                else
                {
                    // Gimbal lock: fold the roll into the yaw.
                    ax = sx > 0 ? Math.PI / 2 : -Math.PI / 2;
                    ay = Math.Atan2(-2 * (qx * qz - qw * qy), 1 - 2 * (qy * qy + qz * qz)); // -m20, m00
                    az = 0;
                }
                return new Vector3(Wrap360(ax), Wrap360(ay), Wrap360(az));
            }
        }

        static float Wrap360(double rad)
        {
            double d = rad * (180.0 / Math.PI);
            d %= 360.0; if (d <= 0) d += 360.0; // also turns -0 into 0 (via 360)
            float f = (float)d;
            return f >= 360f ? 0f : f;
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double m = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (m < 1e-9) return identity;
            double half = angle * (Math.PI / 360.0), s = Math.Sin(half) / m;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 0.5f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Vector3.up, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.right;
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Quaternion of the rotation matrix whose columns are r, u, f.
        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            double m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z;
            double tr = m00 + m11 + m22, s, qx, qy, qz, qw;
            if (tr > 0) { s = Math.Sqrt(tr + 1) * 2; qw = 0.25 * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s; }
            else if (m00 > m11 && m00 > m22) { s = Math.Sqrt(1 + m00 - m11 - m22) * 2; qw = (m21 - m12) / s; qx = 0.25 * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s; }
            else if (m11 > m22) { s = Math.Sqrt(1 + m11 - m00 - m22) * 2; qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25 * s; qz = (m12 + m21) / s; }
            else { s = Math.Sqrt(1 + m22 - m00 - m11) * 2; qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25 * s; }
            return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw).normalized;
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-20f) return identity;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : (float)(Math.Acos(d) * 2.0 * (180.0 / Math.PI));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double d = Dot(a, b);
            if (d < 0) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            double wa, wb;
            if (d > 0.9995) { wa = 1 - t; wb = t; }
            else
            {
                double th = Math.Acos(d), st = Math.Sin(th);
                wa = Math.Sin((1 - t) * th) / st; wb = Math.Sin(t * th) / st;
            }
            return new Quaternion((float)(a.x * wa + b.x * wb), (float)(a.y * wa + b.y * wb), (float)(a.z * wa + b.z * wb), (float)(a.w * wa + b.w * wb)).normalized;
        }

        public Quaternion normalized
        {
            get
            {
                double n = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                return n < 1e-12 ? identity : new Quaternion((float)(x / n), (float)(y / n), (float)(z / n), (float)(w / n));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + w*t + q.xyz x t, with t = 2 * (q.xyz x v)
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// <summary>
        /// Taking the absolute value of the dot makes q and -q equal here; Unity's == compares the
        /// dot itself, so the two opposite-signed forms of one rotation are unequal there.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => Math.Abs(Dot(a, b)) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object obj) => obj is Quaternion o && Equals(o);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Max(1e-6f * Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public float maxColorComponent => Math.Max(Math.Max(r, g), b);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static bool operator ==(Color x, Color y) { float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a; return dr * dr + dg * dg + db * db + da * da < 1e-10f; }
        public static bool operator !=(Color x, Color y) => !(x == y);

        static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object obj) => obj is Color o && Equals(o);
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    [Serializable]
    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        void SetMinMax(Vector3 lo, Vector3 hi) { size = hi - lo; center = lo + size * 0.5f; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    }

    public static class Random
    {
        // xorshift128, seeded through splitmix64.
        static uint s0, s1, s2, s3;
        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            ulong z = (ulong)(uint)seed;
            s0 = (uint)SplitMix(ref z); s1 = (uint)SplitMix(ref z); s2 = (uint)SplitMix(ref z); s3 = (uint)SplitMix(ref z);
            if ((s0 | s1 | s2 | s3) == 0) s0 = 1;
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        static double Unit() => Next() / (double)uint.MaxValue; // [0, 1]
        static double Signed() => Unit() * 2.0 - 1.0;            // [-1, 1]

        public static float value => (float)Unit();
        public static float Range(float min, float max) => (float)(min + (max - (double)min) * Unit());
        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            ulong span = (ulong)((long)max - min);
            return (int)(min + (long)(Next() % span));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    double x = Signed(), y = Signed(), z = Signed();
                    if (x * x + y * y + z * z <= 1.0) return new Vector3((float)x, (float)y, (float)z);
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = Signed(), phi = Unit() * 2.0 * Math.PI, r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                return new Vector3((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)z);
            }
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            GradientColorKey[] c = (GradientColorKey[])(colorKeys ?? new GradientColorKey[0]).Clone();
            GradientAlphaKey[] a = (GradientAlphaKey[])(alphaKeys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(c, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(a, (p, q) => p.time.CompareTo(q.time));
            this.colorKeys = c; this.alphaKeys = a;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        internal override bool WantsRectTransform => true;
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<(string name, ShaderPropertyType type)> properties;
        internal readonly int queue;

        // The game registers each shader it ships with, and the properties it declares.
        internal Shader(string name, int queue, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.queue = queue;
            this.properties = properties.ToList();
            shaders[name] = this;
        }

        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) && s ? s : null;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        /// <summary>
        /// Always true here; Unity reports false for a shader the running hardware or graphics API
        /// can't use.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.queue : 2000; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string name) => shader && shader.properties.Any(p => p.name == name);
        public bool HasProperty(int nameID) => shader && shader.properties.Any(p => Shader.PropertyToID(p.name) == nameID);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        /// <summary>
        /// A property never set gives the fallback, not the default the shader declares as Unity
        /// would, and nothing checks that the shader has the property at all.
        /// </summary>
        T Get<T>(string name, T fallback) => values.TryGetValue(Shader.PropertyToID(name), out object v) && v is T t ? t : fallback;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return white;
            }
        }

        void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // Reads the image's size from its PNG header; the pixels themselves aren't decoded.
        public bool LoadImage(byte[] data)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is recognised, so a JPG gives false here, where Unity's LoadImage
            // loads JPG as well; after a load every pixel is the default Color32, since the array
            // is only reallocated.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            Resize(Big(16), Big(20));
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// An array shorter than the texture fills only the first pixels here and leaves the rest
        /// unchanged; Unity rejects it with an error.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Assigning triangles leaves bounds as they were until RecalculateBounds; Unity
        /// recalculates the bounding volume whenever triangles are assigned.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Every normal comes out as a zero vector, one per vertex; Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() => normals = new Vector3[verts.Length];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        internal virtual Mesh DrawnMesh => null;

        // The world box around the drawn mesh's bounds.
        public Bounds bounds
        {
            get
            {
                Mesh m = DrawnMesh;
                Bounds local = m ? m.bounds : default;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// A fixed 16:9 unless set; Unity derives the aspect from the screen or target texture
        /// size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;

        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c && c.enabled && c.gameObject.InScene
            && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        // x and y from 0 to 1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformDirection(position - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z, w = h * aspect;
            // A point on or behind the camera plane maps to the centre (0.5, 0.5) here; Unity
            // still projects it, giving such points mirrored x and y.
            return p.z <= 0f ? new Vector3(0.5f, 0.5f, p.z) : new Vector3(0.5f + p.x / (2f * w), 0.5f + p.y / (2f * h), p.z);
        }
    }

    public class Canvas : Behaviour
    {
        internal override bool WantsRectTransform => true;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip source;
        public AudioClip clip { get => source; set { source = value; isPlaying = false; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public float time { get; set; }
        public bool mute { get; set; }
        /// <summary>
        /// After Play this stays true until Stop or Pause, and time never advances; in Unity a
        /// non-looping clip stops at its end and isPlaying turns false.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = true;
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Always a blank 16 by 9 texture; Unity's capture holds the rendered screen at the
        /// screen's size.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(16, 9) { name = "Screenshot" };
    }

    // Particles are settings only: the modules are views onto the system's own tables, so a module
    // copied to a local and then set still changes the system.
    public class ParticleSystem : Component
    {
        internal Dictionary<string, Dictionary<string, object>> modules = new Dictionary<string, Dictionary<string, object>>();
        internal bool playing = true;

        internal override void Added()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        Dictionary<string, object> Module([CallerMemberName] string name = null)
            => modules.TryGetValue(name, out var m) ? m : modules[name] = new Dictionary<string, object>();

        public MainModule main => new MainModule { d = Module() };
        public EmissionModule emission => new EmissionModule { d = Module() };
        public ShapeModule shape => new ShapeModule { d = Module() };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = Module() };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = Module() };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = Module() };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = Module() };
        public bool isPlaying => playing;

        public void Play() => playing = true;
        public void Stop() => playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;

        /// <summary>
        /// A setting never set reads as its type's default here (false, 0, an empty MinMaxCurve),
        /// not as Unity's defaults for a new system, where loop and playOnAwake are on, duration is
        /// 5 and maxParticles is 1000.
        /// </summary>
        public struct MainModule
        {
            internal Dictionary<string, object> d;
            public bool loop { get => d.Get<bool>(); set => d.Set(value); }
            public bool prewarm { get => d.Get<bool>(); set => d.Set(value); }
            public bool playOnAwake { get => d.Get<bool>(); set => d.Set(value); }
            public bool startSize3D { get => d.Get<bool>(); set => d.Set(value); }
            public float duration { get => d.Get<float>(); set => d.Set(value); }
            public int maxParticles { get => d.Get<int>(); set => d.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Set(value); }
            public MinMaxCurve startLifetime { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSpeed { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSize { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeX { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeY { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeZ { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startRotation { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve gravityModifier { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxGradient startColor { get => d.Get<MinMaxGradient>(); set => d.Set(value); }
        }

        /// <summary>
        /// Emission likewise reads as disabled until set; a new system in Unity starts with
        /// emission enabled.
        /// </summary>
        public struct EmissionModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve rateOverTime { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public void SetBursts(Burst[] bursts) => d["bursts"] = bursts.ToArray();
        }

        public struct ShapeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public ParticleSystemShapeType shapeType { get => d.Get<ParticleSystemShapeType>(); set => d.Set(value); }
            public float radius { get => d.Get<float>(); set => d.Set(value); }
            public float radiusThickness { get => d.Get<float>(); set => d.Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve size { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxGradient color { get => d.Get<MinMaxGradient>(); set => d.Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public ParticleSystemSimulationSpace space { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Set(value); }
            public MinMaxCurve orbitalX { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve orbitalY { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve orbitalZ { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve radial { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        public struct RotationOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve z { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
    }

    static class ModuleTable
    {
        internal static T Get<T>(this Dictionary<string, object> d, [CallerMemberName] string key = null) => d.TryGetValue(key, out object v) ? (T)v : default;
        internal static void Set(this Dictionary<string, object> d, object value, [CallerMemberName] string key = null) => d[key] = value;
    }
}

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Solid => this && enabled && gameObject.activeInHierarchy && gameObject.InScene;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public PhysicsMaterial sharedMaterial { get; set; }

        // The ray in the box's own space, cut by its three slabs.
        internal bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction.normalized);
            Vector3 half = size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return false;
                    continue;
                }
                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > enter) { enter = a; axis = i; }
                exit = Mathf.Min(exit, b);
            }
            if (enter > exit || enter < 0f) return false;
            Vector3 point = transform.TransformPoint(o + d * enter + center);
            float distance = Vector3.Distance(origin, point);
            if (distance > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            hit = new RaycastHit { point = point, distance = distance, collider = this, normal = transform.TransformDirection(n).normalized };
            return true;
        }

        internal bool Touches(Vector3 position, float radius)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center, half = size * 0.5f;
            var nearest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return Vector3.Distance(transform.TransformPoint(nearest + center), position) <= radius;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        Vector3 push, spin;
        public Rigidbody() { All.Add(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;

        /// <summary>
        /// Moves the body at once here; Unity applies MovePosition and MoveRotation during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else push += mode == ForceMode.Force ? force / mass : force;
        }

        /// <summary>
        /// In Force mode the torque is divided by mass here; Unity divides it by the body's inertia
        /// tensor, so spin rates match only for unit inertia.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) angularVelocity += torque / mass;
            else if (mode == ForceMode.VelocityChange) angularVelocity += torque;
            else spin += mode == ForceMode.Force ? torque / mass : torque;
        }

        /// <summary>
        /// No damping is applied, so a spin never slows here; Unity's bodies start with an angular
        /// damping of 0.05.
        /// </summary>
        internal void Step(float dt)
        {
            Vector3 pull = push + (useGravity ? Physics.gravity : Vector3.zero);
            push = Vector3.zero;
            if (isKinematic) { spin = Vector3.zero; return; }
            linearVelocity += pull * dt;
            angularVelocity += spin * dt;
            spin = Vector3.zero;
            Vector3 from = position, move = linearVelocity * dt;
            if (move.y < 0f && Physics.Ground(from + Vector3.up * 0.5f, -move.y + 0.5f, out float floor))
            {
                move.y = floor - from.y;
                linearVelocity = Vector3.zero;
            }
            position = from + move;
            if (angularVelocity.sqrMagnitude > 1e-8f)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            Collider.All.RemoveAll(c => !c);
            return Collider.All.OfType<BoxCollider>().Where(c => c.Solid && (layerMask & (1 << c.gameObject.layer)) != 0).ToList();
        }

        /// <summary>
        /// queryTriggerInteraction is ignored, since colliders here have no trigger setting; every
        /// enabled box on the mask is tested.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Boxes(layerMask))
                if (box.Ray(origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Boxes(layerMask).Where(b => b.Touches(position, radius)).ToArray<Collider>();

        public static void SyncTransforms() { }

        // Bodies never collide here, so there is nothing to switch off.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }

        // The top of the nearest collider without a rigidbody below a point, within a distance.
        internal static bool Ground(Vector3 from, float distance, out float y)
        {
            y = 0f;
            var hits = RaycastAll(from, Vector3.down, distance, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !h.collider.attachedRigidbody).ToList();
            if (hits.Count == 0) return false;
            y = hits.OrderBy(h => h.distance).First().point.y;
            return true;
        }

        internal static void Step(float dt)
        {
            Rigidbody.All.RemoveAll(b => !b);
            foreach (Rigidbody body in Rigidbody.All.ToList())
                if (body && body.gameObject.activeInHierarchy && body.gameObject.InScene) body.Step(dt);
        }
    }
}
