// Stand-in for UnityEngine's core: Object, GameObject, Component, MonoBehaviour life cycle, coroutines, Instantiate, Time, Debug, Application, and the frame stepper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
public enum LogType { Error, Warning, Log, Exception }
public enum Space { Self }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public class Object
{
    static int ids;
    int id = --ids;
    internal bool dead;
    string objName = "";
    public virtual string name { get => objName; set => objName = value; }
    public HideFlags hideFlags { get; set; }
    public override int GetHashCode() => id;
    public override bool Equals(object other) => (other is null || other is Object) && this == (Object)other;
    public override string ToString() => $"{name} ({GetType().FullName})";
    static bool Alive(Object o) => o is not null && !o.dead;
    public static bool operator ==(Object x, Object y) { bool a = Alive(x), b = Alive(y); return a && b ? ReferenceEquals(x, y) : a == b; }
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => Alive(exists);
    internal virtual Object Dup() { var o = (Object)MemberwiseClone(); o.id = --ids; return o; }

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
    public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
    /// <summary>
    /// DontDestroyOnLoad does nothing in this stub, and the object stays among the ordinary
    /// objects. Unity instead moves the object to a scene that survives later scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Make(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Make(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Make(original, parent, true, position, rotation);
    public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal bool self = true;
    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
        Engine.Objects.Add(this);
    }
    public Transform transform => (Transform)comps[0];
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => self;
    public bool activeInHierarchy => self && (transform.par is not { } p || p.go.activeInHierarchy);
    public bool CompareTag(string tag) => this.tag == tag;
    public void SetActive(bool value)
    {
        if (self == value || dead) return;
        bool was = activeInHierarchy; self = value;
        if (was != activeInHierarchy) Engine.ActiveChanged(transform, !was);
    }
    internal void Attach(Component c) { c.go = this; comps.Add(c); if (c is MonoBehaviour b) Engine.Behaviours.Add(b); c.Attached(); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (componentType == typeof(Transform)) return null;
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
        return c;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (!c.dead && c is T t) return t; return default; }
    public T[] GetComponents<T>() => comps.Where(c => !c.dead).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Below(transform, includeInactive, list);
        return list.ToArray();
    }
    static void Below<T>(Transform t, bool all, List<T> list)
    {
        if (t.dead || !all && !t.go.activeInHierarchy) return;
        foreach (var c in t.go.comps) if (!c.dead && c is T x) list.Add(x);
        foreach (var k in t.kids) Below(k, all, list);
    }
    /// <summary>
    /// An undefined tag gives an empty array here, whereas Unity throws because the tag is not
    /// defined.
    /// </summary>
    public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Objects.Where(g => !g.dead && g.tag == tag && g.activeInHierarchy).ToArray();
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        Vector3 size = type switch { PrimitiveType.Plane => new(10, 0, 10), PrimitiveType.Quad => new(1, 1, 0), PrimitiveType.Capsule or PrimitiveType.Cylinder => new(1, 2, 1), _ => Vector3.one };
        g.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(type.ToString(), size);
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
        switch (type)
        {
            case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
            case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
            default: g.AddComponent<MeshCollider>(); break;
        }
        return g;
    }
}

public class Component : Object
{
    internal GameObject go;
    internal virtual void Attached() { }
    internal virtual void Detached() { }
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public override string name { get => go?.name; set { if (go is not null) go.name = value; } }
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string tag) => go.CompareTag(tag);
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool on = true;
    public bool enabled
    {
        get => on;
        set { if (on == value) return; on = value; if (this is MonoBehaviour b) Engine.EnabledChanged(b); }
    }
    public bool isActiveAndEnabled => on && go is not null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoke, started, onEnabled;
    internal Magic magic;
    public MonoBehaviour() => magic = Magic.For(GetType());
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (go is null || !go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var r = new Coroutine { owner = this };
        r.stack.Push(routine);
        Engine.Routines.Add(r);
        Engine.Advance(r);
        return r;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        var m = Magic.For(type);
        Engine.Call(o, m.Awake); Engine.Call(o, m.OnEnable);
        return o;
    }
}

public class YieldInstruction { }
public sealed class WaitForSeconds(float seconds) : YieldInstruction { internal readonly float s = seconds; }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public class WaitForSecondsRealtime(float time) : CustomYieldInstruction
{
    public float waitTime { get; set; } = time;
    double until = -1;
    public override bool keepWaiting
    {
        get
        {
            if (until < 0) until = Engine.real + waitTime;
            if (Engine.real < until - 1e-6) return true;
            until = -1; return false;
        }
    }
}
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
/// <summary>
/// Yielding one in a coroutine reaches the default case of Engine.Advance, so the coroutine resumes
/// on the next frame. Unity instead waits until the operation finishes.
/// </summary>
public class AsyncOperation : YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal bool done;
    internal int kind, frame; // kind: 0 next frame, 1 game time, 3 end of frame, 4 another coroutine
    internal double until;
    internal Coroutine waitOn;
}

