// Stand-in for Unity's player loop and object life (UnityEngine): the host steps frames with Engine.Step;
// Unity messages are found by reflection and invoked with MethodInfo.Invoke, so Harmony patches on them apply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;

namespace UnityEngine;

public static partial class Engine
{
    internal static readonly List<Component> Live = new();
    private static readonly List<(Object obj, double at)> Timed = new();
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    private static readonly Dictionary<Type, FieldInfo[]> Serialized = new();
    private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>Runs frames of 0.02 s: Start, FixedUpdate, rigidbodies, Update, LateUpdate, timed destroys.</summary>
    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            // Every frame here lasts exactly 0.02 s, deltaTime equals fixedDeltaTime, and
            // FixedUpdate runs once per frame. In Unity, deltaTime varies from frame to frame, and
            // FixedUpdate can run zero or several times in one frame to keep pace with the fixed
            // step.
            Time.deltaTime = Time.fixedDeltaTime = 0.02f;
            Time.timeAsDouble += 0.02;
            Time.unscaledTimeAsDouble += 0.02;
            Time.frameCount++;
            double now = Time.timeAsDouble + 1e-9;
            Run("FixedUpdate");
            foreach (var c in Live.ToArray())
                if (c is Rigidbody body && !body.destroyed && body.go.activeInHierarchy) body.Integrate(0.02f);
            Run("Update");
            Run("LateUpdate");
            var due = Timed.FindAll(t => t.at <= now);
            Timed.RemoveAll(t => t.at <= now);
            foreach (var t in due) Destroy(t.obj);
            Live.RemoveAll(c => c.destroyed);
        }
    }

    private static void Run(string message)
    {
        foreach (var c in Live.ToArray())
            if (c is MonoBehaviour b && Ready(b))
            {
                if (!b.started) { b.started = true; Send(b, "Start"); if (!Ready(b)) continue; }
                Send(b, message);
            }
    }
    private static bool Ready(MonoBehaviour b) => !b.destroyed && b.awoken && b.en && b.go.activeInHierarchy;

    /// <summary>Invokes a parameterless instance method by name, searched on the concrete type and its bases.</summary>
    internal static void Send(object target, string message)
    {
        var type = target.GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != null && t != typeof(Object); t = t.BaseType)
                method = t.GetMethod(message, Declared, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        if (method == null) return;
        // The return value is dropped, so a Start written as an IEnumerator never runs its body
        // here; Unity would run it as a coroutine. An exception from a message is also rethrown
        // and ends the whole Step, where Unity logs it and goes on with the next object.
        try { method.Invoke(target, null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    internal static object New(Type type)
    {
        try
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(type);
        }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    internal static Component Attach(GameObject go, Type type)
    {
        var c = (Component)New(type);
        c.go = go;
        go.components.Add(c);
        Live.Add(c);
        return c;
    }

    internal static void Wake(Component c)
    {
        if (c.destroyed || !c.go.activeInHierarchy) return;
        if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
        if (!c.destroyed && !c.on && (!(c is Behaviour b) || b.en) && c.go.activeInHierarchy) { c.on = true; Send(c, "OnEnable"); }
    }

    private static void Sleep(Component c)
    {
        if (!c.on) return;
        c.on = false;
        Send(c, "OnDisable");
    }

    internal static void Toggle(GameObject g, bool on)
    {
        foreach (var c in g.components.ToArray()) if (on) Wake(c); else Sleep(c);
        foreach (var t in g.transform.children.ToArray()) if (t.go.self && !t.destroyed) Toggle(t.go, on);
    }

    internal static void SetEnabled(Behaviour b, bool value)
    {
        if (b.en == value) return;
        b.en = value;
        if (!b.awoken || b.destroyed || !b.go.activeInHierarchy) return;
        if (value) Wake(b); else Sleep(b);
    }

    internal static void DestroyLater(Object obj, float t)
    {
        if (obj) Timed.Add((obj, Time.timeAsDouble + t));
    }

    internal static void Destroy(Object obj)
    {
        // Destroying a Transform is silently ignored here. Unity also refuses to destroy a
        // Transform but logs an error.
        if (obj is null || obj.destroyed || obj.dying || obj is Transform) return;
        obj.dying = true;
        try
        {
            if (obj is GameObject g)
            {
                if (g.activeInHierarchy) Toggle(g, false);
                Farewell(g);
            }
            else if (obj is Component c)
            {
                Sleep(c);
                if (c.awoken) Send(c, "OnDestroy");
            }
        }
        finally
        {
            if (obj is GameObject g) { Bury(g); g.transform.p?.children.Remove(g.transform); g.transform.p = null; }
            else if (obj is Component c) { c.go.components.Remove(c); c.destroyed = true; }
            obj.destroyed = true;
        }
    }

    private static void Farewell(GameObject g)
    {
        g.dying = true;
        foreach (var c in g.components.ToArray()) if (c.awoken && !c.destroyed && !(c is Transform)) { c.dying = true; Send(c, "OnDestroy"); }
        foreach (var t in g.transform.children.ToArray()) if (!t.go.destroyed) Farewell(t.go);
    }

    private static void Bury(GameObject g)
    {
        g.destroyed = true;
        foreach (var c in g.components) c.destroyed = true;
        foreach (var t in g.transform.children) Bury(t.go);
    }

    /// <summary>Object.Instantiate: a whole hierarchy is copied with its serialized fields, references into it remapped.</summary>
    internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = original as GameObject ?? (original as Component)?.go;
        if (src is null)
        {
            var asset = original is ScriptableObject ? (Object)New(original.GetType()) : original.Copy();
            if (original is ScriptableObject) CopyFields(original, asset, null, 0);
            asset.name = original.name + "(Clone)";
            return asset;
        }
        var map = new Dictionary<Object, Object>();
        var root = Build(src, map);
        root.self = false;
        foreach (var pair in map)
            if (pair.Key is Component c && !(c is Transform))
            {
                CopyFields(c, pair.Value, map, 0);
                if (c is Behaviour b) ((Behaviour)pair.Value).en = b.en;
            }
        root.name = src.name + "(Clone)";
        Transform t = root.transform, st = src.transform;
        if (parent is null) { t.lp = position ?? st.position; t.lr = position.HasValue ? rotation : st.rotation; }
        else
        {
            t.p = parent; parent.children.Add(t);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation; }
            else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
        }
        root.self = src.self;
        if (root.activeInHierarchy) Toggle(root, true);
        return original is Component oc ? map[oc] : root;
    }

    private static GameObject Build(GameObject s, Dictionary<Object, Object> map)
    {
        var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, self = s.self };
        map[s] = g;
        map[s.transform] = g.transform;
        g.transform.lp = s.transform.lp; g.transform.lr = s.transform.lr; g.transform.ls = s.transform.ls;
        foreach (var c in s.components) if (!(c is Transform) && !c.destroyed) map[c] = Attach(g, c.GetType());
        foreach (var child in s.transform.children)
        {
            var cg = Build(child.go, map);
            cg.transform.p = g.transform;
            g.transform.children.Add(cg.transform);
        }
        return g;
    }

    private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
    {
        foreach (var f in Fields(source.GetType())) f.SetValue(target, Dup(f.GetValue(source), map, depth));
    }

    private static FieldInfo[] Fields(Type type)
    {
        if (Serialized.TryGetValue(type, out var fields)) return fields;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
             && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            foreach (var f in t.GetFields(Declared))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Storable(f.FieldType))
                    list.Add(f);
        return Serialized[type] = list.ToArray();
    }

    private static bool Storable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (typeof(Delegate).IsAssignableFrom(t)) return false;
        if (t.IsArray) return t.GetArrayRank() == 1 && Storable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Storable(t.GetGenericArguments()[0]);
        if (t.IsValueType) return true;
        return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericType && !t.IsAbstract && t.Namespace?.StartsWith("System") != true;
    }

    private static object Dup(object value, Dictionary<Object, Object> map, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
            case string _: return value;
            case Array a:
                var element = a.GetType().GetElementType();
                if (element.IsValueType) return a.Clone();
                var array = Array.CreateInstance(element, a.Length);
                for (int i = 0; i < a.Length; i++) array.SetValue(Dup(a.GetValue(i), map, depth), i);
                return array;
            case IList list when value.GetType().IsGenericType:
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var e in list) copy.Add(Dup(e, map, depth));
                return copy;
        }
        var type = value.GetType();
        // Here every struct is copied whole. Object references inside a struct field are not
        // remapped to the clone, and reference fields nested in it stay shared with the original.
        // Unity serializes such a struct field by field and remaps its references into the copied
        // hierarchy. Storable also accepts every struct, while Unity only serializes structs
        // marked Serializable and its own built-in types.
        if (type.IsValueType) return value;
        if (depth >= 10) return null;
        var result = New(type);
        CopyFields(value, result, map, depth + 1);
        return result;
    }

    /// <summary>World-space axis-aligned box around a local box of a transform.</summary>
    internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 extents)
    {
        Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        Vector3 e = Abs(t.TransformVector(new Vector3(extents.x, 0, 0))) + Abs(t.TransformVector(new Vector3(0, extents.y, 0)))
            + Abs(t.TransformVector(new Vector3(0, 0, extents.z)));
        return new Bounds(t.TransformPoint(center), e * 2f);
    }
}
