// Stand-in for the Unity engine's object model (UnityEngine, UnityEngine.SceneManagement): objects
// with Unity's fake null, game objects and components, Instantiate's copy of serialized fields,
// the life cycle (Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDisable/OnDestroy),
// coroutines and Invoke, time, transforms, resources and scenes. The host advances it a frame at
// a time; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
            if (go) go.transform.root.gameObject.scene = SceneManager.Kept;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().Where(o => o && o is Component c && c.gameObject.InScene
                && (findObjectsInactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).ToArray();
    }

    public class ScriptableObject : Object
    {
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
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying => !EngineLoop.QuitRequested;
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
            Live.RemoveAll(o => o.destroyed);
            return Live.OfType<T>().ToArray();
        }

        static List<Object> Live => Object.Live;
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