// The magic methods of a behaviour type, found once by reflection (private and inherited ones too).
internal sealed class Magic
{
    internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
    static readonly Dictionary<Type, Magic> cache = new();
    internal static Magic For(Type t)
    {
        if (cache.TryGetValue(t, out var m)) return m;
        m = new Magic();
        foreach (var f in typeof(Magic).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) f.SetValue(m, Find(t, f.Name));
        return cache[t] = m;
    }
    static MethodInfo Find(Type t, string n)
    {
        for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
        {
            var mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (mi != null) return mi;
        }
        return null;
    }
}

// Runs the world: registries, life cycle, the frame loop, coroutines and destruction.
internal static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Coroutine> Routines = new();
    static readonly List<(Object o, double at)> doomed = new();
    internal static double time, real, fixedTime;
    internal static bool inFixed;
    static int phase; // 0 between frames, 1 updating, 2 end of frame

    internal static IEnumerable<T> Find<T>(bool all) where T : Object
    {
        foreach (var g in Objects.ToArray())
        {
            if (g.dead || !all && (!g.activeInHierarchy || (g.hideFlags & HideFlags.DontSave) != 0)) continue;
            if (g is T t) yield return t;
            else foreach (var c in g.comps.ToArray()) if (!c.dead && c is T x) yield return x;
        }
    }

    internal static object Call(Object target, MethodInfo m)
    {
        if (m == null || target.dead) return null;
        try { return m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
        catch (Exception e) { Debug.LogException(e, target); }
        return null;
    }

    internal static void Wake(MonoBehaviour b)
    {
        if (b.dead || !b.go.activeInHierarchy) return;
        if (!b.awoke) { b.awoke = true; Call(b, b.magic.Awake); }
        if (b.on && !b.onEnabled && !b.dead && b.go.activeInHierarchy) { b.onEnabled = true; Call(b, b.magic.OnEnable); }
    }

    internal static void EnabledChanged(MonoBehaviour b)
    {
        if (!b.awoke || b.dead || !b.go.activeInHierarchy) return;
        if (b.on) Wake(b);
        else if (b.onEnabled) { b.onEnabled = false; Call(b, b.magic.OnDisable); }
    }

    internal static void ActiveChanged(Transform t, bool on)
    {
        foreach (var c in t.go.comps.ToArray())
        {
            if (c is not MonoBehaviour b || b.dead) continue;
            if (on) Wake(b);
            else { if (b.onEnabled) { b.onEnabled = false; Call(b, b.magic.OnDisable); } StopRoutines(b); }
        }
        foreach (var k in t.kids.ToArray()) if (k.go.self) ActiveChanged(k, on);
    }

    internal static void StopRoutines(MonoBehaviour b) { foreach (var r in Routines) if (ReferenceEquals(r.owner, b)) r.done = true; }

    internal static void Destroy(Object o, float t)
    {
        if (o is null || o.dead) return;
        doomed.Add((o, t > 0 ? time + t : -1));
    }

    internal static void Kill(Object o)
    {
        if (o is null || o.dead) return;
        switch (o)
        {
            case GameObject g: KillGo(g, true); break;
            case Transform t: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
            case Component c: KillComp(c, true); break;
            default: o.dead = true; break;
        }
    }

    static void KillGo(GameObject g, bool top)
    {
        if (g.dead) return;
        if (top && g.activeInHierarchy) ActiveChanged(g.transform, false);
        foreach (var c in g.comps.ToArray()) if (c is not Transform) KillComp(c, false);
        foreach (var k in g.transform.kids.ToArray()) KillGo(k.go, false);
        if (top) g.transform.par?.kids.Remove(g.transform);
        g.transform.dead = true; g.dead = true;
    }

    static void KillComp(Component c, bool alone)
    {
        if (c.dead) return;
        if (c is MonoBehaviour b)
        {
            if (alone && b.onEnabled) { b.onEnabled = false; Call(b, b.magic.OnDisable); }
            StopRoutines(b);
            if (b.awoke) Call(b, b.magic.OnDestroy);
        }
        c.Detached(); c.dead = true;
        if (alone) c.go.comps.Remove(c);
    }

    static bool Live(MonoBehaviour b) => !b.dead && b.on && b.awoke && b.go.activeInHierarchy;

    static void Each(Func<Magic, MethodInfo> pick)
    {
        foreach (var b in Behaviours.ToArray()) { var m = pick(b.magic); if (m != null && b.started && Live(b)) Call(b, m); }
    }

    internal static void Frame()
    {
        Frames.Count++;
        real += Frames.Dt; time += Frames.Dt * Time.timeScale;
        InputSystem.Keyboard.current.Tick();
        phase = 1;
        foreach (var b in Behaviours.ToArray())
            if (!b.started && Live(b)) { b.started = true; if (Call(b, b.magic.Start) is IEnumerator e) b.StartCoroutine(e); }
        inFixed = true;
        // Unlike Unity, this catch-up loop has no cap such as Time.maximumDeltaTime. With a large
        // timeScale it runs as many fixed steps as the scaled time demands.
        while (fixedTime + Time.fixedDeltaTime <= time + 1e-9) { fixedTime += Time.fixedDeltaTime; Each(m => m.FixedUpdate); }
        inFixed = false;
        Each(m => m.Update);
        RunRoutines(false);
        Each(m => m.LateUpdate);
        GUI.Drawn.Clear();
        // OnGUI runs once per frame here, with Event.current set to a Repaint event. Unity calls
        // it several times a frame: for Layout, for Repaint and for each input event.
        Event.current = new Event { type = EventType.Repaint };
        Each(m => m.OnGUI);
        Event.current = new Event { type = EventType.Layout };
        phase = 2;
        RunRoutines(true);
        for (int i = 0; i < doomed.Count; i++)
            if (doomed[i].at <= time) { var o = doomed[i].o; doomed.RemoveAt(i--); Kill(o); }
        Objects.RemoveAll(g => g.dead);
        Behaviours.RemoveAll(b => b.dead);
        Routines.RemoveAll(r => r.done);
        phase = 0;
    }

    static void RunRoutines(bool endOfFrame)
    {
        foreach (var r in Routines.ToArray())
        {
            if (r.done) continue;
            if (r.owner.dead || !r.owner.go.activeInHierarchy) { r.done = true; continue; }
            if ((r.kind == 3) != endOfFrame || Frames.Count < r.frame) continue;
            if (r.kind == 1 && time < r.until - 1e-6 || r.kind == 4 && !r.waitOn.done) continue;
            Advance(r);
        }
    }

    internal static void Advance(Coroutine r)
    {
        while (!r.done)
        {
            var e = r.stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception x) { Debug.LogException(x, r.owner); r.done = true; return; }
            if (r.done) return;
            if (!more) { r.stack.Pop(); if (r.stack.Count == 0) r.done = true; continue; }
            var y = e.Current;
            r.frame = Frames.Count + 1; r.kind = 0;
            switch (y)
            {
                case WaitForSeconds w: r.kind = 1; r.until = time + w.s; return;
                case WaitForEndOfFrame: r.kind = 3; if (phase == 1) r.frame = Frames.Count; return;
                case Coroutine c: r.kind = 4; r.waitOn = c; if (c.done) r.kind = 0; return;
                case IEnumerator n: r.stack.Push(n); continue;
                default: return;
            }
        }
    }

    internal static void Reset()
    {
        foreach (var g in Objects.ToArray()) if (!g.dead && g.transform.par is null) KillGo(g, true);
        Objects.Clear(); Behaviours.Clear(); Routines.Clear(); doomed.Clear();
        Physics.colliders.Clear(); Camera.all.Clear();
        time = real = fixedTime = 0; Frames.Count = 0; phase = 0;
        Time.timeScale = 1f;
        GUI.Drawn.Clear(); GUI.color = Color.white;
        InputSystem.Keyboard.current.Clear();
        Application.QuitCalled = false;
        SceneManagement.SceneManager.Reset();
    }
}

// Copies a GameObject hierarchy with its components' fields, pointing references inside it at the copies.
internal static class Cloner
{
    sealed class RefEq : IEqualityComparer<Object>
    {
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
    }
    static readonly object Skip = new();

    internal static T Make<T>(T orig, Transform parent, bool stays, Vector3? pos, Quaternion? rot) where T : Object
    {
        if (orig is null || orig.dead) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = orig as GameObject ?? (orig as Component)?.go;
        // An Object that is neither a GameObject nor a Component, such as a ScriptableObject, gets
        // a shallow memberwise copy here. Its lists and arrays stay shared with the original,
        // whereas Unity copies its serialized data.
        if (src is null) { var o = orig.Dup(); o.dead = false; o.name = orig.name + "(Clone)"; return (T)o; }
        var map = new Dictionary<Object, Object>(new RefEq());
        var pairs = new List<(Component, Component)>();
        var root = Tree(src, null, map, pairs);
        foreach (var (s, d) in pairs) Fields(s, d, s.GetType(), map, 0);
        var rt = root.transform; var st = src.transform;
        if (pos.HasValue) { rt.SetParentQuiet(parent); rt.position = pos.Value; rt.rotation = rot.Value; }
        else if (parent is not null && !stays) { rt.SetParentQuiet(parent); }
        else { rt.localPosition = st.position; rt.localRotation = st.rotation; if (parent is not null) { rt.SetParentQuiet(parent); rt.position = st.position; rt.rotation = st.rotation; } }
        root.name = src.name + "(Clone)";
        if (root.activeInHierarchy) Engine.ActiveChanged(rt, true);
        return orig is GameObject ? (T)(Object)root : (T)map[orig];
    }

    static GameObject Tree(GameObject s, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var d = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
        d.self = s.self;
        map[s] = d; map[s.transform] = d.transform;
        var t = d.transform; var st = s.transform;
        t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
        if (parent is not null) { t.par = parent; parent.kids.Add(t); }
        foreach (var c in s.comps)
        {
            if (c is Transform || c.dead) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.hideFlags = c.hideFlags;
            if (c is Behaviour b) ((Behaviour)n).on = b.on;
            d.Attach(n);
            map[c] = n; pairs.Add((c, n));
        }
        foreach (var k in st.kids) if (!k.dead) Tree(k.go, t, map, pairs);
        return d;
    }

    static void Fields(object s, object d, Type t, Dictionary<Object, Object> map, int depth)
    {
        for (; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Private fields that lack SerializeField are copied here too. Unity's
                // serialization-based copy leaves them at their defaults.
                if (f.IsInitOnly || f.IsNotSerialized || f.Name[0] == '<' && !f.IsDefined(typeof(SerializeField))) continue;
                var v = Value(f.GetValue(s), map, depth);
                if (v != Skip) f.SetValue(d, v);
            }
    }

    static object Value(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string or ValueType: return v;
            case Delegate: return Skip;
            case Array a:
                var et = a.GetType().GetElementType();
                if (a.Rank != 1 || et.IsValueType || et == typeof(string)) return a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) { var x = Value(a.GetValue(i), map, depth + 1); if (x == Skip) return Skip; na.SetValue(x, i); }
                return na;
        }
        var t = v.GetType();
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var nl = (IList)Activator.CreateInstance(t);
            foreach (var x in (IList)v) { var y = Value(x, map, depth + 1); if (y == Skip) return Skip; nl.Add(y); }
            return nl;
        }
        if (!t.IsSerializable || t.Namespace?.StartsWith("System") == true || depth > 8 || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return Skip;
        var n = Activator.CreateInstance(t, true);
        Fields(v, n, t, map, depth + 1);
        return n;
    }
}

public static class Frames
{
    public const float Dt = 1f / 60f;
    public static int Count;
    // While Pace says so, each frame takes a few real milliseconds, as a game's does, so work the game
    // does on other threads arrives within a few frames instead of thousands.
    public static Func<bool> Pace;
    public static void Step() { if (Pace != null && Pace()) System.Threading.Thread.Sleep(4); Engine.Frame(); }
    public static void Run(float seconds) { for (int i = (int)Math.Ceiling(seconds / Dt - 1e-3); i > 0; i--) Step(); }
    public static void Reset() => Engine.Reset();
}

public static class Time
{
    public static float time => (float)Engine.time;
    /// <summary>
    /// The frame length is always Frames.Dt times timeScale, or fixedDeltaTime during FixedUpdate.
    /// Unity instead measures how long each frame really took.
    /// </summary>
    public static float deltaTime => Engine.inFixed ? fixedDeltaTime : Frames.Dt * timeScale;
    /// <summary>
    /// This value grows by Frames.Dt each frame and never reads the clock. In Unity it is
    /// wall-clock time since startup.
    /// </summary>
    public static float realtimeSinceStartup => (float)Engine.real;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static bool QuitCalled;
    /// <summary>
    /// Quit only sets QuitCalled, whereas a built Unity player shuts down.
    /// </summary>
    public static void Quit() => QuitCalled = true;
    /// <summary>
    /// This path can be set here and sits under the temp folder. In Unity it is read-only and
    /// chosen by the platform.
    /// </summary>
    public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
    internal static void Log(string condition, string stack, LogType type)
    {
        if (logMessageReceived != null) logMessageReceived(condition, stack, type);
        else if (type != LogType.Log) Console.Error.WriteLine($"[{type}] {condition}");
    }
}

public static class Debug
{
    static void Send(object m, LogType t) => Application.Log(m?.ToString() ?? "Null", t == LogType.Log ? "" : new System.Diagnostics.StackTrace(2, true).ToString(), t);
    public static void LogError(object message) => Send(message, LogType.Error);
    /// <summary>
    /// The context object is ignored here; Unity uses it to point at that object in the Editor
    /// console.
    /// </summary>
    public static void LogException(Exception exception, Object context) => Application.Log($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);
}
